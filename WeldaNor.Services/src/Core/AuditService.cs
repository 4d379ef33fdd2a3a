/*
 * Writes one audit_log row per call inside the caller's UnitOfWork transaction, so the entry
 * commits or rolls back with the change it describes. The before and after objects are stored as
 * compact JSON snapshots.
 */
using System.Text.Json;
using Dapper;
using WeldaNor.Data;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Core;

/// <summary>
/// Writes the audit trail (who/what/when/old/new + reason) for a change. Uses a caller-supplied transaction.
/// </summary>
public sealed class AuditService
{
    /// <summary>
    /// These options are shared by every call and set no indentation, so each snapshot is stored as
    /// a single-line JSON string.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly IClock _clock;

    public AuditService(IClock clock) { _clock = clock; }

    /// <summary>
    /// A null before or after is stored as SQL NULL rather than as JSON. Nothing is committed here;
    /// the caller's CommitAsync does that.
    /// </summary>
    public Task WriteAsync(UnitOfWork uow, long? userId, string table, long? recordId, string action,
        object? before = null, object? after = null, string? reason = null) =>
        uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_log (at_utc, user_id, table_name, record_id, action, old_json, new_json, reason)
            VALUES (@at, @userId, @table, @recordId, @action, @old, @new, @reason)
            """,
            new { at = DbFormat.Utc(_clock.UtcNow), userId, table, recordId, action = action,
                  old = before is null ? null : JsonSerializer.Serialize(before, Json),
                  @new = after is null ? null : JsonSerializer.Serialize(after, Json), reason },
            uow.Transaction));
}
