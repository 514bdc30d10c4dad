// Does what a COM client of KNmIndemBD.KNmIndem does: creates it, passes DBNull.Value where a
// COM caller passes Null, and prints what each call gives back.
// Arguments: HOST:PORT SERVICE USER PASSWORD
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using KNmIndemBD;

namespace KNmIndemExample
{
    class Program
    {
        static int Main(string[] args)
        {
            KNmIndem indem = new KNmIndem();
            try
            {
                object dataOut;
                string error;
                // The first argument is the server's host:port and the second the service path;
                // this is set before any other call, since every later call goes to that server.
                indem.Set_Appserver(args[0], args[1]);
                int code = indem.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: " + code + " " + Show(dataOut) + " " + Show(error));
                // A return code of 1 means the login was refused, and the reason is in error; the
                // stub service refuses an empty user or an empty password this way. The example
                // then stops, because the stub service faults every call made before a successful
                // login.
                if (code == 1)
                {
                    Console.WriteLine(error);
                    return 1;
                }

                indem.AsignaEmpresa(new object[] { "01" });
                Console.WriteLine("AsignaEmpresa: \"01\"");
                Console.WriteLine("BuscarFechaServidor: " + indem.BuscarFechaServidor().ToString("s"));

                // The columns are declared in the order CODIGO, NOMBRE, SALARIO because
                // AS_ApplyUpdates in the stub service inserts each row positionally as VALUES (?1,
                // ?2, ?3). Each row in rows must therefore list its values in that same order.
                code = indem.EjecutarSQL(new object[] { "CREATE TABLE EMPLEADOS (CODIGO INTEGER, NOMBRE TEXT, SALARIO REAL)" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL CREATE TABLE: " + code + " " + Show(dataOut) + " " + Show(error));

                int count;
                // owner is passed by ref to every AS_ call that takes one, and the same variable
                // is reused for all of them.
                object owner = null;
                object rows = new object[] { new object[] { 1, "Ana Pérez", 2500000.0 }, new object[] { 2, "Luis Gómez", 3100000.0 } };
                object result = indem.AS_ApplyUpdates("EMPLEADOS", rows, -1, out count, ref owner);
                Console.WriteLine("AS_ApplyUpdates: " + Show(result) + ", ErrorCount " + count);

                Console.WriteLine("AS_GetProviderNames: " + Show(indem.AS_GetProviderNames()));
                Console.WriteLine("AS_GetParams: " + Show(indem.AS_GetParams("EMPLEADOS", ref owner)));
                // DBNull.Value here plays the role of a COM caller's Null. The command text is
                // null, so the stub service selects every row of the table named as provider.
                object parameters = DBNull.Value;
                result = indem.AS_GetRecords("EMPLEADOS", -1, out count, 0, null, ref parameters, ref owner);
                Console.WriteLine("AS_GetRecords: " + Show(result) + ", RecsOut " + count);

                // The values bind positionally: ?1 is the new salary and ?2 the CODIGO. Employee 1
                // goes from 2500000 to 2800000.
                parameters = new object[] { 2800000.0, 1 };
                indem.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET SALARIO = ?1 WHERE CODIGO = ?2", ref parameters, ref owner);
                Console.WriteLine("AS_Execute UPDATE: " + Show(parameters));
                // The stub service looks up the row by the table's first column, CODIGO. It
                // returns the single row {1, "Ana Pérez", 2800000}, which already shows the salary
                // from the update above.
                Console.WriteLine("AS_RowRequest 1: " + Show(indem.AS_RowRequest("EMPLEADOS", 1, 0, ref owner)));

                // A single scalar is passed instead of an array. After the update, both salaries
                // (2800000 and 3100000) are above 2700000. Count 1 keeps only the first row in
                // CODIGO order, so the result is {{"Ana Pérez"}} with RecsOut 1.
                parameters = 2700000.0;
                result = indem.AS_GetRecords("EMPLEADOS", 1, out count, 0, "SELECT NOMBRE FROM EMPLEADOS WHERE SALARIO > ?1 ORDER BY CODIGO", ref parameters, ref owner);
                Console.WriteLine("AS_GetRecords SALARIO > 2700000: " + Show(result) + ", RecsOut " + count);

                // With the two rows present, this gives COUNT 2 and SUM 2800000 + 3100000 =
                // 5900000.
                code = indem.EjecutarSQL(new object[] { "SELECT COUNT(*), SUM(SALARIO) FROM EMPLEADOS" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL COUNT, SUM: " + code + " " + Show(dataOut) + " " + Show(error));

                Console.WriteLine("AS_DataRequest: " + Show(indem.AS_DataRequest("EMPLEADOS", DBNull.Value)));
                code = indem.Generic(new object[] { "NM", 7 }, out dataOut);
                Console.WriteLine("Generic: " + code + " " + Show(dataOut));

                // args[2], the user who logged in, is passed as the user code.
                indem.BuscarPathProgramaArreglo(new object[] { "NMINDEM", "NMLIQUI" }, "", "U", args[2], out dataOut);
                Console.WriteLine("BuscarPathProgramaArreglo: " + Show(dataOut));
                Console.WriteLine("GenerarRMT: " + indem.GenerarRMT(new object[] { "2026", "12", "01" }));
                indem.ActualizarSalidas("NMINDEM");
                Console.WriteLine("ActualizarSalidas: \"NMINDEM\"");

                // Dispose closes the session, so no call is made on indem after this point.
                indem.Dispose();
                Console.WriteLine("Dispose: sesión cerrada");
                return 0;
            }
            catch (COMException e)
            {
                // Service faults are expected to arrive as COMException, as the tests check. Any
                // other exception, such as one caused by missing arguments, propagates out of
                // Main.
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// A value as text: arrays of rows in braces, strings in quotes.
        /// </summary>
        static string Show(object value)
        {
            if (value is string)
            {
                return "\"" + value + "\"";
            }
            if (value is object[])
            {
                // Show calls itself on each element, so nested rows print as, for example, {{1,
                // "Ana Pérez", 2500000}}.
                return "{" + string.Join(", ", Array.ConvertAll((object[])value, Show)) + "}";
            }
            // DBNull is given its own text because Convert.ToString turns it into an empty string,
            // which would be indistinguishable from an empty value.
            if (value is DBNull)
            {
                return "DBNull";
            }
            return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
