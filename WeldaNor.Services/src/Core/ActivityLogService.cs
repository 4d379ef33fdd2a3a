/*
 * Appends one activity_log row per call, stamped with the clock's UTC time and the machine name.
 * Each call opens its own connection and uses no transaction, so the entry stands apart from any
 * caller's unit of work.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Core;

/// <summary>Standalone activity-log writer (not tied to a voucher transaction).</summary>
public class ActivityLogService
{
    private readonly SqliteConnectionFactory _db;
    private readonly IClock _clock;

    public ActivityLogService(SqliteConnectionFactory db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// userId may be null, as LoginAsync passes for an unknown username, and details defaults to
    /// null.
    /// </summary>
    public virtual async Task WriteAsync(long? userId, string evt, string? details = null)
    {
        await using var conn = await _db.OpenAsync();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO activity_log (at_utc, user_id, machine, event, details) VALUES (@at, @userId, @machine, @evt, @details)",
            new { at = DbFormat.Utc(_clock.UtcNow), userId, machine = Environment.MachineName, evt, details }));
    }
}
