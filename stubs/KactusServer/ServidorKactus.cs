// Stand-in for the Kactus application server: a net.tcp listener (.NET Message Framing, TLS transport
// security, binary session encoding) that hands each message of a session to its own ServicioKactus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using AppServerBridge.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    public class ServidorKactus
    {
        const string Espacio = "http://kactus";

        readonly TcpListener escucha;
        readonly SqliteConnection baseDatos = new SqliteConnection("Data Source=:memory:");
        readonly List<TcpClient> conexiones = new List<TcpClient>();
        readonly X509Certificate2 certificado = Certificado();

        public ServidorKactus(int puerto)
        {
            escucha = new TcpListener(IPAddress.Loopback, puerto);
        }

        public int Puerto
        {
            get { return ((IPEndPoint)escucha.LocalEndpoint).Port; }
        }

        public void Start()
        {
            baseDatos.Open();
            using (SqliteCommand comando = baseDatos.CreateCommand())
            {
                comando.CommandText = "CREATE TABLE SALIDAS (USUARIO TEXT, COD_PROG TEXT); CREATE TABLE EMPRESAS (USUARIO TEXT, COD_EMPR TEXT)";
                comando.ExecuteNonQuery();
            }
            escucha.Start();
            Task.Run(Aceptar);
        }

        public void Stop()
        {
            escucha.Stop();
            lock (conexiones)
            {
                foreach (TcpClient conexion in conexiones)
                    conexion.Close();
                conexiones.Clear();
            }
            lock (baseDatos)
                baseDatos.Close();
        }

        async Task Aceptar()
        {
            while (true)
            {
                TcpClient conexion;
                try
                {
                    conexion = await escucha.AcceptTcpClientAsync();
                }
                catch (SocketException)
                {
                    return;
                }
                conexion.NoDelay = true;
                lock (conexiones)
                    conexiones.Add(conexion);
                _ = Task.Run(() => Atender(conexion));
            }
        }

        void Atender(TcpClient conexion)
        {
            ServicioKactus servicio = new ServicioKactus(baseDatos);
            MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                BinaryReader lector = new BinaryReader(conexion.GetStream());
                BinaryWriter escritor = new BinaryWriter(conexion.GetStream());
                byte registro;
                while ((registro = lector.ReadByte()) != 0x0C)
                {
                    if (registro == 0x02 || registro == 0x09)
                        lector.ReadBytes(lector.Read7BitEncodedInt());
                    else
                        lector.ReadBytes(registro == 0x00 ? 2 : 1);
                    if (registro == 0x09)
                    {
                        escritor.Write((byte)0x0A);
                        SslStream seguro = new SslStream(conexion.GetStream());
                        seguro.AuthenticateAsServer(certificado);
                        lector = new BinaryReader(seguro);
                        escritor = new BinaryWriter(seguro);
                    }
                }
                if (!(lector.BaseStream is SslStream))
                    throw new IOException("Sesion sin TLS");
                escritor.Write((byte)0x0B);
                while ((registro = lector.ReadByte()) == 0x06)
                {
                    Message pedido = codificador.ReadMessage(new ArraySegment<byte>(lector.ReadBytes(lector.Read7BitEncodedInt())), buffers);
                    ArraySegment<byte> respuesta = codificador.WriteMessage(Responder(servicio, pedido), int.MaxValue, buffers);
                    escritor.Write((byte)0x06);
                    escritor.Write7BitEncodedInt(respuesta.Count);
                    escritor.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                }
                if (registro == 0x07)
                    escritor.Write((byte)0x07);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is AuthenticationException)
            {
            }
            lock (conexiones)
                conexiones.Remove(conexion);
            conexion.Close();
        }

        Message Responder(ServicioKactus servicio, Message pedido)
        {
            Message respuesta;
            try
            {
                MethodInfo metodo = Array.Find(typeof(IAppServerService).GetMethods(), m => m.GetCustomAttribute<OperationContractAttribute>().Action == pedido.Headers.Action);
                if (metodo == null)
                    throw new ActionNotSupportedException(pedido.Headers.Action);
                if (servicio.Usuario == null && metodo.Name != "ProgramLogin")
                    throw new InvalidOperationException("Sesion no iniciada");
                ParameterInfo[] parametros = metodo.GetParameters();
                object[] argumentos = new object[parametros.Length];
                XmlDictionaryReader cuerpo = pedido.GetReaderAtBodyContents();
                cuerpo.ReadStartElement(metodo.Name, Espacio);
                foreach (ParameterInfo parametro in parametros)
                    if (!parametro.IsOut)
                        argumentos[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(cuerpo);
                object resultado;
                lock (baseDatos)
                    resultado = metodo.Invoke(servicio, BindingFlags.DoNotWrapExceptions, null, argumentos, null);

                MemoryStream salida = new MemoryStream();
                XmlDictionaryWriter escritor = XmlDictionaryWriter.CreateTextWriter(salida);
                escritor.WriteStartElement(metodo.Name + "Response", Espacio);
                if (metodo.ReturnType != typeof(void))
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                foreach (ParameterInfo parametro in parametros)
                    if (parametro.ParameterType.IsByRef)
                        Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, argumentos[parametro.Position]);
                escritor.WriteEndElement();
                escritor.Flush();
                salida.Position = 0;
                string accion = metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction;
                respuesta = Message.CreateMessage(pedido.Version, accion, XmlDictionaryReader.CreateTextReader(salida, XmlDictionaryReaderQuotas.Max));
            }
            catch (Exception ex)
            {
                respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Receiver"), ex.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        // The first start makes a self-signed certificate for 127.0.0.1 and trusts it for this user.
        static X509Certificate2 Certificado()
        {
            using (X509Store personal = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            using (X509Store raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                personal.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection hallados = personal.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=127.0.0.1", false);
                if (hallados.Count > 0)
                    return hallados[0];
                CertificateRequest pedido = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder nombres = new SubjectAlternativeNameBuilder();
                nombres.AddIpAddress(IPAddress.Loopback);
                pedido.CertificateExtensions.Add(nombres.Build());
                X509Certificate2 nuevo = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                personal.Add(nuevo);
                raiz.Open(OpenFlags.ReadWrite);
                raiz.Add(X509CertificateLoader.LoadCertificate(nuevo.RawData));
                return nuevo;
            }
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            if (tipo.IsByRef)
                tipo = tipo.GetElementType();
            return new DataContractSerializer(tipo, nombre, Espacio, new[] { typeof(object[]) });
        }
    }
}
