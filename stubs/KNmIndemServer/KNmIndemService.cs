// Stand-in for the KNmIndemWCF service: what one session of it answers, computed from what the
// caller sent, over one in-memory SQLite database that all sessions of the server share.
using System;
using System.Collections.Generic;
using KNmIndemBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmIndemServer
{
    public class KNmIndemService : IKNmIndemWCF
    {
        private readonly SqliteConnection database;

        public string User = "";
        public string Company = "";
        public bool LoggedIn;

        public KNmIndemService(SqliteConnection database)
        {
            this.database = database;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN[0] as string;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pDataOUT = null;
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            User = user;
            LoggedIn = true;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN[1..], -1);
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = null;
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", FirstColumn(Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null, -1)));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] rows = Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quote(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                string[] marks = new string[row.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    marks[i] = "?" + (i + 1);
                }
                try
                {
                    Query("INSERT INTO " + Quote(ProviderName) + " VALUES (" + string.Join(", ", marks) + ")", row, -1);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string key = Quote((string)Columns(ProviderName)[0]);
            object[] rows = Query("SELECT * FROM " + Quote(ProviderName) + " WHERE " + key + " = ?1", new[] { Row }, 1);
            return rows.Length == 0 ? null : rows[0];
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(ProviderName);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Query(CommandText, Params as object[], -1);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = Array.ConvertAll(pArrPrograma, code => (object)(code + ".exe"));
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Company = Convert.ToString(pDataIN[0]);
        }

        private object[] Columns(string table)
        {
            return FirstColumn(Query("SELECT name FROM pragma_table_info(?1)", new object[] { table }, -1));
        }

        private static object[] FirstColumn(object[] rows)
        {
            return Array.ConvertAll(rows, row => ((object[])row)[0]);
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Runs sql with values bound to ?1, ?2, ... in order; returns at most count rows (all when
        /// count is negative), each an object[] with null for NULL.
        /// </summary>
        private object[] Query(string sql, object[] values, int count)
        {
            lock (database)
            {
                using (SqliteCommand command = new SqliteCommand(sql, database))
                {
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("?" + (i + 1), values[i] ?? DBNull.Value);
                    }
                    List<object> rows = new List<object>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while ((count < 0 || rows.Count < count) && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(Array.ConvertAll(row, value => value is DBNull ? null : value));
                        }
                    }
                    return rows.ToArray();
                }
            }
        }
    }
}
