using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using FendevoServerStub;
using SqlServerStub;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The SQL Server edition's jobs on the SQL Server stand-in, started on a free port with the local Fendevo database
    // made as its README says. MyDB and SecurityManager keep the edition and the connection string in static fields read
    // once: they are set to the stand-in here and given back after (with Edition, in the collection of the config file).
    [Collection("Config file")]
    public partial class SqlServerJobsTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own data folder, deleted in Dispose. The Guid keeps it apart from
        /// other runs.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "sqlserverjobs-" + Guid.NewGuid().ToString("N"));
        readonly string _connection;
        /// <summary>
        /// Field initializers run before the constructor body, so this is the Edition from before
        /// the test, restored in Dispose.
        /// </summary>
        readonly string _edition = Settings.Get("Edition");
        readonly string[] _queued;
        readonly string _server;
        readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        bool _fendevoServer;

        /// <summary>
        /// These are private statics found by name. If a field is renamed, GetField returns null
        /// and the initializer of _saved throws.
        /// </summary>
        static readonly FieldInfo MyDBEdition = typeof(MyDB).GetField("_edition", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo MyDBConnection = typeof(MyDB).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo SecurityConnection = typeof(SecurityManager).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Taken before the constructor overwrites the three fields, so Dispose can put back what
        /// the rest of the run had.
        /// </summary>
        readonly object[] _saved = { MyDBEdition.GetValue(null), MyDBConnection.GetValue(null), SecurityConnection.GetValue(null) };

        public SqlServerJobsTests()
        {
            string root = RepoRoot();
            string stubs = Path.Combine(root, "stubs", "SqlServer");
            // The login and the Fendevo database are written into the data folder before the
            // server is started on it.
            SqlServer.AddLogin(_data, "gp", "gp");
            SqlServer.CreateDatabase(_data, "Fendevo", Path.Combine(root, "ALRELIA.GP.Logic", "Database", "Fendevo.sql"),
                Path.Combine(stubs, "Procedures.sql"), Path.Combine(stubs, "Fendevo.sql"));
            _server = Start(_data);
            // The server string ends in "Initial Catalog=", so appending a name selects that
            // database.
            _connection = _server + "Fendevo";
            Use("ConnectionString", _connection);
            Use("LabFendevoConnectionString", _connection);
            // The setting serves the code that reads Settings. The reflected fields serve MyDB and
            // SecurityManager, which have already cached theirs.
            Settings.Set("Edition", "Enterprise");
            MyDBEdition.SetValue(null, "Enterprise");
            MyDBConnection.SetValue(null, _connection);
            SecurityConnection.SetValue(null, _connection);
            // the queue's folder, made at the program's start by WSManager.Start (its sender is not needed here)
            Directory.CreateDirectory(Settings.Get("GPTransactionsFolder"));
            // A snapshot of the queue before the test, so Dispose deletes only the files this test
            // added.
            _queued = QueueFiles();

            using (SqlConnection cn = new SqlConnection(_connection))
            {
                cn.Open();
                // An operator who can capture, a Windows viewer with an empty password, and an
                // inactive operator. The log-in and user-list tests rest on these rows.
                new SqlCommand(@"INSERT INTO UserLevels (UserLevelCode, CanCapture) VALUES ('Operator', 1), ('Viewer', 0);
                    INSERT INTO Users (LoginName, FullName, Password, IsWindows, IsActive, UserLevelCode) VALUES
                    ('anna', 'Anna Operator', 'secret', 0, 1, 'Operator'), ('LAB\bob', 'Bob Viewer', '', 1, 1, 'Viewer'),
                    ('carl', 'Carl Gone', 'secret', 0, 0, 'Operator')", cn).ExecuteNonQuery();
            }
        }

        /// <summary>Starts the stand-in on a free port; returns the connection string of login gp, its database left to add.</summary>
        static string Start(string data)
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the stub can bind
            // that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SqlServer.Start(port, data);
            // SqlClient takes the port after a comma in Data Source.
            return "Data Source=127.0.0.1," + port + ";User ID=gp;Password=gp;Initial Catalog=";
        }

        // The databases of README's start command, made when a test first needs one; the settings that name one point at it
        static readonly Dictionary<string, string[]> Databases = new Dictionary<string, string[]>
        {
            { "data_dumping", new[] { "DataDumping", "../../ALRELIA.GP.Logic/Database/Fendevo.sql" } },
            { "GCALDB", new[] { "GCALDB", "GCALDB.sql" } },
            { "GradingDiamonds", new[] { "GradingDiamonds", "GradingDiamonds.sql" } },
            { "ALRELIAGrading", new[] { "ALRELIAGrading", "Procedures.sql", "ALRELIAGrading.sql" } },
            { "GlobalFendevo", new[] { "GlobalFendevo", "GlobalFendevo.sql" } },
            { "EuroGRS", new[] { "EuroGRS", "Components.sql" } },
            { "PolaroidGRS", new[] { "PolaroidGRS", "Components.sql" } },
            { "ALRELIACustomer", new[] { "ALRELIACustomer", "ALRELIACustomer.sql" } },
            { "ImportDB", new[] { "Import,DBValue", "Procedures.sql", "ImportDB.sql" } },
            { "Easysoft", new[] { "Easysoft", "Procedures.sql", "ImportDB.sql" } },
        };

        /// <summary>Makes the stand-in's database name (once a test) and points its settings there; its connection string.</summary>
        string Database(string name)
        {
            // made[0] holds the comma-separated settings to point at the database; the rest are
            // scripts relative to stubs/SqlServer. For example, "ImportDB" sets
            // ImportConnectionString and DBValue.
            string[] made = Databases[name];
            string connection = _server + name;
            // The .db file marks the database as made, so a second call in the same test only
            // returns the string.
            if (!File.Exists(Path.Combine(_data, name + ".db")))
            {
                string stubs = Path.Combine(RepoRoot(), "stubs", "SqlServer");
                // GetFullPath resolves entries like "../../ALRELIA.GP.Logic/Database/Fendevo.sql"
                // against the stubs folder.
                SqlServer.CreateDatabase(_data, name, made.Skip(1).Select(s => Path.GetFullPath(Path.Combine(stubs, s))).ToArray());
                foreach (string key in made[0].Split(','))
                    Use(key == "DBValue" ? key : key + "ConnectionString", connection);
            }
            return connection;
        }

        /// <summary>Sets a setting in the program's config file, where ConfigurationManager reads it; given back after the test.</summary>
        void Use(string key, string value)
        {
            // Only the first value is kept, so a key set twice in one test is still restored to
            // its value from before the test.
            if (!_settings.ContainsKey(key))
                _settings[key] = Settings.Get(key);
            Settings.SaveConfig(key, value);
        }

        /// <summary>The Fendevo server stand-in at the endpoint's address and the queue's sender, as the program starts them;
        /// LiveSearch2 writes into the local database. Its store: Rows(ServerStore, sql).</summary>
        void StartFendevoServer()
        {
            // WSManager.Start comes first because the server is started at the address of its
            // channelFactory endpoint.
            WSManager.Start();
            FendevoServer.Start(WSManager.channelFactory.Endpoint.Address.Uri.ToString(), Path.Combine(_data, "server"),
                "Data Source=" + Path.Combine(_data, "Fendevo.db"));
            // Dispose stops the WS sender and the Fendevo server only when this flag is set.
            _fendevoServer = true;
        }

        string ServerStore { get { return Path.Combine(_data, "server", "GlobalFendevo.db"); } }

        /// <summary>Runs sql on one of the stand-in's databases.</summary>
        static void Run(string connection, string sql)
        {
            using (SqlConnection cn = new SqlConnection(connection))
            {
                cn.Open();
                new SqlCommand(sql, cn).ExecuteNonQuery();
            }
        }

        /// <summary>The first column of a query on one of the stand-in's databases (its SQLite file).</summary>
        List<string> In(string database, string sql)
        {
            // Reads the stub's SQLite file directly instead of going through SqlClient.
            return WSManagerTests.Rows(Path.Combine(_data, database + ".db"), sql);
        }

        static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder to the one holding ALRELIA.GP.sln.
            while (!File.Exists(Path.Combine(dir, "ALRELIA.GP.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public void Dispose()
        {
            // The static fields are restored first, then the settings. SaveConfig then writes the
            // config file once.
            MyDBEdition.SetValue(null, _saved[0]);
            MyDBConnection.SetValue(null, _saved[1]);
            SecurityConnection.SetValue(null, _saved[2]);
            Settings.Set("Edition", _edition);
            foreach (KeyValuePair<string, string> kv in _settings)
                Settings.Set(kv.Key, kv.Value);
            Settings.SaveConfig();
            if (_fendevoServer)
            {
                WSManager.Stop();
                FendevoServer.Stop();
            }
            SqlServer.Stop();
            // Pooled connections to the stopped server are dropped before its data folder is
            // deleted.
            SqlConnection.ClearAllPools();
            Directory.Delete(_data, true);
            // what SaveRecord queued for the Fendevo server
            foreach (string file in QueueFiles())
                if (Array.IndexOf(_queued, file) < 0)
                    File.Delete(file);
        }

        static string[] QueueFiles()
        {
            return Directory.GetFiles(Settings.Get("GPTransactionsFolder"));
        }

        [Fact]
        public void LogInNeedsAnActiveUserAndItsPasswordUnlessWindows()
        {
            User anna = SecurityManager.LogIn("anna", "secret", false);
            Assert.Equal("Anna Operator", anna.FullName);
            Assert.Equal("Operator", anna.UserLevel.levelName);
            Assert.True(anna.UserLevel.CanCapture);
            // a Windows login of a Windows account is not asked for the password; of another account it is
            Assert.False(SecurityManager.LogIn("LAB\\bob", "anything", true).UserLevel.CanCapture);
            // The Windows flag on an account that is not Windows still needs the password, so the
            // empty one is refused.
            Assert.Throws<UserNotFoundException>(() => SecurityManager.LogIn("anna", "", true));

            // A wrong password, an inactive user and an unknown user all throw the same exception.
            Assert.Throws<UserNotFoundException>(() => SecurityManager.LogIn("anna", "wrong", false));
            Assert.Throws<UserNotFoundException>(() => SecurityManager.LogIn("carl", "secret", false));
            Assert.Throws<UserNotFoundException>(() => SecurityManager.LogIn("nobody", "", true));
        }

        // SelectLogin finds a user whatever its state; the list holds the active users only
        [Fact]
        public void SelectLoginFindsAnyUserAndTheListTheActiveOnes()
        {
            User carl = SecurityManager.SelectLogin("carl");
            Assert.False(carl.IsActive);
            Assert.Equal("secret", carl.Password);
            Assert.Null(SecurityManager.SelectLogin("nobody"));

            // The inactive login is absent. Ordinal order puts the uppercase "LAB" before the
            // lowercase login.
            Assert.Equal(new[] { "LAB\\bob", "anna" }, SecurityManager.GetUserList().Select(u => u.LoginName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void CapturedStoneSavedThroughMyDBReadsBack()
        {
            Bitmap fingerprint = Fingerprints.Draw(3, 0, 0, 1.0);
            User anna = SecurityManager.LogIn("anna", "secret", false);
            DataManager.SaveRecord(anna, "SQL-1", fingerprint, null, new ShapeObject("Round Brilliant", "Round"), fingerprint,
                "LOT7", 2.5m, "R-9", 1.234m, 6.51m, 6.48m, 3.97m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "first", false, "", "", 32, 495);

            // queued for the Fendevo server
            Assert.Single(QueueFiles().Except(_queued), f => f.EndsWith("_F_SendFendevo.xml"));

            GPRecord record;
            // If GetGPRecord shows a MessageBoxForm, it is answered OK so the test does not wait
            // on it.
            using (DeviceTests.Answer("MessageBoxForm", "OK"))
                record = DataManager.GetGPRecord("SQL-1");
            // The location's first stone is numbered 1000.
            Assert.Equal("TST1-1000", record.DiamondCode);
            Assert.Equal("Round", record.ShapeCatName);
            Assert.Equal(1.234m, record.Weight);
            Assert.Equal(3.97m, record.Depth);
            Assert.Equal("LOT7", record.LotNumber);
            Assert.Equal(32, record.powerlevel);
            // 80 neurons, although the caller never passes that number.
            Assert.Equal(80, record.NbNeurons);
            Assert.Equal(new Size(512, 512), record.GpImage.Size);
            Assert.Null(record.GpImage2);
            Assert.Null(record.VerifyResult);
            // The window allows five minutes back and one ahead between the save and this read.
            Assert.InRange(record.DateRegistered, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            // the next stone of the location takes the next number; an unknown stone has no record
            DataManager.SaveRecord(anna, "SQL-2", fingerprint, null, null, fingerprint,
                "", 0m, "", 1m, 1m, 1m, 1m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            Assert.Equal("TST1-1001", DataManager.GetGPID("SQL-2"));
            Assert.Null(DataManager.GetGPRecord("SQL-3"));
        }

        // the server gone, the save fails before anything is queued
        [Fact]
        public void SaveRecordThrowsWhenTheServerIsDown()
        {
            // The server is stopped and the pools are cleared so that no live connection survives.
            // Connect Timeout=2 makes the failure come in seconds rather than SqlClient's default
            // 15.
            SqlServer.Stop();
            SqlConnection.ClearAllPools();
            MyDBConnection.SetValue(null, _connection + ";Connect Timeout=2");
            Bitmap fingerprint = Fingerprints.Draw(4, 0, 0, 1.0);
            Assert.Throws<SqlException>(() => DataManager.SaveRecord(new User { LoginName = "anna" }, "SQL-4", fingerprint, null, null,
                fingerprint, "", 0m, "", 1m, 1m, 1m, 1m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495));
            // The queue is unchanged, so the failed save queued nothing.
            Assert.Equal(_queued, QueueFiles());
        }

        // a save, a repair save and the lab-grown check each give their connection back: with one of the pool's two
        // held, the other is free after each
        [Fact]
        public void SavesAndLabGrownCheckGiveTheirConnectionBack()
        {
            // With a pool of two and one held below, a call that keeps its connection leaves the
            // next one waiting 1 s for the pool. SqlClient then throws InvalidOperationException.
            string pooled = _connection + ";Max Pool Size=2;Connect Timeout=1", code = null;
            MyDBConnection.SetValue(null, pooled);
            Bitmap fingerprint = Fingerprints.Draw(5, 0, 0, 1.0);
            DataManager.SaveRecord(new User { LoginName = "anna" }, "SQL-5", fingerprint, null, null, fingerprint,
                "", 0m, "", 1m, 1m, 1m, 1m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            using (SqlConnection held = new SqlConnection(pooled))
            {
                held.Open();
                // The check is run twice: a connection kept by the first call would starve the
                // second.
                Assert.False(DataManager.CheckLabGrownFlag("SQL-5"));
                Assert.False(DataManager.CheckLabGrownFlag("SQL-5"));
                DataManager.SaveRepairRecord(new User { LoginName = "anna" }, "SQL-6", fingerprint, null, null, fingerprint,
                    "", 0m, "", 1m, 1m, 1m, 1m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, ref code, 32, 495);
                Assert.False(DataManager.CheckLabGrownFlag("SQL-6"));
            }
            // The repair save hands back the next number through ref: 1001, after SQL-5 took 1000.
            Assert.Equal("TST1-1001", code);
        }
    }
}
