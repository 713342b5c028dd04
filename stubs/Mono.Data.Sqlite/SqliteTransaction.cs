// Stand-in for Mono.Data.Sqlite.SqliteTransaction: hands on to Microsoft.Data.Sqlite's transaction.
using System.Data;
using System.Data.Common;

namespace Mono.Data.Sqlite
{
    public class SqliteTransaction : DbTransaction
    {
        internal readonly Microsoft.Data.Sqlite.SqliteTransaction Inner;
        private readonly SqliteConnection connection;

        internal SqliteTransaction(SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            SqliteException.Run(() => Inner.Commit());
        }

        public override void Rollback()
        {
            SqliteException.Run(() => Inner.Rollback());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
