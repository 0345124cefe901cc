/*
 * Runs one session through KNmHmdem with the host, port, user and password from the command line,
 * then stores two clientes records, reads them back, and asks for the server's date and a
 * statement's result, printing each answer.
 */
using System;
using System.Text;
using KNmHmdemBD;

// Does the COM client's part: Client.exe host port user password
class Program
{
    static void Main(string[] args)
    {
        using (var server = new KNmHmdem())
        {
            server.Set_Appserver(args[0], args[1]);
            int code = server.ProgramLogin(new object[] { args[2], args[3] }, out object data, out string error);
            Console.WriteLine("ProgramLogin: " + code + " " + Text(data) + " " + error);
            if (code == 1) return;

            server.AsignaEmpresa(new object[] { "EMPRESA1" });
            object owner = null, parameters = DBNull.Value;
            server.AS_ApplyUpdates("clientes", Encoding.UTF8.GetBytes("1;Ana\n2;Luis\n"), -1, out int errors, ref owner);
            Console.WriteLine("AS_ApplyUpdates: " + errors + " errors");
            var records = (byte[])server.AS_GetRecords("clientes", -1, out int count, 0, null, ref parameters, ref owner);
            Console.WriteLine("AS_GetRecords: " + count + " records\n" + Encoding.UTF8.GetString(records));
            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
            code = server.EjecutarSQL(new object[] { "UPDATE clientes SET activo = 1" }, out data, out error);
            Console.WriteLine("EjecutarSQL: " + code + " " + Text(data) + " " + error);
        }
    }

    /// <summary>
    /// Arrays print as their items in brackets; anything else goes through Convert.ToString, which
    /// turns null into an empty string.
    /// </summary>
    static string Text(object data) => data is object[] values ? "[" + string.Join(", ", values) + "]" : Convert.ToString(data);
}
