// Stand-in for Mono.Data.Sqlite.SqliteParameter: a Microsoft.Data.Sqlite parameter under Mono's name.
using System.Data;

namespace Mono.Data.Sqlite
{
    public class SqliteParameter : Microsoft.Data.Sqlite.SqliteParameter
    {
        public SqliteParameter() { }

        public SqliteParameter(string parameterName, object value) : base(parameterName, value) { }

        public SqliteParameter(string parameterName, DbType dbType)
        {
            ParameterName = parameterName;
            DbType = dbType;
        }
    }
}
