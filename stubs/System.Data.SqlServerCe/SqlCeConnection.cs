// Stand-in for SQL Server Compact's SqlCeConnection: the .sdf file that "Data Source" names is a SQLite database
// (Mono.Data.Sqlite). A file that does not exist yet is made from the SQL Server schema script named by the setting
// SdfSchemaScript (relative to the program's folder). The Password of the connection string is not used: Debian's
// SQLite does not encrypt.
using System.Configuration;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        static readonly object CreateLock = new object();

        string _connectionString = "";
        internal SqliteConnection Inner;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value ?? ""; }
        }

        public override string DataSource
        {
            get
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = _connectionString;
                object value;
                return builder.TryGetValue("Data Source", out value) ? value.ToString() : "";
            }
        }

        public override string Database
        {
            get { return DataSource; }
        }

        public override string ServerVersion
        {
            get { return Inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public override void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");
            string path = DataSource;
            if (!File.Exists(path))
                CreateDatabaseFile(path);
            if (Inner != null)
                Inner.Dispose();
            Inner = new SqliteConnection(SqliteConnectionString(path));
            Inner.Open();
        }

        public override void Close()
        {
            if (Inner != null)
                Inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            bool open = State == ConnectionState.Open;
            Close();
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = _connectionString;
            builder["Data Source"] = databaseName;
            _connectionString = builder.ConnectionString;
            if (open)
                Open();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // SQLite has only serializable transactions and "read committed" (a deferred lock)
            IsolationLevel level = isolationLevel == IsolationLevel.ReadCommitted || isolationLevel == IsolationLevel.ReadUncommitted
                ? IsolationLevel.ReadCommitted : IsolationLevel.Serializable;
            return new SqlCeTransaction(this, Inner.BeginTransaction(level), isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.Connection = this;
            return command;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
                Inner.Dispose();
            base.Dispose(disposing);
        }

        static string SqliteConnectionString(string path)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            // as in SQL Server Compact, a reader left open does not hold off another connection's writes (Mono's
            // builder knows no Wal, its connection string hands it on to PRAGMA journal_mode)
            return builder.ConnectionString + ";Journal Mode=Wal";
        }

        // made under another name first, so that no one opens a half-made database
        static void CreateDatabaseFile(string path)
        {
            lock (CreateLock)
            {
                if (File.Exists(path))
                    return;
                string script = ConfigurationManager.AppSettings["SdfSchemaScript"];
                if (string.IsNullOrEmpty(script))
                    throw new FileNotFoundException("The database file cannot be found and no SdfSchemaScript is set to make it.", path);
                if (!Path.IsPathRooted(script))
                    script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script);
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (SqliteConnection cn = new SqliteConnection(SqliteConnectionString(temporary)))
                    {
                        cn.Open();
                        TSqlToSqlite.CreateDatabase(cn, script);
                    }
                    if (!File.Exists(path))
                        File.Move(temporary, path);
                }
                finally
                {
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
            }
        }
    }
}
