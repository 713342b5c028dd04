using System.Data;
using Mono.Data.Sqlite;
using System;
using System.Runtime.InteropServices;
using TorriLio.Data;

public class DatabaseConnection : IDisposable
{
    private bool isInitialized = false;
    public IDbConnection conn;

    [DllImport ("sqlite3", EntryPoint = "sqlite3_libversion")]
    private static extern IntPtr _libversion();

    public static void LogVersion()
    {
        var v = Marshal.PtrToStringAnsi(_libversion());
        EventLogger.Log("SQLite version: " + v, true);
    }

    public DatabaseConnection()
    {
        try
        {
            // The connection is kept in the field before Open so the catch can dispose it if the
            // key or open fails.
            var conn = new SqliteConnection("URI=file:" + Constants.databaseFile);
            this.conn = conn;

            // The key must be set before Open, or the encrypted file cannot be read.
            conn.SetPassword($"x'{DbKey.KeyHex()}'");

            conn.Open();

            ApplyReadTuning();
        }
        catch
        {
            // Only the local is disposed and cleared here; the field still holds the failed
            // connection, and isInitialized stays false so Dispose will not touch it.
            conn?.Dispose();
            conn = null;
            throw;
        }

        isInitialized = true;

    }

    // Databases ship WAL-mode: every query against a reader connection takes the WAL's shared-memory
    // read lock. The runtime never writes to the world DB, so query_only skips that handshake, and a
    // 64 MiB page cache keeps the large navaid/airway reads off the file the whole session.
    private void ApplyReadTuning()
    {
        using (var cmd = conn.CreateCommand())
        {
            // A negative cache_size is in KiB: -65536 is 64 MiB. query_only makes any write on
            // this connection fail.
            cmd.CommandText = "PRAGMA query_only = ON; PRAGMA cache_size = -65536;";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs the query as given with no parameters and lets every exception through. The record is
    /// only valid during the callback, as the reader moves on after it returns.
    /// </summary>
    public void UnsafeExecuteQuery(string query, Action<IDataRecord> action)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = query;
            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    action.Invoke(reader);
                }
            }
        }
    }

    /// <summary>
    /// Logs and swallows every exception, so a failed query looks like an empty result; rows
    /// handled before the error stay handled.
    /// </summary>
    public void ExecuteQuery(string query, Action<IDataRecord> action)
    {
        try
        {
            UnsafeExecuteQuery(query, action);
        }
        catch (SqliteException ex)
        {
            EventLogger.Log($"SQLite error on \"{query}\": {ex.Message}", true);
        }
        catch (Exception ex)
        {
            EventLogger.Log($"Unexpected error on \"{query}\": {ex}", true);
        }
    }

    #region Clean Up

    private bool disposedValue;
    public void Dispose()
    {
        // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Only a connection that opened is closed.
                if (isInitialized && conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            disposedValue = true;
        }
    }

    #endregion
}
