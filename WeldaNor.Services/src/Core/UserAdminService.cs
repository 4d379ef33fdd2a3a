/*
 * Manages user accounts, roles and role permissions in a SQLite store through Dapper, and creates
 * or resets a single reserved service-engineer login. Each write method first checks the caller's
 * permission and its inputs, then opens a UnitOfWork and does all reads and writes on its
 * connection and transaction. The audit entry is written on that same unit before CommitAsync, so
 * it is part of the same transaction as the change. Role and branch links, and role permissions,
 * are replaced wholesale on each save rather than merged. The two role-id constants mark roles
 * that the normal edit paths refuse to change or hand out.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Security;

namespace WeldaNor.Services.Core;

/// <summary>User, role and permission administration.</summary>
public class UserAdminService
{
    /// <summary>
    /// Id of the role that SaveUserAsync requires at least one active user to hold, and that
    /// SaveRoleAsync refuses to edit.
    /// </summary>
    public const long AdministratorRoleId = 1L;
    /// <summary>
    /// Id of the service-engineer role: only CreateOrResetServiceUserAsync assigns it,
    /// SaveUserAsync and SaveRoleAsync reject it, and ListRolesAsync hides it by default.
    /// </summary>
    public const long ServiceRoleId = 3L;

    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public UserAdminService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    { _db = db; _audit = audit; _clock = clock; }

    public virtual async Task<IReadOnlyList<UserSummary>> ListUsersAsync(SessionInfo s)
    {
        Require(s, "USERS.MANAGE");
        await using var conn = await _db.OpenAsync();
        // A session that is not the service user never sees rows flagged is_service, so the
        // service login stays hidden from ordinary administrators.
        string serviceFilter = s.IsServiceUser ? "" : " WHERE is_service = 0";
        var users = await conn.QueryAsync<(long Id, string Username, string Name, string? Phone, long Active, long Must, string? LastLogin, long Row)>(
            "SELECT id, username, full_name, phone, is_active, must_change_password, last_login_utc, row_version FROM users"
            + serviceFilter + " ORDER BY username COLLATE NOCASE");
        // Roles and branches are loaded in one query each and grouped by user id; a user with no
        // rows gets an empty list, because a lookup returns an empty sequence for a missing key.
        var roles = (await conn.QueryAsync<(long UserId, long RoleId)>("SELECT user_id, role_id FROM user_roles")).ToLookup(x => x.UserId, x => x.RoleId);
        var branches = (await conn.QueryAsync<(long UserId, long BranchId)>("SELECT user_id, branch_id FROM user_branches")).ToLookup(x => x.UserId, x => x.BranchId);
        return users.Select(u => new UserSummary(u.Id, u.Username, u.Name, u.Phone, u.Active == 1, u.Must == 1, u.LastLogin,
            roles[u.Id].ToList(), branches[u.Id].ToList(), u.Row)).ToList();
    }

    /// <summary>Creates the service-engineer login, or resets it when it already exists. The grant's
    /// nonce is recorded in the audit trail.</summary>
    public virtual async Task CreateOrResetServiceUserAsync(
        ServiceAccessGrant grant, string username, string fullName, string password)
    {
        ArgumentNullException.ThrowIfNull(grant);
        username = username.Trim();
        // Same username rule as SaveUserAsync: after trimming, "ab" fails on length and "a-b.c"
        // fails on the hyphen.
        if (username.Length < 3 || username.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_')))
            throw new BusinessRuleException("Username must be at least 3 characters: letters, digits, '.' or '_'.");
        if (string.IsNullOrWhiteSpace(fullName)) throw new BusinessRuleException("Full name is required.");
        var weak = PasswordHasher.ValidateStrength(password);
        if (weak is not null) throw new BusinessRuleException(weak);

        string now = DbFormat.Utc(_clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var (conn, tx) = (uow.Connection, uow.Transaction);

        // Re-issuing resets the existing service login. A username already held by a
        // customer login cannot be taken over.
        var existing = await conn.QuerySingleOrDefaultAsync<(long Id, long IsService)>(
            "SELECT id, is_service FROM users WHERE username = @username", new { username }, tx);
        // The tuple's default is (0, 0), so a found row that is not a service login stops here,
        // while a missing row falls through to the insert.
        if (existing != default && existing.IsService == 0)
            throw new BusinessRuleException("'" + username + "' is a customer login. Choose another username for the service login.");

        long id;
        if (existing == default)
        {
            // A new service login is active straight away, and it is not flagged to change its
            // password, unlike the temporary passwords SaveUserAsync sets.
            id = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO users (username, password_hash, full_name, is_active, must_change_password, is_service, created_at_utc)
VALUES (@username, @hash, @name, 1, 0, 1, @now) RETURNING id",
                new { username, hash = PasswordHasher.Hash(password), name = fullName.Trim(), now }, tx);
            await conn.ExecuteAsync("INSERT INTO user_roles (user_id, role_id) VALUES (@id, @r)", new { id, r = ServiceRoleId }, tx);
        }
        else
        {
            id = existing.Id;
            // The reset also clears failed attempts and any lockout, and bumps row_version so that
            // stale edits elsewhere fail their version check.
            await conn.ExecuteAsync(
                @"UPDATE users SET password_hash = @hash, full_name = @name, is_active = 1, failed_attempts = 0, locked_until_utc = NULL,
    modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                new { hash = PasswordHasher.Hash(password), name = fullName.Trim(), now, id }, tx);
        }

        // No acting user id is passed because this path has no session; the grant's nonce goes
        // into the new-values record.
        await _audit.WriteAsync(uow, null, "users", id,
            existing == default ? "SERVICE_LOGIN_CREATED" : "SERVICE_LOGIN_RESET", null,
            new { username, grant.Nonce });
        await uow.CommitAsync();
    }

    /// <remarks>Creating an account always sets a temporary password (must-change-password is forced
    /// on); resetting a password re-issues one and also unlocks a locked account.</remarks>
    public virtual async Task<long> SaveUserAsync(SessionInfo s, UserEdit u)
    {
        Require(s, "USERS.MANAGE");
        string username = u.Username.Trim();
        // Username format is checked only for new users; the update branch never writes username,
        // so an existing name is kept as stored.
        if (u.Id == 0 && (username.Length < 3 || username.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_'))))
            throw new BusinessRuleException("Username must be at least 3 characters: letters, digits, '.' or '_'.");
        if (string.IsNullOrWhiteSpace(u.FullName)) throw new BusinessRuleException("Full name is required.");
        if (u.RoleIds.Count == 0) throw new BusinessRuleException("Select at least one role.");
        if (u.BranchIds.Count == 0) throw new BusinessRuleException("Select at least one unit the user can work in.");
        if (u.Id == 0 && string.IsNullOrEmpty(u.NewPassword)) throw new BusinessRuleException("A temporary password is required for a new user.");
        // Strength is checked only when a password is supplied, so an edit with a blank
        // NewPassword keeps the current hash.
        if (!string.IsNullOrEmpty(u.NewPassword)) { var weak = PasswordHasher.ValidateStrength(u.NewPassword); if (weak is not null) throw new BusinessRuleException(weak); }
        // Comparing against the session's own id stops an administrator from locking themselves
        // out.
        if (u.Id == s.UserId && !u.IsActive) throw new BusinessRuleException("You cannot disable your own account.");
        if (u.RoleIds.Contains(ServiceRoleId)) throw new BusinessRuleException("The service engineer role is reserved for Northgate Support.");
        string now = DbFormat.Utc(_clock.UtcNow);

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var (conn, tx) = (uow.Connection, uow.Transaction);

        // Short-circuit: a new user (Id 0) skips the lookup. Existing service logins are turned
        // away before any write, so they can only change through CreateOrResetServiceUserAsync.
        bool reserved = u.Id != 0 && await conn.ExecuteScalarAsync<long>(
            "SELECT is_service FROM users WHERE id = @Id", new { u.Id }, tx) == 1;
        if (reserved) throw new BusinessRuleException("The service login is managed by Northgate Support and cannot be edited here.");

        long id = u.Id;
        object? before = null;
        if (u.Id == 0)
        {
            // Uniqueness is checked only on insert, because updates cannot change the username.
            long taken = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM users WHERE username = @username", new { username }, tx);
            if (taken > 0) throw new BusinessRuleException($"Username '{username}' already exists.");
            id = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO users (username, password_hash, full_name, phone, is_active, must_change_password, created_by, created_at_utc)
VALUES (@username, @hash, @name, @phone, @active, 1, @by, @now) RETURNING id",
                new { username, hash = PasswordHasher.Hash(u.NewPassword!), name = u.FullName.Trim(),
                    phone = Blank(u.Phone), active = u.IsActive ? 1 : 0, by = s.UserId, now }, tx);
        }
        else
        {
            // The earlier row is read before the update so the audit entry can record old and new
            // values side by side.
            before = await conn.QuerySingleOrDefaultAsync(
                "SELECT username, full_name, phone, is_active FROM users WHERE id = @id", new { id }, tx);
            // Optimistic concurrency: the update matches only if the caller's RowVersion is still
            // current. An id with no row also affects 0 rows and gets the same message.
            int affected = await conn.ExecuteAsync(
                @"UPDATE users SET full_name = @name, phone = @phone, is_active = @active, modified_by = @by, modified_at_utc = @now, row_version = row_version + 1
WHERE id = @id AND row_version = @rv",
                new { name = u.FullName.Trim(), phone = Blank(u.Phone), active = u.IsActive ? 1 : 0, by = s.UserId, now, id, rv = u.RowVersion }, tx);
            if (affected == 0) throw new BusinessRuleException("This user was changed by someone else. Please reload and try again.");
            // A reset password is temporary: the user must change it at the next login.
            if (!string.IsNullOrEmpty(u.NewPassword))
                await conn.ExecuteAsync("UPDATE users SET password_hash = @h, must_change_password = 1, failed_attempts = 0, locked_until_utc = NULL WHERE id = @id",
                    new { h = PasswordHasher.Hash(u.NewPassword!), id }, tx);
        }

        // Roles and branches are deleted and re-inserted from the request. Distinct stops a
        // repeated id in the request from inserting the same link twice.
        await conn.ExecuteAsync("DELETE FROM user_roles WHERE user_id = @id", new { id }, tx);
        foreach (long role in u.RoleIds.Distinct())
            await conn.ExecuteAsync("INSERT INTO user_roles (user_id, role_id) VALUES (@id, @r)", new { id, r = role }, tx);
        await conn.ExecuteAsync("DELETE FROM user_branches WHERE user_id = @id", new { id }, tx);
        foreach (long branch in u.BranchIds.Distinct())
            await conn.ExecuteAsync("INSERT INTO user_branches (user_id, branch_id) VALUES (@id, @b)", new { id, b = branch }, tx);
        // This runs after the new roles are written, so demoting or disabling the last active
        // administrator is caught. The join counts one row per admin link and is only compared
        // with zero; throwing here skips CommitAsync.
        if (await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM users x JOIN user_roles ur ON ur.user_id = x.id WHERE ur.role_id = @admin AND x.is_active = 1",
            new { admin = AdministratorRoleId }, tx) == 0)
            throw new BusinessRuleException("At least one active user must keep the Administrator role.");

        // For an insert "before" stays null. Only a passwordReset flag is logged, never the
        // password itself.
        await _audit.WriteAsync(uow, s.UserId, "users", id, u.Id == 0 ? "INSERT" : "UPDATE", before,
            new { username, u.FullName, u.Phone, isActive = u.IsActive, u.RoleIds, u.BranchIds, passwordReset = !string.IsNullOrEmpty(u.NewPassword) });
        await uow.CommitAsync();
        return id;
    }

    public virtual async Task<long> SaveRoleAsync(
        SessionInfo s, long roleId, string name, string? description, IReadOnlyCollection<string> permissions)
    {
        Require(s, "ROLES.MANAGE");
        name = name.Trim();
        // The name is checked after trimming, so "  A " (length 1) is rejected.
        if (name.Length < 2) throw new BusinessRuleException("Role name is required.");
        // The reserved ids are rejected before the transaction opens, so neither role's name,
        // description or permissions can change here.
        if (roleId == AdministratorRoleId) throw new BusinessRuleException("The Administrator role always has every permission and cannot be changed.");
        if (roleId == ServiceRoleId) throw new BusinessRuleException("The service engineer role is reserved for Northgate Support.");

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var (conn, tx) = (uow.Connection, uow.Transaction);

        // Only permissions with service_only = 0 count as known, so a service-only code is
        // rejected as unknown. Matching ignores case, and an empty set passes and clears every
        // permission.
        var known = (await conn.QueryAsync<string>("SELECT code FROM permissions WHERE service_only = 0", transaction: tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (permissions.Any(p => !known.Contains(p))) throw new BusinessRuleException("Unknown permission.");

        // The "id <> @roleId" test lets a role keep its own name; for a new role (roleId 0) it
        // checks the name against every row.
        long takenByOther = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM roles WHERE name = @name AND id <> @roleId", new { name, roleId }, tx);
        if (takenByOther > 0) throw new BusinessRuleException($"Role '{name}' already exists.");

        string action = roleId == 0 ? "INSERT" : "UPDATE";
        if (roleId == 0)
        {
            roleId = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO roles (name, description) VALUES (@name, @d) RETURNING id", new { name, d = Blank(description) }, tx);
        }
        else
        {
            // A nullable scalar is used so that a missing role (null) can be told apart from
            // is_system = 0.
            long? isSystem = await conn.ExecuteScalarAsync<long?>("SELECT is_system FROM roles WHERE id = @roleId", new { roleId }, tx);
            if (isSystem is null) throw new BusinessRuleException("Role not found.");
            if (isSystem == 1) // built-in roles: only the description is mutable
                await conn.ExecuteAsync("UPDATE roles SET description = @d WHERE id = @roleId", new { d = Blank(description), roleId }, tx);
            else
                await conn.ExecuteAsync("UPDATE roles SET name = @name, description = @d WHERE id = @roleId", new { name, d = Blank(description), roleId }, tx);
        }

        // Permissions are replaced for every editable role, built-in ones included, even though
        // their names are locked.
        await conn.ExecuteAsync("DELETE FROM role_permissions WHERE role_id = @roleId", new { roleId }, tx);
        // Duplicates that differ only by case, such as "users.manage" and "USERS.MANAGE", are
        // inserted once, keeping the first spelling.
        foreach (string p in permissions.Distinct(StringComparer.OrdinalIgnoreCase))
            await conn.ExecuteAsync("INSERT INTO role_permissions (role_id, permission_code) VALUES (@roleId, @p)", new { roleId, p }, tx);

        await _audit.WriteAsync(uow, s.UserId, "roles", roleId, action, null, new { name, description, permissions });
        await uow.CommitAsync();
        return roleId;
    }

    /// <summary>
    /// Returns the same non-service-only set that SaveRoleAsync accepts, ordered by module and then
    /// code.
    /// </summary>
    public virtual async Task<IReadOnlyList<PermissionInfo>> ListPermissionsAsync()
    {
        await using var conn = await _db.OpenAsync();
        var rows = await conn.QueryAsync<PermissionInfo>(
            "SELECT code AS Code, module AS Module, description AS Description FROM permissions WHERE service_only = 0 ORDER BY module, code");
        return rows.ToList();
    }

    public virtual async Task<IReadOnlyList<RoleSummary>> ListRolesAsync(bool includeServiceRole = false)
    {
        await using var conn = await _db.OpenAsync();
        var roles = await conn.QueryAsync<(long Id, string Name, string? Description, long IsSystem)>(
            "SELECT id, name, description, is_system FROM roles" + (includeServiceRole ? "" : $" WHERE id <> {ServiceRoleId}") + " ORDER BY id");
        var perms = (await conn.QueryAsync<(long RoleId, string Code)>("SELECT role_id, permission_code FROM role_permissions")).ToLookup(x => x.RoleId, x => x.Code);
        // Each role's permission set ignores case, so membership checks match whatever casing
        // role_permissions stored.
        return roles.Select(r => new RoleSummary(r.Id, r.Name, r.Description, r.IsSystem == 1,
            perms[r.Id].ToHashSet(StringComparer.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Shared gate for the session-based methods; the message does not say which permission was
    /// missing.
    /// </summary>
    private static void Require(SessionInfo s, string permission)
    { if (!s.Has(permission)) throw new BusinessRuleException("You do not have permission for this action."); }

    /// <summary>
    /// Turns blank optional text into SQL NULL and trims the rest: "  " becomes null, and " 555 "
    /// becomes "555".
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
