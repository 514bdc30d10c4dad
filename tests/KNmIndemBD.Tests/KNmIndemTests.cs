/*
 * Two stub servers are started once for the whole class through static fields: one drops a session
 * after 600 idle seconds, the other after 1 second. Each Start call opens its own in-memory SQLite
 * database, which all sessions on that server share. For that reason, each test logs in under a
 * unique user name and names its table after that user. A test checks what actually reached the
 * service by filtering the servers' shared log for its own user. Service faults are expected to
 * surface as COMException, whose message carries the fault text or the client-side exception's
 * type name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace KNmIndemBD.Tests
{
    /// <summary>
    /// Each test drives KNmIndem as a COM client would, through ServiceWrapper and the WCF client,
    /// against the stand-in server started in this process. Each logs in as its own user, by which
    /// the stand-in's per-call lines are told apart.
    /// </summary>
    public class KNmIndemTests
    {
        /// <summary>
        /// Static fields initialize in declaration order, so written and log already exist when the
        /// two Start calls below receive log. The writer is synchronized because each server
        /// session writes to it from its own thread.
        /// </summary>
        private static readonly StringWriter written = new StringWriter();
        private static readonly TextWriter log = TextWriter.Synchronized(written);
        /// <summary>
        /// Port 0 lets Start bind any free port, and Start returns the port it actually bound. The
        /// 600-second idle limit keeps sessions alive for the length of any ordinary test.
        /// </summary>
        private static readonly int port = KNmIndemServer.Program.Start(0, 600, log);
        /// <summary>
        /// Sessions on this server are dropped after one idle second. Only the lost-session test
        /// uses it, and tables created on the other server are not visible here.
        /// </summary>
        private static readonly int idlePort = KNmIndemServer.Program.Start(0, 1, log);

        private static KNmIndem Connect(int serverPort)
        {
            KNmIndem indem = new KNmIndem();
            indem.Set_Appserver("localhost:" + serverPort, "KNmIndemWCF");
            return indem;
        }

        private static KNmIndem Login(string user, int serverPort)
        {
            KNmIndem indem = Connect(serverPort);
            object dataOut;
            string error;
            // The stub service accepts any user whose password is not empty. Logging in comes
            // first because the stub faults every other call on a session that has not logged in.
            Assert.Equal(0, indem.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error));
            return indem;
        }

        /// <summary>
        /// Logs in as user and makes the table user (CODIGO, NOMBRE) with rows 1 Ana and 2 Luis.
        /// </summary>
        private static KNmIndem WithTable(string user)
        {
            KNmIndem indem = Login(user, port);
            Sql(indem, "CREATE TABLE " + user + " (CODIGO INTEGER, NOMBRE TEXT)");
            // The four values bind to ?1 through ?4 in order, inserting the rows (1, "Ana") and
            // (2, "Luis").
            Sql(indem, "INSERT INTO " + user + " VALUES (?1, ?2), (?3, ?4)", 1, "Ana", 2, "Luis");
            return indem;
        }

        private static object Sql(KNmIndem indem, params object[] dataIn)
        {
            object dataOut;
            string error;
            // The return code is asserted to be 0, so a SQL error fails the test at this point
            // instead of letting it continue with a null result.
            Assert.Equal(0, indem.EjecutarSQL(dataIn, out dataOut, out error));
            return dataOut;
        }

        private static string[] Lines(string user)
        {
            lock (log)
            {
                // Each stub log line begins with the user, a space, and the company. Including the
                // space keeps Lines("lenta") from also matching the lines of "lenta_sql".
                return written.ToString().Split(Environment.NewLine).Where(line => line.StartsWith(user + " ")).ToArray();
            }
        }

        [Fact]
        public void ProgramLoginOpensTheSession()
        {
            KNmIndem indem = Connect(port);
            object dataOut;
            string error;
            Assert.Equal(0, indem.ProgramLogin(new object[] { "entrada", "clave" }, out dataOut, out error));
            // The stub service returns the user name as the only item in the output array.
            Assert.Equal(new object[] { "entrada" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionCompany()
        {
            KNmIndem indem = Login("empresa", port);
            indem.AsignaEmpresa(new object[] { "07" });
            indem.ActualizarSalidas("NM001");
            // The company set by AsignaEmpresa becomes part of the prefix of every later log line
            // for that session, giving "empresa 07 ActualizarSalidas(...)".
            Assert.StartsWith("empresa 07 ActualizarSalidas", Lines("empresa").Last());
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServerClock()
        {
            // The window of one minute on either side tolerates clock reads taken at slightly
            // different times.
            Assert.InRange(Login("fecha", port).BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void EjecutarSQLGivesTheRows()
        {
            KNmIndem indem = WithTable("consulta");
            // The extra argument 2 binds to ?1, so only Luis's row is returned, shaped as an array
            // of rows that are themselves arrays.
            Assert.Equal(new object[] { new object[] { "Luis" } }, Sql(indem, "SELECT NOMBRE FROM consulta WHERE CODIGO = ?1", 2));
        }

        [Fact]
        public void GenericGivesBackWhatItSent()
        {
            object dataOut;
            Assert.Equal(0, Login("generico", port).Generic(new object[] { "NM", 7 }, out dataOut));
            Assert.Equal(new object[] { "NM", 7 }, dataOut);
        }

        [Fact]
        public void ActualizarSalidasReachesTheService()
        {
            Login("salidas", port).ActualizarSalidas("NM001");
            // No company was ever set, so the prefix is the user followed by an empty company,
            // which leaves two spaces before the call name.
            Assert.Equal("salidas  ActualizarSalidas(\"NM001\")", Lines("salidas").Last());
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesThePaths()
        {
            object dataOut;
            Login("rutas", port).BuscarPathProgramaArreglo(new object[] { "NMINDEM", "NMLIQUI" }, "", "U", "rutas", out dataOut);
            // The stub service appends ".exe" to each program code.
            Assert.Equal(new object[] { "NMINDEM.exe", "NMLIQUI.exe" }, dataOut);
        }

        [Fact]
        public void GenerarRMTGivesTheServiceResult()
        {
            // The stub service returns the length of the input array, which is 3 here.
            Assert.Equal(3, Login("rmt", port).GenerarRMT(new object[] { "2026", "12", "01" }));
        }

        [Fact]
        public void AS_GetProviderNamesListsTheTables()
        {
            // The names come back as one comma-joined string. Contains is used rather than Equal
            // because other tests' tables live in the same database.
            Assert.Contains("proveedores", ((string)WithTable("proveedores").AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetRecordsGivesAtMostCountRows()
        {
            object parameters = new object[0];
            object owner = null;
            int recsOut;
            object rows = WithTable("registros").AS_GetRecords("registros", 1, out recsOut, 0, null, ref parameters, ref owner);
            // Count 1 stops after the first row. SQLite INTEGER values are read back as long,
            // hence 1L.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, rows);
            Assert.Equal(1, recsOut);
            // The empty array sent as Params is expected to come back to the caller as an empty
            // string.
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_ApplyUpdatesInsertsAndGivesDBNullWhenAllApplied()
        {
            KNmIndem indem = WithTable("cambios");
            object owner = null;
            int errorCount;
            object result = indem.AS_ApplyUpdates("cambios", new object[] { new object[] { 3, "Eva" } }, -1, out errorCount, ref owner);
            // The stub service returns null when no insert failed, and the caller is expected to
            // receive DBNull.Value in its place.
            Assert.Equal(DBNull.Value, result);
            Assert.Equal(0, errorCount);
            // The two rows from WithTable plus the one inserted here make a count of 3.
            Assert.Equal(new object[] { new object[] { 3L } }, Sql(indem, "SELECT COUNT(*) FROM cambios"));
        }

        [Fact]
        public void AS_RowRequestGivesTheRow()
        {
            object owner = null;
            // The lookup matches on the first column, CODIGO, so 2 selects Luis's row.
            Assert.Equal(new object[] { 2L, "Luis" }, WithTable("fila").AS_RowRequest("fila", 2, 0, ref owner));
        }

        [Fact]
        public void AS_GetParamsGivesTheColumns()
        {
            object owner = null;
            Assert.Equal(new object[] { "CODIGO", "NOMBRE" }, WithTable("campos").AS_GetParams("campos", ref owner));
        }

        [Fact]
        public void AS_ExecuteRunsTheCommandWithItsParams()
        {
            KNmIndem indem = WithTable("ejecutar");
            object parameters = new object[] { "Eva", 1 };
            object owner = null;
            indem.AS_Execute("ejecutar", "UPDATE ejecutar SET NOMBRE = ?1 WHERE CODIGO = ?2", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { "Eva" } }, Sql(indem, "SELECT NOMBRE FROM ejecutar WHERE CODIGO = 1"));
        }

        [Fact]
        public void AS_DataRequestGivesBackWhatItSent()
        {
            Assert.Equal(new object[] { "NM", 7 }, Login("datos", port).AS_DataRequest("datos", new object[] { "NM", 7 }));
        }

        [Fact]
        public void DisposeClosesTheSession()
        {
            KNmIndem indem = Login("cierre", port);
            indem.Dispose();
            COMException e = Assert.Throws<COMException>(() => indem.GenerarRMT(new object[0]));
            // A call made after Dispose is expected to fail on the client side, with the message
            // beginning with the exception's type name.
            Assert.StartsWith(typeof(ObjectDisposedException).FullName, e.Message);
        }

        [Fact]
        public void LoginFailuresAreReported()
        {
            KNmIndem indem = Connect(port);
            object dataOut;
            string error;
            // An empty password makes the stub service return 1 together with its message.
            Assert.Equal(1, indem.ProgramLogin(new object[] { "nadie", "" }, out dataOut, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            COMException e = Assert.Throws<COMException>(() => indem.GenerarRMT(new object[0]));
            // The session is still not logged in, so the stub service faults the next call. The
            // fault text is expected to arrive as the exact exception message.
            Assert.Equal("Sesión no iniciada", e.Message);
        }

        [Fact]
        public void SqlErrorsAreReported()
        {
            KNmIndem indem = Login("errores", port);
            object dataOut;
            string error;
            Assert.Equal(1, indem.EjecutarSQL(new object[] { "SELEC 1" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
            object parameters = DBNull.Value;
            object owner = null;
            // An empty command text makes the stub service select from the quoted provider name.
            // Because that table does not exist, the call faults and surfaces as a COMException
            // instead of returning an error code the way EjecutarSQL does.
            COMException e = Assert.Throws<COMException>(() => indem.AS_GetRecords("noexiste", -1, out int recsOut, 0, "", ref parameters, ref owner));
            Assert.Contains("no such table", e.Message);
        }

        [Fact]
        public void NullsAndScalarsFromTheCallerReachTheServiceAsArrays()
        {
            KNmIndem indem = WithTable("nulos");
            object parameters = DBNull.Value;
            object owner = null;
            int recsOut;
            indem.AS_GetRecords("nulos", -1, out recsOut, 0, null, ref parameters, ref owner);
            // The stub service logs the arguments in order: "nulos", -1, 0, the command text,
            // Params, and OwnerData. A null command text is expected to be logged as "", and the
            // DBNull Params as {""}.
            Assert.EndsWith("\"\", {\"\"}, null)", Lines("nulos").Last());
            object dataOut;
            indem.Generic(DBNull.Value, out dataOut);
            // Generic echoes its input, which shows that DBNull reached the service as {""}.
            Assert.Equal(new object[] { "" }, dataOut);
            Assert.Equal(new object[] { "" }, indem.AS_DataRequest("nulos", DBNull.Value));
            // The scalar 2 is expected to reach the service as a one-item array that binds to ?1.
            parameters = 2;
            object rows = indem.AS_GetRecords("nulos", -1, out recsOut, 0, "SELECT NOMBRE FROM nulos WHERE CODIGO = ?1", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { "Luis" } }, rows);
        }

        [Fact]
        public void LostSessionIsRebuiltOnlyWhereTheCodeRetries()
        {
            KNmIndem records = Login("caida_registros", idlePort);
            KNmIndem sql = Login("caida_sql", idlePort);
            KNmIndem generic = Login("caida_generico", idlePort);
            KNmIndem execute = Login("caida_ejecutar", idlePort);
            // Sleeping for 2.5 seconds exceeds the one-second idle limit, so the stub server's
            // read times out and it closes each of these four connections.
            Thread.Sleep(2500);

            object parameters = new object[0];
            object owner = null;
            int recsOut;
            // Both of these calls are expected to succeed even though their sessions were dropped
            // during the sleep.
            Assert.Equal(new object[] { new object[] { 1L } }, records.AS_GetRecords("", -1, out recsOut, 0, "SELECT 1", ref parameters, ref owner));
            Assert.Equal(new object[] { new object[] { 2L } }, Sql(sql, "SELECT 2"));

            object dataOut;
            COMException e = Assert.Throws<COMException>(() => generic.Generic(new object[] { "NM" }, out dataOut));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", e.Message);
            Assert.Throws<COMException>(() => execute.AS_Execute("", "SELECT 1", ref parameters, ref owner));
            // No logged AS_Execute line means the call never reached any session on the server,
            // not even a newly created one.
            Assert.DoesNotContain(Lines("caida_ejecutar"), line => line.Contains("AS_Execute"));
        }

        [Fact]
        public void TimedOutWritesAreNotSentAgain()
        {
            KNmIndem indem = WithTable("lenta");
            // Every insert into lenta keeps the server busy for about a second.
            Sql(indem, "CREATE TABLE lenta_base (N INTEGER)");
            // The recursive query fills lenta_base with the numbers 1 to 500.
            Sql(indem, "WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 500) INSERT INTO lenta_base SELECT x FROM n");
            // For each row inserted into lenta, the trigger counts 500 × 500 × 500 = 125,000,000
            // combinations, and it does this inside the insert itself.
            Sql(indem, "CREATE TRIGGER lenta_lenta AFTER INSERT ON lenta BEGIN SELECT COUNT(*) FROM lenta_base a, lenta_base b, lenta_base c; END");
            KNmIndem sql = Login("lenta_sql", port);
            KNmIndem updates = Login("lenta_cambios", port);
            // This reads KNmIndem's non-public field "com" through reflection and gives only these
            // two clients a 200 ms operation timeout. If that field is renamed, the reflection
            // lookup breaks this test.
            FieldInfo channel = typeof(KNmIndem).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            ((IContextChannel)channel.GetValue(sql)).OperationTimeout = TimeSpan.FromMilliseconds(200);
            ((IContextChannel)channel.GetValue(updates)).OperationTimeout = TimeSpan.FromMilliseconds(200);

            object dataOut;
            string error;
            COMException e = Assert.Throws<COMException>(() => sql.EjecutarSQL(new object[] { "INSERT INTO lenta VALUES (?1, ?2)", 3, "Eva" }, out dataOut, out error));
            // The client gives up after 200 ms, while the server is still busy with the insert.
            Assert.StartsWith(typeof(TimeoutException).FullName, e.Message);
            object owner = null;
            int errorCount;
            Assert.Throws<COMException>(() => updates.AS_ApplyUpdates("lenta", new object[] { new object[] { 4, "Juan" } }, -1, out errorCount, ref owner));
            // The expected count is 4: the two rows from WithTable, plus Eva and Juan, each
            // inserted exactly once. If either timed-out call had been sent again, the count would
            // be higher.
            Assert.Equal(new object[] { new object[] { 4L } }, Sql(indem, "SELECT COUNT(*) FROM lenta"));
        }
    }
}
