// Stand-in for Mono.Data.Sqlite.SqliteCommand: hands on to Microsoft.Data.Sqlite's command.
using System.Data;
using System.Data.Common;

namespace Mono.Data.Sqlite
{
    public class SqliteCommand : DbCommand
    {
        internal readonly Microsoft.Data.Sqlite.SqliteCommand Inner = new Microsoft.Data.Sqlite.SqliteCommand();
        private SqliteConnection connection;
        private SqliteTransaction transaction;

        public SqliteCommand(SqliteConnection connection)
        {
            Connection = connection;
        }

        public override string CommandText
        {
            get => Inner.CommandText;
            set => Inner.CommandText = value;
        }

        public override int CommandTimeout
        {
            get => Inner.CommandTimeout;
            set => Inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => Inner.CommandType;
            set => Inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => Inner.UpdatedRowSource;
            set => Inner.UpdatedRowSource = value;
        }

        public new SqliteConnection Connection
        {
            get => connection;
            set
            {
                connection = value;
                Inner.Connection = value?.Inner;
            }
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => Connection = (SqliteConnection)value;
        }

        public new SqliteTransaction Transaction
        {
            get => transaction;
            set
            {
                transaction = value;
                Inner.Transaction = value?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => Transaction = (SqliteTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        public new SqliteParameter CreateParameter()
        {
            return new SqliteParameter();
        }

        protected override DbParameter CreateDbParameter()
        {
            return CreateParameter();
        }

        public override void Cancel()
        {
            Inner.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return SqliteException.Run(() => Inner.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            return SqliteException.Run(() => Inner.ExecuteScalar());
        }

        public new SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            return SqliteException.Run(() => new SqliteDataReader(Inner.ExecuteReader(behavior)));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader(behavior);
        }

        public override void Prepare()
        {
            SqliteException.Run(() => Inner.Prepare());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
