/*
 * Reads and upserts rows of the settings table, keyed by scope, scope id and key, and opens a
 * fresh connection for each call. Both methods store the scope as its uppercased enum name, so a
 * value written by SetAsync is found by GetAsync for the same scope, id and key.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Core;

/// <summary>
/// Typed access to the <c>settings</c> key/value table in its own transaction -
/// for config changes that aren't tied to a document's UnitOfWork (e.g. company profile fields).
/// </summary>
public class SettingsService
{
    private readonly SqliteConnectionFactory db;
    private readonly IClock clock;

    public SettingsService(SqliteConnectionFactory db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public virtual async Task<string?> GetAsync(SettingScope scope, long scopeId, string key)
    {
        await using var conn = await db.OpenAsync();
        return await conn.ExecuteScalarAsync<string?>(
            "SELECT value FROM settings WHERE scope = @s AND scope_id = @id AND key = @key",
            new { s = scope.ToString().ToUpperInvariant(), id = scopeId, key });
    }

    public virtual async Task SetAsync(SettingScope scope, long scopeId, string key, string? value, long? userId)
    {
        await using var conn = await db.OpenAsync();
        // An existing row for the key has its value replaced and is restamped with the user and
        // the current UTC time. Passing null stores null, which GetAsync returns just as it does
        // for a missing key.
        await conn.ExecuteAsync(
            """
            INSERT INTO settings (scope, scope_id, key, value, modified_by, modified_at_utc)
            VALUES (@s, @id, @key, @value, @userId, @at)
            ON CONFLICT (scope, scope_id, key) DO UPDATE
              SET value = excluded.value, modified_by = excluded.modified_by, modified_at_utc = excluded.modified_at_utc
            """,
            new { s = scope.ToString().ToUpperInvariant(), id = scopeId, key, value, userId, at = DbFormat.Utc(clock.UtcNow) });
    }
}
