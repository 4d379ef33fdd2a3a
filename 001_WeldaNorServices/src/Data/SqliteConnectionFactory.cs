using Microsoft.Data.Sqlite;

namespace WeldaNor.Data;

/// <summary>
/// Opens connections to the one SQLite database file. Every connection runs with foreign
/// keys on and waits for a lock rather than failing at once; the file is in WAL mode so that
/// readers, the app and the server can share it.
/// </summary>
public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string databaseFile)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public async Task<SqliteConnection> OpenAsync()
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 30000;";
            await cmd.ExecuteNonQueryAsync();
        }
        return conn;
    }
}
