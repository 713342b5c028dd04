// Stand-in for Mono.Data.Sqlite.SqliteException: carries the SQLite result code of the Microsoft.Data.Sqlite error it wraps.
using System;
using System.Data.Common;

namespace Mono.Data.Sqlite
{
    public class SqliteException : DbException
    {
        public int ResultCode { get; }

        public SqliteException(int resultCode, string message, Exception inner) : base(message, inner)
        {
            ResultCode = resultCode;
            HResult = resultCode;
        }

        internal static void Run(Action action)
        {
            try { action(); }
            catch (Microsoft.Data.Sqlite.SqliteException e) { throw new SqliteException(e.SqliteErrorCode, e.Message, e); }
        }

        internal static T Run<T>(Func<T> func)
        {
            try { return func(); }
            catch (Microsoft.Data.Sqlite.SqliteException e) { throw new SqliteException(e.SqliteErrorCode, e.Message, e); }
        }
    }
}
