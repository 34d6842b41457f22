// Stand-in for the Kactus application server: one object per session, each call worked out
// on the in-memory SQLite database that the listener shares among the sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using AppServerBridge.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    public class ServicioKactus : IAppServerService
    {
        readonly SqliteConnection baseDatos;

        public ServicioKactus(SqliteConnection baseDatos)
        {
            this.baseDatos = baseDatos;
        }

        public string Usuario { get; private set; }

        SqliteCommand Comando(string sql, object[] valores)
        {
            SqliteCommand comando = baseDatos.CreateCommand();
            comando.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
                comando.Parameters.AddWithValue("@p" + (i + 1), valores[i] ?? DBNull.Value);
            return comando;
        }

        object[] Consultar(string sql, object[] valores, int maximo)
        {
            List<object> filas = new List<object>();
            using (SqliteCommand comando = Comando(sql, valores))
            using (SqliteDataReader lector = comando.ExecuteReader())
            {
                while ((maximo <= 0 || filas.Count < maximo) && lector.Read())
                {
                    object[] fila = new object[lector.FieldCount];
                    for (int i = 0; i < fila.Length; i++)
                        fila[i] = lector.IsDBNull(i) ? null : lector.GetValue(i);
                    filas.Add(fila);
                }
            }
            return filas.ToArray();
        }

        int Ejecutar(string sql, params object[] valores)
        {
            using (SqliteCommand comando = Comando(sql, valores))
                return comando.ExecuteNonQuery();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    string valores = string.Join(", ", fila.Select((valor, i) => "@p" + (i + 1)));
                    Ejecutar("INSERT INTO " + ProviderName + " VALUES (" + valores + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] filas = Consultar(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Consultar("SELECT name FROM sqlite_master WHERE type = 'table'", new object[0], 0).Select(fila => ((object[])fila)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            using (SqliteCommand comando = Comando("SELECT * FROM " + ProviderName + " LIMIT 0", new object[0]))
            using (SqliteDataReader lector = comando.ExecuteReader())
                return Enumerable.Range(0, lector.FieldCount).Select(i => (object)lector.GetName(i)).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] columnas = (object[])AS_GetParams(ProviderName, ref OwnerData);
            return Consultar("SELECT * FROM " + ProviderName + " WHERE " + columnas[0] + " = @p1", new[] { Row }, 0);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = Ejecutar(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuario = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(usuario))
            {
                pDataOUT = new object[0];
                pStError = "Usuario requerido";
                return 1;
            }
            Usuario = usuario;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Ejecutar("INSERT INTO SALIDAS VALUES (@p1, @p2)", Usuario, pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(programa => (object)(programa + ".exe" + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Ejecutar("INSERT INTO EMPRESAS VALUES (@p1, @p2)", Usuario, pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray(), 0);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
