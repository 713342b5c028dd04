// Stand-in for Mono.Data.Sqlite.SqliteParameter: a Microsoft.Data.Sqlite parameter under Mono's name.
namespace Mono.Data.Sqlite
{
    public class SqliteParameter : Microsoft.Data.Sqlite.SqliteParameter
    {
        public SqliteParameter() { }
    }
}
