// Stand-in for SQL Server Compact's SqlCeCommand: the T-SQL text is turned into SQLite's (TSqlToSqlite) and run with
// its @name parameters on the SQLite database of the command's SqlCeConnection.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        SqlCeConnection _connection;
        SqlCeTransaction _transaction;
        readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        SqliteCommand _running;

        public SqlCeCommand()
        {
            CommandType = CommandType.Text;
            CommandTimeout = 30;
            UpdatedRowSource = UpdateRowSource.Both;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeParameterCollection Parameters
        {
            get { return _parameters; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; }
        }

        public override void Cancel()
        {
            SqliteCommand running = _running;
            if (running != null)
                running.Cancel();
        }

        /// <summary>
        /// The prepared SQLite statement is disposed at once, so, unlike SQL Server Compact's
        /// Prepare, nothing stays prepared for later calls; each Execute method builds, translates
        /// and prepares the command again through CreateSqliteCommand.
        /// </summary>
        public override void Prepare()
        {
            using (SqliteCommand command = CreateSqliteCommand())
                command.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlCeParameter();
        }

        public override int ExecuteNonQuery()
        {
            using (SqliteCommand command = CreateSqliteCommand())
                return command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            SqliteCommand command = CreateSqliteCommand();
            return new SqlCeDataReader(command.ExecuteReader(behavior), command);
        }

        SqliteCommand CreateSqliteCommand()
        {
            if (_connection == null || _connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open SqlCeConnection.");
            SqliteCommand command = _connection.Inner.CreateCommand();
            command.CommandText = TSqlToSqlite.Translate(CommandText);
            command.CommandTimeout = CommandTimeout;
            if (_transaction != null)
                command.Transaction = _transaction.Inner;
            // SQL Server matches "@Shape " to @Shape
            foreach (SqlCeParameter parameter in _parameters)
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName.Trim(), parameter.Value));
            _running = command;
            return command;
        }
    }
}
