using Microsoft.Data.Sqlite;

namespace WeldaNor.Data;

/// <summary>
/// One connection and one transaction. Disposing without <see cref="CommitAsync"/> rolls
/// back, so a failure anywhere in a save leaves nothing behind.
/// </summary>
public sealed class UnitOfWork : IAsyncDisposable, IDisposable
{
    private UnitOfWork(SqliteConnection connection, SqliteTransaction transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public SqliteConnection Connection { get; }
    public SqliteTransaction Transaction { get; }

    /// <summary>Opens a connection and begins an immediate (write-locking) transaction.</summary>
    public static async Task<UnitOfWork> BeginAsync(SqliteConnectionFactory factory)
    {
        SqliteConnection conn = await factory.OpenAsync();
        try
        {
            return new UnitOfWork(conn, conn.BeginTransaction(deferred: false));
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }

    public Task CommitAsync() => Transaction.CommitAsync();

    public async ValueTask DisposeAsync()
    {
        await Transaction.DisposeAsync();
        await Connection.DisposeAsync();
    }

    public void Dispose()
    {
        Transaction.Dispose();
        Connection.Dispose();
    }
}
