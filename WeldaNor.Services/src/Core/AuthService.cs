/*
 * Authenticates a user for a chosen branch, builds the session and changes passwords. LoginAsync
 * works through fixed steps on one connection. It looks up the user, refuses an account whose
 * lockout ends in the future, verifies the password and counts failures, and checks that the
 * account is active. It then checks branch access and resets the counters, and finally picks the
 * financial year and loads permissions. Login attempts go to the activity log, and a password
 * change is audited in its own transaction.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Security;

namespace WeldaNor.Services.Core;

/// <summary>
/// Only Success carries a Session. Locked carries the lockout end, and MustChangePassword carries
/// the UserId.
/// </summary>
public sealed record LoginResult(LoginOutcome Outcome, SessionInfo? Session = null,
    DateTime? LockedUntilUtc = null, long? UserId = null);

public sealed record BranchOption(long BranchId, string Code, string Name, long CompanyId, string CompanyName);

/// <summary>
/// Login and password management. After a successful login the session carries
/// the branch's company and the financial year valid today (falling back to the
/// company's latest one).
/// </summary>
public class AuthService
{
    /// <summary>
    /// With 5, the fifth consecutive wrong password locks the account for LockDuration.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly ActivityLogService _activity;
    private readonly IClock _clock;

    public AuthService(SqliteConnectionFactory db, AuditService audit,
        ActivityLogService activity, IClock clock)
    {
        _db = db;
        _audit = audit;
        _activity = activity;
        _clock = clock;
    }

    /// <summary>Active branches of active companies.</summary>
    public virtual async Task<IReadOnlyList<BranchOption>> GetActiveBranchesAsync()
    {
        await using var conn = await _db.OpenAsync();
        return (await conn.QueryAsync<BranchOption>(
            """
            SELECT b.id AS BranchId, b.code AS Code, b.name AS Name, c.id AS CompanyId, c.name AS CompanyName
            FROM branches b JOIN companies c ON c.id = b.company_id
            WHERE b.is_active = 1 AND c.is_active = 1 ORDER BY c.name, b.name
            """)).ToList();
    }

    public virtual async Task<LoginResult> LoginAsync(string username, string password, long branchId)
    {
        await using var conn = await _db.OpenAsync();
        // The username is trimmed before lookup. A missing row yields InvalidCredentials, the same
        // outcome as a wrong password.
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(
            """
            SELECT id, username, password_hash, full_name, is_active, must_change_password,
                   failed_attempts, locked_until_utc, is_service
            FROM users WHERE username = @u
            """, new { u = username.Trim() });

        if (user == null)
        {
            await _activity.WriteAsync(null, "LOGIN_FAILED", $"Unknown user '{username.Trim()}'");
            return new LoginResult(LoginOutcome.InvalidCredentials, null, null, null);
        }

        var now = _clock.UtcNow;
        // The stored lockout is parsed round-trip, and an expired lock is ignored. While the lock
        // holds, the account is refused before its password is checked, so attempts during the
        // lock are not counted.
        if (user.Locked_Until_Utc != null &&
            DateTime.Parse(user.Locked_Until_Utc, null, System.Globalization.DateTimeStyles.RoundtripKind) is var lockedUntil
            && lockedUntil > now)
        {
            return new LoginResult(LoginOutcome.Locked, null, lockedUntil, null);
        }

        if (!PasswordHasher.Verify(password, user.Password_Hash))
        {
            // Example: with 4 prior failures, attempts becomes 5 and reaches MaxFailedAttempts.
            // locked_until_utc is then set to now plus 15 minutes and the counter is reset to 0.
            // With 2 prior failures, the counter just becomes 3.
            var attempts = user.Failed_Attempts + 1;
            var lockout = attempts >= MaxFailedAttempts ? DbFormat.Utc(now + LockDuration) : null;
            await conn.ExecuteAsync(
                "UPDATE users SET failed_attempts = @a, locked_until_utc = @l WHERE id = @id",
                new { a = lockout == null ? attempts : 0, l = lockout, id = user.Id });
            await _activity.WriteAsync(user.Id, "LOGIN_FAILED",
                lockout == null ? "Wrong password" : "Wrong password — account locked");
            return lockout != null
                ? new LoginResult(LoginOutcome.Locked, null, now + LockDuration, null)
                : new LoginResult(LoginOutcome.InvalidCredentials, null, null, null);
        }

        // Disabled is reported only after the password has been verified. A wrong password on a
        // disabled account still counts as a failure above.
        if (user.Is_Active == 0)
            return new LoginResult(LoginOutcome.Disabled, null, null, null);

        // Branch access: mapped explicitly, or every active branch for service users.
        var branch = await conn.QuerySingleOrDefaultAsync<(long Id, string Name, long CompanyId, string CompanyName)>(
            """
            SELECT b.id, b.name, c.id, c.name FROM branches b JOIN companies c ON c.id = b.company_id
            WHERE b.id = @bid AND b.is_active = 1
              AND (@svc = 1 OR EXISTS (SELECT 1 FROM user_branches ub WHERE ub.user_id = @uid AND ub.branch_id = b.id))
            """, new { bid = branchId, uid = user.Id, svc = user.Is_Service });
        // A missing row comes back as the default tuple. Matching it means the branch is absent or
        // inactive, or is not mapped to this non-service user.
        if (branch == default((long, string, long, string)))
            return new LoginResult(LoginOutcome.NoBranchAccess, null, null, null);

        // The counters are cleared and the last login is stamped even when a password change is
        // still required, because the credentials were correct.
        await conn.ExecuteAsync(
            "UPDATE users SET failed_attempts = 0, locked_until_utc = NULL, last_login_utc = @t WHERE id = @id",
            new { t = DbFormat.Utc(now), id = user.Id });

        if (user.Must_Change_Password == 1)
            return new LoginResult(LoginOutcome.MustChangePassword, null, null, user.Id);

        var today = DbFormat.Date(_clock.Today);
        var fy = await conn.QuerySingleOrDefaultAsync<(long Id, string Code)>(
            """
            SELECT id, code FROM financial_years WHERE company_id = @cid AND start_date <= @d AND end_date >= @d
            """, new { cid = branch.CompanyId, d = today });
        // When no year covers today, the company's latest year by start date is used.
        // QuerySingleAsync throws if the company has no financial years at all.
        if (fy == default((long, string)))
        {
            fy = await conn.QuerySingleAsync<(long Id, string Code)>(
                "SELECT id, code FROM financial_years WHERE company_id = @cid ORDER BY start_date DESC LIMIT 1",
                new { cid = branch.CompanyId });
        }

        // Permissions are merged across all of the user's roles, deduplicated, and compared
        // case-insensitively.
        var permissions = (await conn.QueryAsync<string>(
            """
            SELECT DISTINCT rp.permission_code FROM user_roles ur JOIN role_permissions rp ON rp.role_id = ur.role_id
            WHERE ur.user_id = @uid
            """, new { uid = user.Id })).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var session = new SessionInfo(user.Id, user.Username, user.Full_Name, branch.CompanyId, branch.CompanyName,
            branch.Id, branch.Name, fy.Id, fy.Code, permissions, user.Is_Service == 1);
        await _activity.WriteAsync(user.Id, "LOGIN", $"Branch {branch.Name}, FY {fy.Code}");
        return new LoginResult(LoginOutcome.Success, session, null, null);
    }

    /// <summary>Change password after verifying the current one.</summary>
    public virtual async Task ChangePasswordAsync(long userId, string currentPassword, string newPassword)
    {
        // Strength and sameness are checked before any database work. ValidateStrength returns a
        // message when the password is rejected, or null when it is acceptable.
        var strength = PasswordHasher.ValidateStrength(newPassword);
        if (strength != null)
            throw new BusinessRuleException(strength);
        if (currentPassword == newPassword)
            throw new BusinessRuleException("New password must be different from the current password.");

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var hash = await uow.Connection.ExecuteScalarAsync<string?>(
            "SELECT password_hash FROM users WHERE id = @userId", new { userId }, uow.Transaction);
        // A missing user and a wrong current password produce the same message.
        if (hash == null || !PasswordHasher.Verify(currentPassword, hash))
            throw new BusinessRuleException("Current password is incorrect.");

        // This clears must_change_password and increments row_version. The audit row shares the
        // transaction, so neither persists unless CommitAsync runs.
        await uow.Connection.ExecuteAsync(
            "UPDATE users SET password_hash = @h, must_change_password = 0, modified_by = @userId, modified_at_utc = @t, row_version = row_version + 1 WHERE id = @userId",
            new { h = PasswordHasher.Hash(newPassword), userId, t = DbFormat.Utc(_clock.UtcNow) }, uow.Transaction);
        await _audit.WriteAsync(uow, userId, "users", userId, "PASSWORD_CHANGE");
        await uow.CommitAsync();
    }

    /// <summary>
    /// The property names mirror the selected snake_case columns so Dapper can map each row by
    /// name. The flags are long because SQLite returns integers as 64-bit values.
    /// </summary>
    private sealed record UserRow(
        long Id,
        string Username,
        string Password_Hash,
        string Full_Name,
        long Is_Active,
        long Must_Change_Password,
        long Failed_Attempts,
        string? Locked_Until_Utc,
        long Is_Service);
}
