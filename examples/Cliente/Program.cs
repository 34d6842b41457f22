// Does the part of the MIDAS client: creates AppServerProxy, connects, logs in and makes a few calls.
using System;
using AppServerBridge;

namespace Cliente
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (AppServerProxy proxy = new AppServerProxy())
            {
                proxy.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // A nonzero result means the login failed, with the reason in error; the first
                // element is the user name the server records.
                if (proxy.ProgramLogin(new object[] { args[2], "" }, out datos, out error) != 0)
                {
                    Console.WriteLine("Error de ingreso: " + error);
                    return;
                }
                Console.WriteLine("Usuario: " + string.Join(" ", (object[])datos));
                proxy.ActualizarSalidas("KNmMEmGt");
                proxy.EjecutarSQL(new object[] { "SELECT USUARIO, COD_PROG FROM SALIDAS" }, out datos, out error);
                // datos is the list of rows, and each row is its own object[] of column values.
                foreach (object[] fila in (object[])datos)
                    Console.WriteLine("Salida: " + string.Join(" ", fila));
                Console.WriteLine("Fecha del servidor: " + proxy.BuscarFechaServidor());
            }
        }
    }
}
