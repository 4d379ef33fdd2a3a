/*
 * Loads and saves the weighbridge settings of one branch. ListAsync reads rows with Dapper and
 * hands each one to Map, which turns grams into kilograms through Weight. SaveAsync checks
 * permission and every field first. Inside one unit of work it then checks the licensed active
 * count and duplicate codes, inserts or updates the row, writes an audit entry and commits. A
 * failure at any check throws BusinessRuleException before the commit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Weighing;

/// <summary>
/// Weighbridge configuration. Each weighbridge has its own COM port and indicator settings.
/// </summary>
public class WeighbridgeAdminService
{
    /// <summary>
    /// SaveAsync rejects any protocol, parity or stop-bits value not in these arrays, and the
    /// string comparison is case-sensitive.
    /// </summary>
    public static readonly string[] Protocols = { "AUTO", "STX", "WPLUS", "OHAUS", "KAVYA", "ETXDASH", "PLAIN" };
    public static readonly string[] ParityValues = { "None", "Even", "Odd", "Mark", "Space" };
    public static readonly string[] StopBitValues = { "One", "OnePointFive", "Two" };

    public const string SetupPermission = "WEIGHBRIDGE.SETUP";
    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly ILicenseGuard _license;
    private readonly IClock _clock;

    public WeighbridgeAdminService(SqliteConnectionFactory db, AuditService audit, ILicenseGuard license, IClock clock)
    {
        _db = db; _audit = audit; _license = license; _clock = clock;
    }

    public virtual async Task<IReadOnlyList<WeighbridgeInfo>> ListAsync(long branchId, bool activeOnly = false)
    {
        using var conn = await _db.OpenAsync();
        // The active filter is a fixed clause appended to the text, while the branch id is always
        // sent as a parameter.
        var rows = await conn.QueryAsync("SELECT * FROM weighbridges WHERE branch_id = @branchId" + (activeOnly ? " AND is_active = 1" : "") + " ORDER BY code", new { branchId });
        return rows.Cast<System.Collections.Generic.IDictionary<string, object>>().Select(Map).ToList();
    }

    /// <summary>
    /// SQLite returns integers as long, so int columns are unboxed as long and then narrowed. A
    /// null capacity_g gives a null capacity, and the flags are true only when they equal 1.
    /// </summary>
    private static WeighbridgeInfo Map(System.Collections.Generic.IDictionary<string, object> r) => new(
        (long)r["id"], (string)r["code"], (string)r["name"],
        r["com_port"] as string, (int)(long)r["baud_rate"], (int)(long)r["data_bits"], (string)r["parity"], (string)r["stop_bits"], (string)r["protocol"], (int)(long)r["stable_readings"],
        new Weight((long)r["stable_tolerance_g"]).Kg, new Weight((long)r["min_weight_g"]).Kg, r["capacity_g"] is long c ? new Weight(c).Kg : null,
        (long)r["simulate"] == 1, (long)r["is_active"] == 1, (long)r["row_version"]);

    /// <summary>Each active weighbridge counts against the licensed limit; saving one that is already active uses no further capacity.</summary>
    public virtual async Task<long> SaveAsync(SessionInfo s, WeighbridgeInfo w)
    {
        if (!s.Has(SetupPermission)) throw new BusinessRuleException("You do not have permission for this action.");
        // The code is trimmed, upper-cased and stripped of anything that is not a letter or digit,
        // so " wb-01 " becomes "WB01" before the length and duplicate checks.
        var code = new string(w.Code.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (code.Length is 0 or > 10) throw new BusinessRuleException("Code must be 1–10 letters or digits.");
        if (string.IsNullOrWhiteSpace(w.Name)) throw new BusinessRuleException("Name is required.");
        // A COM port may be left empty only when the weighbridge simulates its indicator.
        if (!w.Simulate && string.IsNullOrWhiteSpace(w.ComPort)) throw new BusinessRuleException("Select the COM port, or tick 'Test without indicator'.");
        if (w.BaudRate is < 300 or > 115200) throw new BusinessRuleException("Baud rate must be between 300 and 115200.");
        if (!Protocols.Contains(w.Protocol)) throw new BusinessRuleException("Unknown indicator format.");
        if (!ParityValues.Contains(w.Parity) || !StopBitValues.Contains(w.StopBits)) throw new BusinessRuleException("Invalid parity or stop bits.");
        if (w.StableReadings is < 1 or > 50) throw new BusinessRuleException("Stable readings must be between 1 and 50.");
        if (w.StableToleranceKg < 0 || w.MinWeightKg < 0) throw new BusinessRuleException("Tolerance and minimum weight cannot be negative.");
        // A capacity equal to the minimum weight is rejected as well, and a missing capacity skips
        // this check.
        if (w.CapacityKg is { } cap && cap <= w.MinWeightKg) throw new BusinessRuleException("Capacity must be more than the minimum weight.");

        // The timestamp is taken once, so the created or modified time matches the clock reading
        // for this save.
        var now = DbFormat.Utc(_clock.UtcNow);
        using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection; var tx = uow.Transaction;

        if (w.IsActive)
        {
            // Only other active weighbridges in the branch are counted, because this row is
            // excluded by id. With a limit of 2 and two others already active, 2 + 1 > 2 fails.
            // Re-saving one of those two counts only 1, and 1 + 1 = 2 passes. Saving an inactive
            // weighbridge skips the check.
            var activeCount = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM weighbridges WHERE branch_id = @b AND is_active = 1 AND id <> @id", new { b = s.BranchId, id = w.Id }, tx);
            if (activeCount + 1 > _license.MaxWeighbridges) throw new BusinessRuleException($"Your license allows {_license.MaxWeighbridges} active weighbridge(s). Contact Bluefield Systems to add more.");
        }
        // Codes are matched without regard to case within the branch, excluding the row being
        // saved.
        var dup = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM weighbridges WHERE branch_id = @b AND code = @code COLLATE NOCASE AND id <> @id", new { b = s.BranchId, code, id = w.Id }, tx);
        if (dup > 0) throw new BusinessRuleException($"Weighbridge code '{code}' already exists.");

        var values = new
        {
            b = s.BranchId, code, name = w.Name.Trim(), port = string.IsNullOrWhiteSpace(w.ComPort) ? null : w.ComPort.Trim(),
            w.BaudRate, w.DataBits, w.Parity, w.StopBits, w.Protocol, w.StableReadings,
            tol = Weight.FromKg(w.StableToleranceKg).Grams, min = Weight.FromKg(w.MinWeightKg).Grams,
            cap = w.CapacityKg is { } cap2 ? Weight.FromKg(cap2).Grams : (long?)null,
            sim = w.Simulate ? 1 : 0, active = w.IsActive ? 1 : 0, user = s.UserId, now
        };

        long id = w.Id;
        // An Id of 0 marks a new weighbridge, and RETURNING hands back its generated id.
        if (w.Id == 0)
        {
            id = await c.ExecuteScalarAsync<long>(
@"INSERT INTO weighbridges (branch_id, code, name, com_port, baud_rate, data_bits, parity, stop_bits, protocol, stable_readings,
    stable_tolerance_g, min_weight_g, capacity_g, simulate, is_active, created_by, created_at_utc)
VALUES (@b, @code, @name, @port, @BaudRate, @DataBits, @Parity, @StopBits, @Protocol, @StableReadings,
    @tol, @min, @cap, @sim, @active, @user, @now) RETURNING id", values, tx);
        }
        else
        {
            // The update matches the id, the branch and the caller's row_version, and it
            // increments row_version. A stale copy or a row from another branch therefore updates
            // nothing.
            var rows = await c.ExecuteAsync(
@"UPDATE weighbridges SET code = @code, name = @name, com_port = @port, baud_rate = @BaudRate, data_bits = @DataBits, parity = @Parity,
    stop_bits = @StopBits, protocol = @Protocol, stable_readings = @StableReadings, stable_tolerance_g = @tol, min_weight_g = @min,
    capacity_g = @cap, simulate = @sim, is_active = @active, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1
WHERE id = @id AND branch_id = @b AND row_version = @rv", new { values.code, values.name, values.port, w.BaudRate, w.DataBits, w.Parity, w.StopBits, w.Protocol, w.StableReadings, values.tol, values.min, values.cap, values.sim, values.active, values.user, values.now, id = w.Id, b = s.BranchId, rv = w.RowVersion }, tx);
            // Zero affected rows throws before the audit write and the commit, so neither happens.
            if (rows == 0) throw new BusinessRuleException("This weighbridge was changed by someone else. Please reload and try again.");
        }

        // The audit entry records the input with its normalized code and is labelled INSERT or
        // UPDATE from the original Id.
        await _audit.WriteAsync(uow, s.UserId, "weighbridges", id, w.Id == 0 ? "INSERT" : "UPDATE", null, w with { Code = code });
        // The commit comes after the audit write, so the weighbridge change and its audit entry
        // are committed together.
        await uow.CommitAsync();
        return id;
    }
}
