// Stand-in for Microsoft SQL Server (the non-Standard editions' database and the locations' and lab's SQL Servers):
// a TDS 7.4 listener on 127.0.0.1 that Mono's System.Data.SqlClient logs in to with a SQL login. Each database is one
// SQLite file <Database>.db in the data folder; each statement runs there after the T-SQL translation of the SQL CE
// stand-in (TSqlToSqlite). SQL logins are the "name=password" lines of logins.txt in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data.SqlServerCe;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public static class SqlServer
    {
        static TcpListener _listener;
        static readonly List<TcpClient> _clients = new List<TcpClient>();

        static SqlServer()
        {
            SqliteFunction.RegisterFunction(typeof(SplitMeasurements));
        }

        public static int Main(string[] args)
        {
            int port = 14330;
            string dataFolder = "SqlServerData";
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    string[] pair = args[i + 1].Split(new[] { '=' }, 2);
                    if (args[i] == "--port")
                        port = int.Parse(args[i + 1]);
                    else if (args[i] == "--data")
                        dataFolder = args[i + 1];
                    else if (args[i] == "--login" && pair.Length == 2)
                        AddLogin(dataFolder, pair[0], pair[1]);
                    else if (args[i] == "--create" && pair.Length == 2)
                        CreateDatabase(dataFolder, pair[0], pair[1].Split(','));
                    else
                        throw new ArgumentException("unknown option " + args[i]);
                }
                if (args.Length % 2 != 0)
                    throw new ArgumentException("option " + args[args.Length - 1] + " has no value");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: mono SqlServer.exe [--data folder] [--login name=password] [--create Database=script.sql[,script.sql]] [--port N]");
                return 1;
            }
            Start(port, dataFolder);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", databases in " + Path.GetFullPath(dataFolder));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Listens on 127.0.0.1:port; each connection is served on its own thread.</summary>
        public static void Start(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            TcpListener listener = _listener;
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (_clients)
                            _clients.Add(client);
                        Thread session = new Thread(() =>
                        {
                            new TdsSession(client, dataFolder).Run();
                            lock (_clients)
                                _clients.Remove(client);
                        });
                        session.IsBackground = true;
                        session.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>Stops listening and drops every open connection.</summary>
        public static void Stop()
        {
            if (_listener != null)
                _listener.Stop();
            _listener = null;
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        /// <summary>Makes the database anew: an empty SQLite file on which the scripts (GO-separated T-SQL DDL) run.</summary>
        public static void CreateDatabase(string dataFolder, string database, params string[] scriptPaths)
        {
            Directory.CreateDirectory(dataFolder);
            string file = DatabaseFile(dataFolder, database);
            if (File.Exists(file))
                File.Delete(file);
            using (SqliteConnection cn = OpenDatabase(file))
                foreach (string script in scriptPaths)
                    TSqlToSqlite.CreateDatabase(cn, script);
        }

        /// <summary>Adds (or replaces) a SQL login.</summary>
        public static void AddLogin(string dataFolder, string name, string password)
        {
            Directory.CreateDirectory(dataFolder);
            string file = Path.Combine(dataFolder, "logins.txt");
            List<string> lines = new List<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
            lines.RemoveAll(l => l.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
            lines.Add(name + "=" + password);
            File.WriteAllLines(file, lines.ToArray());
        }

        internal static bool IsLogin(string dataFolder, string name, string password)
        {
            string file = Path.Combine(dataFolder, "logins.txt");
            return File.Exists(file) && Array.Exists(File.ReadAllLines(file),
                l => l.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase) && l.Substring(name.Length + 1) == password);
        }

        internal static string DatabaseFile(string dataFolder, string database)
        {
            return Path.Combine(dataFolder, database + ".db");
        }

        internal static SqliteConnection OpenDatabase(string file)
        {
            SqliteConnection cn = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
            cn.Open();
            return cn;
        }
    }

    /// <summary>The table-valued function dbo.SplitMeasurements(text) of a location's stock database (AGA3), which gives a
    /// measurement such as "6.50 x 6.45 x 3.98" as one row (Length, Width, Depth: its first, second and third number);
    /// called as SplitMeasurements(text, 'column') once CROSS APPLY is translated (TSqlToSqlite).</summary>
    [SqliteFunction(Name = "SplitMeasurements", Arguments = 2, FuncType = FunctionType.Scalar)]
    class SplitMeasurements : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            MatchCollection numbers = Regex.Matches(Convert.ToString(args[0]), @"\d+(?:\.\d+)?");
            int n = Array.IndexOf(new[] { "length", "width", "depth" }, Convert.ToString(args[1]).ToLowerInvariant());
            return n >= 0 && n < numbers.Count ? (object)double.Parse(numbers[n].Value, CultureInfo.InvariantCulture) : null;
        }
    }
}
