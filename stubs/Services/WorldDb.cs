// Stand-in for the shipped world database: builds Database/world.db from its SQL text (world.sql beside it), so the
// data stays readable text; done at service start when the SQL is newer than the database, or by `build-db`.
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Services
{
    public static class WorldDb
    {
        static string Folder => Path.Combine(Program.AppDataPath, "Data", "StreamingAssets", "Database");
        public static string DefaultSqlPath => Path.Combine(Folder, "world.sql");
        public static string DefaultDbPath => Path.Combine(Folder, "world.db");

        public static void EnsureBuilt()
        {
            if (!File.Exists(DefaultSqlPath)) return;
            if (File.Exists(DefaultDbPath) && File.GetLastWriteTimeUtc(DefaultDbPath) >= File.GetLastWriteTimeUtc(DefaultSqlPath)) return;
            Build(DefaultSqlPath, DefaultDbPath);
            Program.Log($"built {DefaultDbPath}");
        }

        public static void Build(string sqlPath, string dbPath)
        {
            string temp = dbPath + ".tmp";
            File.Delete(temp);
            using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = File.ReadAllText(sqlPath);
                cmd.ExecuteNonQuery();
            }
            File.Move(temp, dbPath, true);
        }
    }
}
