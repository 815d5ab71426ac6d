// Stand-in for SQL Server Compact's SqlCeTransaction: a SQLite transaction; once committed or rolled back it is done,
// and a second Commit or Rollback throws InvalidOperationException as SQL Server's does.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : DbTransaction
    {
        readonly SqlCeConnection _connection;
        readonly IsolationLevel _isolationLevel;
        internal readonly SqliteTransaction Inner;
        bool _completed;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
        {
            _connection = connection;
            Inner = inner;
            _isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel
        {
            get { return _isolationLevel; }
        }

        protected override DbConnection DbConnection
        {
            get { return _completed ? null : _connection; }
        }

        public override void Commit()
        {
            CheckNotCompleted();
            Inner.Commit();
            _completed = true;
        }

        public override void Rollback()
        {
            CheckNotCompleted();
            Inner.Rollback();
            _completed = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_completed)
            {
                Inner.Dispose();
                _completed = true;
            }
            base.Dispose(disposing);
        }

        void CheckNotCompleted()
        {
            if (_completed)
                throw new InvalidOperationException("This SqlCeTransaction has completed; it is no longer usable.");
        }
    }
}
