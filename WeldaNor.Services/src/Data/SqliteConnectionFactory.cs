using Microsoft.Data.Sqlite;

namespace WeldaNor.Data;

/// <summary>
/// Opens connections to the one SQLite database file. Every connection runs with foreign
/// keys on and waits up to 30 seconds for a lock held by another connection or process rather
/// than failing at once.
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
        return conn;
    }
}
