// Stand-in for Microsoft SQL Server: a small TDS server on 127.0.0.1 that keeps its databases in
// SQLite files. It serves the tests and the example of Valrovio.Framework; it is not SQL Server.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Starts the stand-in: mono SqlServerStandIn.exe --port N --data FOLDER [--instance NAME]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            int port = 1433;
            string data = "data";
            string instance = "SQLEXPRESS";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--instance": instance = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: SqlServerStandIn.exe --port N --data FOLDER [--instance NAME]");
                        return 2;
                }
            }

            Server server = new Server(port, data, instance);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", instance " + instance + ", data in " + server.DataFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
