/*
 * Runs AppServerProxy, through both its Midas.IAppServer and IAppServerProxy views, against a
 * ServidorKactus on a free loopback port with its own in-memory SQLite database. xUnit builds a
 * new instance for each test, so each test gets a fresh server, a proxy already logged in as ana,
 * and empty SALIDAS and EMPRESAS tables. Dispose closes the proxy before stopping the server. Most
 * tests build CLIENTES through CrearClientes and read data back through EjecutarSQL, comparing
 * whole arrays.
 */
using System;
using System.Runtime.InteropServices;
using KactusServer;
using Xunit;

namespace AppServerBridge.Tests
{
    public class AppServerProxyTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Puerto reports the real one only once Start has
        /// bound the listener.
        /// </summary>
        ServidorKactus servidor = new ServidorKactus(0);
        AppServerProxy proxy = new AppServerProxy();
        Midas.IAppServer midas;
        IAppServerProxy kactus;
        object propietario = null;

        public AppServerProxyTests()
        {
            servidor.Start();
            midas = proxy;
            kactus = proxy;
            kactus.Set_Appserver("127.0.0.1:" + servidor.Puerto, "KNmMEmGtWCF");
            // The server refuses every call but ProgramLogin until a user is set, and it stamps
            // that user, ana, on the SALIDAS and EMPRESAS rows it writes.
            kactus.ProgramLogin(new object[] { "ana", "" }, out _, out _);
        }

        public void Dispose()
        {
            proxy.Dispose();
            servidor.Stop();
        }

        object[] Filas(string sql, params object[] valores)
        {
            object[] pedido = new object[valores.Length + 1];
            pedido[0] = sql;
            valores.CopyTo(pedido, 1);
            Assert.Equal(0, kactus.EjecutarSQL(pedido, out object datos, out string error));
            return (object[])datos;
        }

        void CrearClientes()
        {
            Filas("CREATE TABLE CLIENTES (ID INTEGER, NOMBRE TEXT)");
            // Three rows of two values, each inserted as INSERT INTO CLIENTES VALUES (@p1, @p2);
            // with no failures the server returns null, which the assertion expects to arrive as
            // DBNull.Value.
            object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" }, new object[] { 3, "Eva" } };
            Assert.Equal(DBNull.Value, midas.AS_ApplyUpdates("CLIENTES", delta, 0, out int errores, ref propietario));
            Assert.Equal(0, errores);
        }

        [Fact]
        public void ProgramLogin_ingresa_al_usuario_y_devuelve_el_error_del_servidor()
        {
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "luis", "clave" }, out object datos, out string error));
            Assert.Equal(new object[] { "luis" }, datos);
            Assert.Equal("", error);

            Assert.Equal(1, kactus.ProgramLogin(new object[] { "", "" }, out datos, out error));
            Assert.Equal("Usuario requerido", error);
        }

        [Fact]
        public void AS_ApplyUpdates_y_AS_GetRecords_devuelven_las_filas_de_la_tabla()
        {
            CrearClientes();
            object parametros = DBNull.Value;
            // Count 0 means no row limit, and a null CommandText is expected to read the whole
            // table; afterwards the DBNull.Value parameters are expected back as an empty string.
            object[] filas = (object[])midas.AS_GetRecords("CLIENTES", 0, out int cuantas, 0, null, ref parametros, ref propietario);
            Assert.Equal(3, cuantas);
            // Eva is the third row inserted, and SQLite hands INTEGER columns back as Int64, hence
            // 3L rather than 3.
            Assert.Equal(new object[] { 3L, "Eva" }, filas[2]);
            Assert.Equal("", parametros);

            // Count 2 stops the server's read loop after two of the three rows.
            filas = (object[])midas.AS_GetRecords("CLIENTES", 2, out cuantas, 0, "", ref parametros, ref propietario);
            Assert.Equal(2, cuantas);
            Assert.Equal(2, filas.Length);
        }

        [Fact]
        public void AS_GetRecords_envuelve_un_parametro_suelto()
        {
            CrearClientes();
            // A lone value, not an array; it must reach the server as a one-element list so that
            // @p1 = 2 selects Luis.
            object parametros = 2;
            object[] filas = (object[])midas.AS_GetRecords("CLIENTES", 0, out int cuantas, 0, "SELECT NOMBRE FROM CLIENTES WHERE ID = @p1", ref parametros, ref propietario);
            Assert.Equal(new object[] { new object[] { "Luis" } }, filas);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void Las_llamadas_de_proveedor_llegan_al_servidor()
        {
            CrearClientes();
            // sqlite_master lists the two tables made by Start before CLIENTES.
            Assert.Equal("SALIDAS,EMPRESAS,CLIENTES", midas.AS_GetProviderNames());
            Assert.Equal(new object[] { "ID", "NOMBRE" }, midas.AS_GetParams("CLIENTES", ref propietario));
            // RowRequest matches Row against the first column, ID, so 2 selects Luis.
            Assert.Equal(new object[] { new object[] { 2L, "Luis" } }, midas.AS_RowRequest("CLIENTES", 2, 0, ref propietario));
            Assert.Equal(new object[] { "a", 1 }, midas.AS_DataRequest("CLIENTES", new object[] { "a", 1 }));
            Assert.Equal(new object[] { "" }, midas.AS_DataRequest("CLIENTES", DBNull.Value));

            object parametros = new object[] { "Ana" };
            // ID > 1 matches Luis and Eva, so the server returns 2 affected rows in Params, and
            // Ana then appears three times.
            midas.AS_Execute("CLIENTES", "UPDATE CLIENTES SET NOMBRE = @p1 WHERE ID > 1", ref parametros, ref propietario);
            Assert.Equal(2, parametros);
            Assert.Equal(new object[] { new object[] { 3L } }, Filas("SELECT COUNT(*) FROM CLIENTES WHERE NOMBRE = 'Ana'"));
        }

        [Fact]
        public void Las_llamadas_de_IAppServerProxy_devuelven_lo_que_calcula_el_servidor()
        {
            Assert.Equal(2, kactus.Generic(new object[] { "x", 5 }, out object datos));
            Assert.Equal(new object[] { "x", 5 }, datos);
            // Generic echoes the array and returns its length; DBNull.Value is expected to arrive
            // as the one-element array holding "", hence 1.
            Assert.Equal(1, kactus.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);

            DateTime antes = DateTime.Now;
            DateTime fecha = kactus.BuscarFechaServidor();
            // The server reads DateTime.Now on the same machine, so a second either side covers
            // the round trip.
            Assert.InRange(fecha, antes.AddSeconds(-1), DateTime.Now.AddSeconds(1));

            kactus.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTAB" }, "/s", "A", "ana", out datos);
            Assert.Equal(new object[] { "NOMINA.exe /s", "CONTAB.exe /s" }, datos);
            Assert.Equal(3, kactus.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void ActualizarSalidas_y_AsignaEmpresa_dejan_sus_filas()
        {
            kactus.ActualizarSalidas("KNmMEmGt");
            kactus.AsignaEmpresa(new object[] { "E01" });
            // Both rows carry ana, the user the constructor logged in.
            Assert.Equal(new object[] { new object[] { "ana", "KNmMEmGt" } }, Filas("SELECT * FROM SALIDAS"));
            Assert.Equal(new object[] { new object[] { "ana", "E01" } }, Filas("SELECT * FROM EMPRESAS WHERE COD_EMPR = @p1", "E01"));
        }

        [Fact]
        public void EjecutarSQL_devuelve_el_error_de_una_sentencia_mala()
        {
            Assert.Equal(new object[] { new object[] { 7L, "siete" } }, Filas("SELECT @p1, @p2", 7, "siete"));
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELEC 1" }, out object datos, out string error));
            // EjecutarSQL catches the SqliteException for SELEC and answers 1 with its message and
            // no rows rather than a fault.
            Assert.Contains("syntax error", error);
            Assert.Empty((object[])datos);
        }

        [Fact]
        public void Una_falla_del_servidor_llega_como_COMException()
        {
            object parametros = DBNull.Value;
            // The server's AS_GetRecords does not catch this SQLite error, so it travels back as a
            // SOAP fault holding the exception message, which has to surface as a COMException
            // with that text.
            COMException ex = Assert.Throws<COMException>(() => midas.AS_GetRecords("NO_EXISTE", 0, out int cuantas, 0, "", ref parametros, ref propietario));
            Assert.Contains("no such table: NO_EXISTE", ex.Message);
        }

        [Fact]
        public void Una_sesion_perdida_se_reconecta_ingresa_y_repite_la_llamada()
        {
            int puerto = servidor.Puerto;
            // Stop closes every session and the in-memory database, so the new server on the same
            // port starts with empty tables and no logged-in session.
            servidor.Stop();
            servidor = new ServidorKactus(puerto);
            servidor.Start();
            // This only succeeds if the proxy opens a new session and logs in again, because the
            // new server refuses calls before login.
            Assert.Equal(new object[] { new object[] { 7L } }, Filas("SELECT @p1", 7));
            kactus.ActualizarSalidas("KNmMEmGt");
            // The single row carries ana, so the new session logged in as the same user.
            Assert.Equal(new object[] { new object[] { "ana" } }, Filas("SELECT USUARIO FROM SALIDAS"));
        }

        [Fact]
        public void Dispose_termina_la_sesion()
        {
            proxy.Dispose();
            // Once disposed, any call is expected to fail as a COMException naming
            // ObjectDisposedException.
            COMException ex = Assert.Throws<COMException>(() => kactus.GenerarRMT(new object[] { 1 }));
            Assert.Contains("ObjectDisposedException", ex.Message);
        }
    }
}
