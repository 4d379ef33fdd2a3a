/*
 * Performs the one-time initial setup in a single unit of work. RunAsync validates the request and
 * refuses to run once IsSetupCompleteAsync finds any user. It then inserts the company, its first
 * branch, the first financial year and the administrator with role and branch links, back-fills
 * the company's creator, writes an audit entry and commits. Clean turns blank optional fields into
 * null and trims the rest, and is applied the same way in validation and at insert time.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Security;

namespace WeldaNor.Services.Core;

/// <summary>
/// First-run setup: a sales company (firm), one branch/unit, FY 1, and the Administrator account
/// that can create everything else. Runs only while no user exists yet.
/// </summary>
public sealed record InitialSetupRequest(
    string CompanyName, string? Gstin, string? Address, string? Phone,
    string BranchCode, string BranchName,
    DateOnly FinancialYearStart,
    string AdminUsername, string AdminFullName, string AdminPassword);

public class SetupService
{
    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public SetupService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    {
        _db = db; _audit = audit; _clock = clock;
    }

    /// <summary>True once any user exists — i.e. setup has been completed.</summary>
    public virtual async Task<bool> IsSetupCompleteAsync()
    {
        await using var conn = await _db.OpenAsync();
        // Every row in users counts, so completion is inferred from data rather than from a stored
        // flag; with no user rows, setup becomes runnable again.
        return await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM users") > 0;
    }

    public virtual async Task RunAsync(InitialSetupRequest r)
    {
        // Validate is static and touches no database, so a bad request fails before any connection
        // is opened.
        Validate(r);
        if (await IsSetupCompleteAsync())
            throw new BusinessRuleException("Initial setup has already been completed.");

        var now = DbFormat.Utc(_clock.UtcNow);
        var fyStart = r.FinancialYearStart;
        // The year ends the day before the same date one year later: a start of 1 April 2026 gives
        // an end of 31 March 2027.
        var fyEnd = fyStart.AddYears(1).AddDays(-1);
        // The code pairs the full start year with the zero-padded two-digit end year, so a start
        // of 1 January 2026 ends on 31 December 2026 and yields 2026-26.
        var fyCode = $"{fyStart.Year}-{(fyEnd.Year % 100):D2}"; // e.g. 2026-27

        // All inserts below share this connection and transaction, and nothing is committed unless
        // CommitAsync at the end is reached.
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var tx = uow.Transaction;

        // 1. the sales company (firm)
        var companyId = await c.ExecuteScalarAsync<long>("""
            INSERT INTO companies (name, gstin, address, phone, created_at_utc)
            VALUES (@name, @gstin, @address, @phone, @now) RETURNING id
            """, new { name = r.CompanyName.Trim(), gstin = Clean(r.Gstin)?.ToUpperInvariant(), address = Clean(r.Address), phone = Clean(r.Phone), now }, transaction: tx);

        // 2. the first branch / unit
        var branchId = await c.ExecuteScalarAsync<long>("""
            INSERT INTO branches (company_id, code, name, created_at_utc) VALUES (@companyId, @code, @name, @now) RETURNING id
            """, new { companyId, code = r.BranchCode.Trim().ToUpperInvariant(), name = r.BranchName.Trim(), now }, transaction: tx);

        // 3. financial year 1
        await c.ExecuteScalarAsync<long>("""
            INSERT INTO financial_years (company_id, code, start_date, end_date, created_at_utc) VALUES (@companyId, @fyCode, @s, @e, @now) RETURNING id
            """, new { companyId, fyCode, s = DbFormat.Date(fyStart), e = DbFormat.Date(fyEnd), now }, transaction: tx);

        // 4. Administrator account + role, scoped to branch 1
        var hash = PasswordHasher.Hash(r.AdminPassword);
        // The administrator row stores the hash from PasswordHasher, not the plain password, with
        // must_change_password set to 0.
        var userId = await c.ExecuteScalarAsync<long>("""
            INSERT INTO users (username, password_hash, full_name, must_change_password, created_at_utc)
            VALUES (@u, @h, @n, 0, @now) RETURNING id
            """, new { u = r.AdminUsername.Trim(), h = hash, n = r.AdminFullName.Trim(), now }, transaction: tx);
        await c.ExecuteAsync("INSERT INTO user_roles (user_id, role_id) VALUES (@userId, 1)", new { userId }, transaction: tx);
        // Links the administrator to the branch id returned by the step-2 insert.
        await c.ExecuteAsync("INSERT INTO user_branches (user_id, branch_id) VALUES (@userId, @branchId)",
            new { userId, branchId }, transaction: tx);

        // companies.created_by -> user (was null at step 1 because no user existed yet)
        await c.ExecuteAsync("UPDATE companies SET created_by = @userId WHERE id = @companyId", new { userId, companyId }, transaction: tx);

        // The audit entry gets the same unit of work and the new user as actor, and it is written
        // before the commit; its payload carries names and codes but no password.
        await _audit.WriteAsync(uow, userId, "companies", companyId, "SETUP", null,
            new { r.CompanyName, r.BranchCode, r.BranchName, fyCode, r.AdminUsername });

        await uow.CommitAsync();
    }

    private static void Validate(InitialSetupRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.CompanyName)) throw new BusinessRuleException("Company name is required.");
        if (string.IsNullOrWhiteSpace(r.BranchCode) || string.IsNullOrWhiteSpace(r.BranchName))
            throw new BusinessRuleException("Branch / unit code and name are required.");
        // Length and character checks use the trimmed code, matching what is stored;
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        if (r.BranchCode.Trim().Length > 10 || !r.BranchCode.Trim().All(char.IsLetterOrDigit))
            throw new BusinessRuleException("Branch code must be 1–10 letters or digits.");

        var g = Clean(r.Gstin);
        // Only the trimmed length is checked here; the value is upper-cased at insert time.
        if (g is not null && g.Length != 15) throw new BusinessRuleException("GSTIN must be 15 characters (or leave it empty).");

        // The whitespace check runs first, so Trim is never reached on a null username.
        if (string.IsNullOrWhiteSpace(r.AdminUsername) || r.AdminUsername.Trim().Length < 3)
            throw new BusinessRuleException("Administrator username must be at least 3 characters.");
        if (string.IsNullOrWhiteSpace(r.AdminFullName)) throw new BusinessRuleException("Administrator full name is required.");

        // ValidateStrength yields a message for an unacceptable password and null otherwise, and
        // that message is passed through unchanged.
        var weak = PasswordHasher.ValidateStrength(r.AdminPassword);
        if (weak is not null) throw new BusinessRuleException(weak);
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
