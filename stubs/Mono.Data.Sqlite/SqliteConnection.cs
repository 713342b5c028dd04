// Stand-in for Mono.Data.Sqlite.SqliteConnection: hands on to Microsoft.Data.Sqlite; a key (SetPassword, Password) is not applied (no cipher here).
using System;
using System.Data;
using System.Data.Common;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : DbConnection
    {
        internal readonly Microsoft.Data.Sqlite.SqliteConnection Inner = new Microsoft.Data.Sqlite.SqliteConnection();
        private string connectionString = string.Empty;

        public SqliteConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public void SetPassword(string password) { }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = Translate(connectionString);
            }
        }

        // Mono's keys (URI=file:..., Data Source, Read Only, Password, Version...) become Microsoft's
        // (Data Source, Mode); keys Microsoft has no use for are left out.
        private static string Translate(string mono)
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
            foreach (string part in mono.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "uri":
                        if (value.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) value = value.Substring(7);
                        else if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(5);
                        builder.DataSource = value;
                        break;
                    case "data source":
                    case "datasource":
                        builder.DataSource = value;
                        break;
                    case "read only":
                        if (bool.TryParse(value, out bool readOnly) && readOnly) builder.Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly;
                        break;
                    case "pooling":
                        if (bool.TryParse(value, out bool pooling)) builder.Pooling = pooling;
                        break;
                    case "default timeout":
                        if (int.TryParse(value, out int timeout)) builder.DefaultTimeout = timeout;
                        break;
                }
            }
            return builder.ToString();
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void Open()
        {
            SqliteException.Run(() => Inner.Open());
        }

        public override void Close()
        {
            Inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            SqliteException.Run(() => Inner.ChangeDatabase(databaseName));
        }

        public new SqliteCommand CreateCommand()
        {
            return new SqliteCommand(this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return SqliteException.Run(() => new SqliteTransaction(this, Inner.BeginTransaction(isolationLevel)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
