// Stand-in for the application server: the operations of one connection's session, computed on
// the server's shared SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmPcoseBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    class Session : IKNmPcoseWCF
    {
        Server server;
        internal string User;
        object company;

        public Session(Server server)
        {
            this.server = server;
        }

        static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        object[] Columns(string table)
        {
            return server.Query("select name from pragma_table_info(?1)", new object[] { table }).Select(row => row[0]).ToArray();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (!Equals(pDataIN[0], server.User) || !Equals(pDataIN[1], server.Password))
            {
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            User = server.User;
            pDataOUT = new object[] { User };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = server.Query((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ToArray<object>();
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = pDataIN[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            server.Query("insert into salidas values (?1, ?2, ?3, ?4)", new object[] { User, company, pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(programa => server.Query("select ruta from programas where codigo = ?1", new[] { programa }).Select(row => row[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", server.Query("select name from sqlite_master where type = 'table' order by name").Select(row => row[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var rows = server.Query(CommandText == "" ? "select * from " + Quote(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows.ToArray<object>();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return server.Query("select * from " + Quote(ProviderName) + " where " + Quote((string)Columns(ProviderName)[0]) + " = ?1", new[] { Row }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    server.Query("insert into " + Quote(ProviderName) + " values (" + string.Join(", ", row.Select((value, i) => "?" + (i + 1))) + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                server.Query(CommandText, Params as object[] ?? new[] { Params });
            }
            catch (SqliteException ex)
            {
                throw new FaultException(ex.Message);
            }
        }
    }
}
