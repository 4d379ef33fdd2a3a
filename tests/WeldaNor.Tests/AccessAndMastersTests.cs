/*
 * These tests drive sign-in, password, user and role services against a real SQLite database, then
 * read the tables directly with Dapper to confirm what the services wrote. Most tests build their
 * own TestHost. The first-setup test instead builds a service provider by hand, because it needs a
 * migrated database with no company yet. CreateUserAsync and NewUserSessionAsync give a new user a
 * temporary password and take it through the forced change, since that user cannot get a session
 * before it. Within a test, order matters: failed-attempt counters, row versions and audit rows
 * build up from one call to the next.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Security;

namespace WeldaNor.Tests;

/// <summary>
/// First setup, sign-in, passwords, users and roles (jobs A2, B1–B5). Company, units, financial
/// years, masters and purchase defaults (C1–C5) are in AccessAndMastersTests.Masters.cs.
/// </summary>
public partial class AccessAndMastersTests
{
    /// <summary>
    /// TempPassword meets the strength rule, so CreateUserAsync is not refused. UserPassword
    /// differs from it, so the forced change is not refused as a repeat of the current password.
    /// </summary>
    private const string TempPassword = "Temp1234", UserPassword = "Secret123";
    /// <summary>
    /// Refusals are compared with this text verbatim, so any change to the service wording fails
    /// every permission check below.
    /// </summary>
    private const string NoPermission = "You do not have permission for this action.";

    /// <summary>
    /// Opens its own connection for each query and disposes it afterwards, returning the first
    /// column of the first row converted to T.
    /// </summary>
    private static async Task<T> ScalarAsync<T>(TestHost h, string sql, object? args = null)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.ExecuteScalarAsync<T>(sql, args);
    }

    /// <summary>
    /// QuerySingleAsync throws on zero or several rows, so a caller also asserts that exactly one
    /// row matches.
    /// </summary>
    private static async Task<T> RowAsync<T>(TestHost h, string sql, object? args = null)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.QuerySingleAsync<T>(sql, args);
    }

    /// <summary>A new user made by the administrator with a temporary password, as UsersPage does.</summary>
    private static Task<long> CreateUserAsync(TestHost h, string username, long[] roleIds, long[]? branchIds = null)
        => h.Get<UserAdminService>().SaveUserAsync(h.Session,
            new UserEdit(0, 0, username, "User " + username, "98765 43210", true, roleIds, branchIds ?? [h.BranchId], TempPassword));

    /// <summary>Creates the user, goes through the forced change at first sign-in and signs in.</summary>
    private static async Task<SessionInfo> NewUserSessionAsync(TestHost h, string username, params long[] roleIds)
    {
        await CreateUserAsync(h, username, roleIds);
        // A user holding a temporary password cannot sign in directly. The first login must report
        // MustChangePassword and carry only the user id.
        LoginResult first = await h.Get<AuthService>().LoginAsync(username, TempPassword, h.BranchId);
        Assert.Equal(LoginOutcome.MustChangePassword, first.Outcome);
        // The id is non-null because the MustChangePassword outcome was just asserted; the change
        // is keyed by user id, not by session.
        await h.Get<AuthService>().ChangePasswordAsync(first.UserId!.Value, TempPassword, UserPassword);
        return await h.LoginAsync(username, UserPassword);
    }

    // ---- A2 first setup --------------------------------------------------------------------

    [Fact]
    public async Task FirstSetupCreatesCompanyUnitYearAndAdministratorOnce()
    {
        // An empty, migrated database joined as the program does, before SetupWindow runs.
        string root = Path.Combine(Path.GetTempPath(), "weldanor-test-" + Guid.NewGuid().ToString("N"));
        // A unique temporary root keeps this database apart from any other run. Standalone mode is
        // used so the data lives under DataRoot.
        var config = new AppConfig { DeploymentMode = DeploymentMode.Standalone, DataRoot = Path.Combine(root, "data"), ClientId = "test-pc" };
        AppPaths.EnsureDataFolders(config.DataRoot);
        // A fixed clock decides which financial year counts as current when the administrator
        // signs in later.
        var clock = new TestClock(new DateTime(2026, 12, 10, 6, 30, 0, DateTimeKind.Utc));
        // The IClock added after AddWeldaNorLocal is the last registration, so GetRequiredService
        // resolves the test clock.
        var sp = new ServiceCollection()
            .AddWeldaNorLocal(new AppPaths(Path.Combine(root, "programdata")), config, new FixedFingerprints(new MachineFingerprint("B", "C", "D", "R")))
            .AddSingleton<IClock>(clock).BuildServiceProvider();
        // The finally block runs even when an assertion fails, so the provider, pooled connections
        // and temp folder are always released.
        try
        {
            var db = sp.GetRequiredService<SqliteConnectionFactory>();
            // Migrations build the schema but add no company, so setup must still report itself
            // incomplete.
            await new MigrationRunner(db).MigrateAsync();
            var setup = sp.GetRequiredService<SetupService>();
            Assert.False(await setup.IsSetupCompleteAsync());

            // The request differs only in its password. The tax number and unit code carry spaces
            // and lower case so the stored values show trimming and upper-casing.
            InitialSetupRequest Request(string password) => new("Sri Lakshmi Rice Mill", " 33abcde1234f1z5 ", "Main Road", "9876543210",
                " u1 ", "Unit One", new DateOnly(2026, 4, 1), "owner", "Mill Owner", password);
            // A password of letters only is refused, and setup stays incomplete, so a failed run
            // leaves nothing behind that counts as setup.
            var weak = await Assert.ThrowsAsync<BusinessRuleException>(() => setup.RunAsync(Request("password")));
            Assert.Equal("The password must be at least 8 characters long and contain both letters and digits.", weak.Message);
            Assert.False(await setup.IsSetupCompleteAsync());

            await setup.RunAsync(Request("Owner2026"));
            Assert.True(await setup.IsSetupCompleteAsync());
            await using (var c = await db.OpenAsync())
            {
                // Dapper fills the tuple by column order, so the SELECT list must match the
                // tuple's element order.
                var company = await c.QuerySingleAsync<(long Id, string Name, string Gstin, long CreatedBy)>("SELECT id, name, gstin, created_by FROM companies");
                Assert.Equal("33ABCDE1234F1Z5", company.Gstin);
                Assert.Equal("U1", await c.ExecuteScalarAsync<string>("SELECT code FROM branches WHERE company_id = @Id", new { company.Id }));
                var fy = await c.QuerySingleAsync<(string Code, string Start, string End)>("SELECT code, start_date, end_date FROM financial_years");
                // The year runs from the requested start date to one day short of a year later,
                // and its code names both calendar years.
                Assert.Equal(("2026-27", "2026-04-01", "2027-03-31"), fy);
                // Role 1 is the Administrator role, and the user recorded as the company's creator
                // must hold it.
                Assert.Equal(company.CreatedBy, await c.ExecuteScalarAsync<long>("SELECT user_id FROM user_roles WHERE role_id = 1"));
                Assert.Equal(1, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM user_branches WHERE user_id = @CreatedBy", new { company.CreatedBy }));
                // Exactly one SETUP audit row shows that the whole setup was recorded once.
                Assert.Equal(1, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM audit_log WHERE table_name = 'companies' AND action = 'SETUP'"));
            }

            // The program's start then gives the company its default masters (twice changes nothing).
            await sp.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();
            // The second call shows the defaults are ensured rather than added: the counts below
            // would double otherwise.
            await sp.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();
            await using (var c = await db.OpenAsync())
            {
                Assert.Equal("BAG,KG,MT,NOS,QTL", string.Join(",", await c.QueryAsync<string>("SELECT code FROM uoms ORDER BY code")));
                Assert.Equal(4, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM taxes"));
                Assert.Equal(9, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM items"));
                Assert.Equal("QTL", await c.ExecuteScalarAsync<string>("SELECT u.code FROM items i JOIN uoms u ON u.id = i.base_uom_id WHERE i.name = 'Paddy'"));
            }

            // The administrator signs in with every permission in the current year.
            var auth = sp.GetRequiredService<AuthService>();
            // Single() also asserts that setup created exactly one active unit.
            BranchOption unit = (await auth.GetActiveBranchesAsync()).Single();
            LoginResult login = await auth.LoginAsync("owner", "Owner2026", unit.BranchId);
            Assert.Equal(LoginOutcome.Success, login.Outcome);
            Assert.Equal("2026-27", login.Session!.FinancialYearCode);
            // The administrator holds permissions such as CAMERA.SETUP, which the role catalogue
            // hides from other roles.
            Assert.True(login.Session.Has("USERS.MANAGE") && login.Session.Has("CAMERA.SETUP"));

            // A second run is refused even with a different password, and the company count stays
            // at one.
            var again = await Assert.ThrowsAsync<BusinessRuleException>(() => setup.RunAsync(Request("Other2026")));
            Assert.Equal("Initial setup has already been completed.", again.Message);
            await using (var c = await db.OpenAsync())
                Assert.Equal(1, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM companies"));
        }
        finally
        {
            await sp.DisposeAsync();
            // Pooled SQLite connections can keep the database file open. Clearing the pools lets
            // the folder be deleted, and an IOException there is swallowed so cleanup cannot fail
            // the test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public void PasswordHashesVerifyOnlyTheirOwnPasswordAndTheStrengthRuleHolds()
    {
        string hash = PasswordHasher.Hash("Mill2026x");
        // The hash begins with the scheme name and the iteration count, separated by '$'.
        Assert.StartsWith("PBKDF2$100000$", hash);
        // Two hashes of the same password differ, which is what lets the test call them salted.
        Assert.NotEqual(hash, PasswordHasher.Hash("Mill2026x")); // salted
        Assert.True(PasswordHasher.Verify("Mill2026x", hash));
        // Verification is case-sensitive: changing one letter's case fails.
        Assert.False(PasswordHasher.Verify("mill2026x", hash));

        string[] parts = hash.Split('$');
        // Empty text, a bare password, another scheme, a zero or non-numeric iteration count, a
        // part that is not base64 and a missing last part must all give false, not an exception.
        foreach (string bad in new[] { "", "Mill2026x", "SHA1$1$a$b", $"PBKDF2$0${parts[2]}${parts[3]}", $"PBKDF2$x${parts[2]}${parts[3]}",
                     $"PBKDF2$100000$not*base64${parts[3]}", $"PBKDF2$100000${parts[2]}" })
            Assert.False(PasswordHasher.Verify("Mill2026x", bad));

        // Null means accepted: exactly 8 characters with both letters and digits.
        Assert.Null(PasswordHasher.ValidateStrength("abcd1234"));
        // Seven characters, letters only and digits only each fail on one part of the rule.
        foreach (string weak in new[] { "abc1234", "abcdefgh", "12345678" })
            Assert.Equal("The password must be at least 8 characters long and contain both letters and digits.", PasswordHasher.ValidateStrength(weak));
    }

    // ---- B1 sign in ------------------------------------------------------------------------

    [Fact]
    public async Task SignInGivesTheUnitTheCurrentYearAndTheMergedRolePermissions()
    {
        await using var h = await TestHost.StartAsync();
        // Codes are given in mixed case; the session below compares them without regard to case.
        long clerk = await h.Get<UserAdminService>().SaveRoleAsync(h.Session, 0, "Purchase clerk", null, ["purchase.create", "PURCHASE.VIEW", "MASTERS.VIEW"]);

        // The user holds the built-in Operator role (id 2) and the new role, so the session
        // permissions are the union of both.
        SessionInfo s = await NewUserSessionAsync(h, "ravi", 2, clerk);

        BranchOption unit = Assert.Single(await h.Get<AuthService>().GetActiveBranchesAsync());
        Assert.Equal(("U1", "Unit One", "Sri Lakshmi Rice Mill"), (unit.Code, unit.Name, unit.CompanyName));
        Assert.Equal((unit.BranchId, "Unit One", unit.CompanyId, "Sri Lakshmi Rice Mill", "2026-27"),
            (s.BranchId, s.BranchName, s.CompanyId, s.CompanyName, s.FinancialYearCode));
        Assert.Equal(await ScalarAsync<long>(h, "SELECT id FROM financial_years WHERE code = '2026-27'"), s.FinancialYearId);
        string[] expected = ["CMR.VIEW", "GATE.ENTRY", "MASTERS.VIEW", "MILLING.VIEW", "PURCHASE.CREATE", "PURCHASE.VIEW", "SALES.VIEW", "STOCK.VIEW", "WEIGHMENT.CAPTURE"];
        // Permissions are upper-cased and sorted before comparing, so neither stored case nor
        // order matters.
        Assert.Equal(expected, s.Permissions.Select(p => p.ToUpperInvariant()).Order());
        Assert.True(s.Has("Purchase.Create"));
        Assert.False(s.Has("USERS.MANAGE"));
        // The newest LOGIN row for the user records the chosen unit and the financial-year code.
        Assert.Equal("Branch Unit One, FY 2026-27",
            await ScalarAsync<string>(h, "SELECT details FROM activity_log WHERE user_id = @id AND event = 'LOGIN' ORDER BY id DESC LIMIT 1", new { id = s.UserId }));
    }

    [Fact]
    public async Task SignInRefusesWrongPasswordsLocksAfterFiveUntilTheLockEndsAndRefusesDisabledOrUnmappedUsers()
    {
        await using var h = await TestHost.StartAsync();
        var auth = h.Get<AuthService>();
        SessionInfo ravi = await NewUserSessionAsync(h, "ravi", 2);

        // An unknown user and a username differing only in case both give InvalidCredentials, so
        // usernames match case-sensitively.
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("nobody", UserPassword, h.BranchId)).Outcome);
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("Ravi", UserPassword, h.BranchId)).Outcome);
        // The loop runs MaxFailedAttempts - 1 times. With five allowed attempts, four failures
        // leave the counter at 4 and the user still unlocked.
        for (int i = 1; i < AuthService.MaxFailedAttempts; i++)
            Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("ravi", "wrong123", h.BranchId)).Outcome);
        Assert.Equal(AuthService.MaxFailedAttempts - 1, await ScalarAsync<long>(h, "SELECT failed_attempts FROM users WHERE id = @id", new { id = ravi.UserId }));

        // The next wrong password reaches the limit and locks the user until the clock's now plus
        // LockDuration.
        LoginResult locked = await auth.LoginAsync("ravi", "wrong123", h.BranchId);
        Assert.Equal(LoginOutcome.Locked, locked.Outcome);
        Assert.Equal(h.Clock.UtcNow + AuthService.LockDuration, locked.LockedUntilUtc);
        // During the lock even the right password is refused.
        h.Clock.UtcNow += AuthService.LockDuration - TimeSpan.FromSeconds(1);
        Assert.Equal(LoginOutcome.Locked, (await auth.LoginAsync("ravi", UserPassword, h.BranchId)).Outcome);
        // Two more seconds pass the lock's end. The correct login then clears both the counter and
        // the lock time.
        h.Clock.UtcNow += TimeSpan.FromSeconds(2);
        await h.LoginAsync("ravi", UserPassword);
        Assert.Equal((0L, (string?)null), await RowAsync<(long, string?)>(h, "SELECT failed_attempts, locked_until_utc FROM users WHERE id = @id", new { id = ravi.UserId }));
        // The LOGIN_FAILED count equals MaxFailedAttempts.
        Assert.Equal(AuthService.MaxFailedAttempts, await ScalarAsync<long>(h, "SELECT COUNT(*) FROM activity_log WHERE user_id = @id AND event = 'LOGIN_FAILED'", new { id = ravi.UserId }));

        // A unit the user is not given.
        long u2 = await h.Get<CompanyService>().SaveBranchAsync(h.Session, new BranchInfo(0, "U2", "Unit Two", null, null, true, 0));
        // The new unit is not in the user's branch list, so a correct password still gives
        // NoBranchAccess.
        Assert.Equal(LoginOutcome.NoBranchAccess, (await auth.LoginAsync("ravi", UserPassword, u2)).Outcome);

        // Disabled by the administrator.
        UserSummary row = (await h.Get<UserAdminService>().ListUsersAsync(h.Session)).Single(u => u.Username == "ravi");
        // The row's RowVersion is sent back for the concurrency check. The null password means no
        // reset, and IsActive false disables the user.
        await h.Get<UserAdminService>().SaveUserAsync(h.Session, new UserEdit(row.Id, row.RowVersion, "ravi", row.FullName, row.Phone, false, row.RoleIds, row.BranchIds, null!));
        Assert.Equal(LoginOutcome.Disabled, (await auth.LoginAsync("ravi", UserPassword, h.BranchId)).Outcome);
    }

    // ---- B2 change password ---------------------------------------------------------------

    [Fact]
    public async Task ForcedPasswordChangeAtFirstSignInReplacesTheTemporaryPassword()
    {
        await using var h = await TestHost.StartAsync();
        var auth = h.Get<AuthService>();
        long id = await CreateUserAsync(h, "sita", [2]);

        LoginResult first = await auth.LoginAsync("sita", TempPassword, h.BranchId);
        // A MustChangePassword result carries the user id but no session.
        Assert.Equal((LoginOutcome.MustChangePassword, (SessionInfo?)null, (long?)id), (first.Outcome, first.Session, first.UserId));

        // Returns the refusal text so each rule's message can be compared directly.
        async Task<string> Refused(string current, string next)
            => (await Assert.ThrowsAsync<BusinessRuleException>(() => auth.ChangePasswordAsync(id, current, next))).Message;
        Assert.Equal("The password must be at least 8 characters long and contain both letters and digits.", await Refused(TempPassword, "short1"));
        Assert.Equal("New password must be different from the current password.", await Refused(TempPassword, TempPassword));
        Assert.Equal("Current password is incorrect.", await Refused("Wrong1234", UserPassword));

        await auth.ChangePasswordAsync(id, TempPassword, UserPassword);
        // A successful change clears must_change_password and writes one PASSWORD_CHANGE audit
        // row.
        Assert.Equal(0, await ScalarAsync<long>(h, "SELECT must_change_password FROM users WHERE id = @id", new { id }));
        Assert.Equal(1, await ScalarAsync<long>(h, "SELECT COUNT(*) FROM audit_log WHERE table_name = 'users' AND record_id = @id AND action = 'PASSWORD_CHANGE'", new { id }));
        // The temporary password stops working once it has been replaced.
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("sita", TempPassword, h.BranchId)).Outcome);
        Assert.Equal("sita", (await h.LoginAsync("sita", UserPassword)).Username);
    }

    // ---- B3 log out ------------------------------------------------------------------------

    [Fact]
    public async Task LogoutIsWrittenToTheActivityLog()
    {
        await using var h = await TestHost.StartAsync();
        // Moving the clock two hours ahead shows that the logout time comes from IClock, not from
        // when the host started.
        h.Clock.UtcNow = h.Clock.UtcNow.AddHours(2);
        // MainWindow.Logout_Click
        await h.Get<ActivityLogService>().WriteAsync(h.Session.UserId, "LOGOUT");

        var rows = await ActivityAsync(h);
        // Exactly LOGIN then LOGOUT, so the host's own admin sign-in writes one LOGIN row.
        Assert.Equal(["LOGIN", "LOGOUT"], rows.Select(r => r.Event));
        // at_utc is stored in DbFormat.Utc's text form, and the machine column holds the local
        // machine name.
        Assert.Equal((DbFormat.Utc(h.Clock.UtcNow), Environment.MachineName), (rows[1].At, rows[1].Machine));

        static async Task<List<(string Event, string At, string Machine)>> ActivityAsync(TestHost h)
        {
            await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
            return (await c.QueryAsync<(string, string, string)>("SELECT event, at_utc, machine FROM activity_log WHERE user_id = @id ORDER BY id",
                new { id = h.Session.UserId })).ToList();
        }
    }

    // ---- B4 users -------------------------------------------------------------------------

    [Fact]
    public async Task AdministratorCreatesAUserAndResetsItsPassword()
    {
        await using var h = await TestHost.StartAsync();
        var admin = h.Get<UserAdminService>();
        long u2 = await h.Get<CompanyService>().SaveBranchAsync(h.Session, new BranchInfo(0, "U2", "Unit Two", null, null, true, 0));

        // Padded username and name, a blank phone and a repeated role id check that the save
        // trims, turns blank into null and removes duplicates.
        long id = await admin.SaveUserAsync(h.Session, new UserEdit(0, 0, " sita ", " Sita Devi ", " ", true, [2, 2], [h.BranchId, u2], TempPassword));
        UserSummary row = (await admin.ListUsersAsync(h.Session)).Single(u => u.Id == id);
        Assert.Equal(("sita", "Sita Devi", (string?)null, true, true), (row.Username, row.FullName, row.Phone, row.IsActive, row.MustChangePassword));
        Assert.Equal([2L], row.RoleIds);
        Assert.Equal([h.BranchId, u2], row.BranchIds.Order());
        // The list is ordered by username and holds only the administrator and the new user.
        Assert.Equal(["admin", "sita"], (await admin.ListUsersAsync(h.Session)).Select(u => u.Username));

        // She signs in on unit 2 after the forced change; the administrator later resets the password.
        LoginResult first = await h.Get<AuthService>().LoginAsync("sita", TempPassword, u2);
        await h.Get<AuthService>().ChangePasswordAsync(first.UserId!.Value, TempPassword, UserPassword);
        row = (await admin.ListUsersAsync(h.Session)).Single(u => u.Id == id);
        Assert.False(row.MustChangePassword);
        // Sending a password on an existing user acts as an administrator reset. The RowVersion is
        // read again because the password change above moved it.
        await admin.SaveUserAsync(h.Session, new UserEdit(id, row.RowVersion, "sita", "Sita D", "9876543210", true, [2], [h.BranchId], "Reset2026"));

        row = (await admin.ListUsersAsync(h.Session)).Single(u => u.Id == id);
        Assert.Equal(("Sita D", "9876543210", true), (row.FullName, row.Phone, row.MustChangePassword));
        Assert.Equal([h.BranchId], row.BranchIds);
        Assert.Equal(LoginOutcome.MustChangePassword, (await h.Get<AuthService>().LoginAsync("sita", "Reset2026", h.BranchId)).Outcome);
        // The save replaced the branch list, so unit 2 is now refused.
        Assert.Equal(LoginOutcome.NoBranchAccess, (await h.Get<AuthService>().LoginAsync("sita", "Reset2026", u2)).Outcome);
        // Create gives INSERT, the user's own change gives PASSWORD_CHANGE, and the
        // administrator's reset save is recorded as a single UPDATE.
        Assert.Equal(["INSERT", "PASSWORD_CHANGE", "UPDATE"], await ActionsAsync(h, "users", id));
    }

    /// <summary>
    /// Ordering by id returns the audit actions in the order they were written.
    /// </summary>
    private static async Task<List<string>> ActionsAsync(TestHost h, string table, long id)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return (await c.QueryAsync<string>("SELECT action FROM audit_log WHERE table_name = @table AND record_id = @id ORDER BY id", new { table, id })).ToList();
    }

    [Fact]
    public async Task UserSavesAreRefusedWithTheirMessages()
    {
        await using var h = await TestHost.StartAsync();
        var admin = h.Get<UserAdminService>();
        SessionInfo operatorSession = await NewUserSessionAsync(h, "ravi", 2);
        UserSummary ravi = (await admin.ListUsersAsync(h.Session)).Single(u => u.Username == "ravi");
        UserSummary me = (await admin.ListUsersAsync(h.Session)).Single(u => u.Username == TestHost.AdminUser);

        async Task<string> Refused(UserEdit e, SessionInfo? s = null)
            => (await Assert.ThrowsAsync<BusinessRuleException>(() => admin.SaveUserAsync(s ?? h.Session, e))).Message;
        // Builds a new-user edit with only the name, roles and password varied. The password
        // defaults to TempPassword, and passing null drops it.
        UserEdit New(string name, long[] roles, string? pw = TempPassword) => new(0, 0, name, "Someone", null!, true, roles, [h.BranchId], pw!);

        // An Operator session lacks the user-management permission, so even listing users is
        // refused.
        Assert.Equal(NoPermission, (await Assert.ThrowsAsync<BusinessRuleException>(() => admin.ListUsersAsync(operatorSession))).Message);
        Assert.Equal(NoPermission, await Refused(New("gopal", [2]), operatorSession));
        Assert.Equal("Username 'ravi' already exists.", await Refused(New("ravi", [2])));
        // The embedded space breaks the username rule.
        Assert.Equal("Username must be at least 3 characters: letters, digits, '.' or '_'.", await Refused(New("go pal", [2])));
        Assert.Equal("A temporary password is required for a new user.", await Refused(New("gopal", [2], pw: null)));
        Assert.Equal("The password must be at least 8 characters long and contain both letters and digits.", await Refused(New("gopal", [2], pw: "gopal")));
        Assert.Equal("Select at least one role.", await Refused(New("gopal", [])));
        // The service role can never be given through this save.
        Assert.Equal("The service engineer role is reserved for Northgate Support.", await Refused(New("gopal", [UserAdminService.ServiceRoleId])));
        Assert.Equal("You cannot disable your own account.",
            await Refused(new UserEdit(me.Id, me.RowVersion, me.Username, me.FullName, me.Phone, false, me.RoleIds, me.BranchIds, null!)));
        // Taking the Administrator role from the only administrator is refused, and nothing of that save stays.
        Assert.Equal("At least one active user must keep the Administrator role.",
            await Refused(new UserEdit(me.Id, me.RowVersion, me.Username, "Renamed", me.Phone, true, [2], me.BranchIds, null!)));
        // Reading the row again shows neither the role change nor the rename was kept, so the
        // refused save left no part behind.
        me = (await admin.ListUsersAsync(h.Session)).Single(u => u.Id == me.Id);
        Assert.Equal([UserAdminService.AdministratorRoleId], me.RoleIds);
        Assert.Equal("Administrator", me.FullName);

        // Optimistic row_version: the second editor holding the old version is refused.
        await admin.SaveUserAsync(h.Session, new UserEdit(ravi.Id, ravi.RowVersion, "ravi", "Ravi K", null!, true, [2], [h.BranchId], null!));
        // A second edit holding the same, now stale, version is refused, and the first edit's name
        // stays.
        Assert.Equal("This user was changed by someone else. Please reload and try again.",
            await Refused(new UserEdit(ravi.Id, ravi.RowVersion, "ravi", "Ravi X", null!, true, [2], [h.BranchId], null!)));
        Assert.Equal("Ravi K", (await admin.ListUsersAsync(h.Session)).Single(u => u.Id == ravi.Id).FullName);
    }

    // ---- B5 roles -------------------------------------------------------------------------

    [Fact]
    public async Task AdministratorCreatesARoleWhosePermissionsItsUsersGet()
    {
        await using var h = await TestHost.StartAsync();
        var admin = h.Get<UserAdminService>();
        IReadOnlyList<PermissionInfo> catalogue = await admin.ListPermissionsAsync();
        // Setup-only permissions such as camera and weighbridge setup are absent from the
        // catalogue offered for roles.
        Assert.DoesNotContain(catalogue, p => p.Code is "CAMERA.SETUP" or "WEIGHBRIDGE.SETUP");
        Assert.Contains(catalogue, p => p.Code == "GATE.ENTRY" && p.Module == "GATE");

        // The name and description are trimmed, and codes repeated in a different case collapse to
        // one.
        long role = await admin.SaveRoleAsync(h.Session, 0, " Gate clerk ", " Gate only ", ["GATE.ENTRY", "gate.entry", "WEIGHMENT.CAPTURE"]);
        RoleSummary saved = (await admin.ListRolesAsync()).Single(r => r.Id == role);
        Assert.Equal(("Gate clerk", "Gate only", false), (saved.Name, saved.Description, saved.IsSystem));
        Assert.Equal(["GATE.ENTRY", "WEIGHMENT.CAPTURE"], saved.Permissions.Select(p => p.ToUpperInvariant()).Order());

        // Renamed and its permissions replaced; a user of the role signs in with the new set.
        await admin.SaveRoleAsync(h.Session, role, "Gate and stock", null, ["GATE.ENTRY", "STOCK.VIEW"]);
        // A user created after the change signs in with exactly the replaced set.
        SessionInfo s = await NewUserSessionAsync(h, "gopal", role);
        Assert.Equal(["GATE.ENTRY", "STOCK.VIEW"], s.Permissions.Select(p => p.ToUpperInvariant()).Order());
        Assert.Equal("Gate and stock", (await admin.ListRolesAsync()).Single(r => r.Id == role).Name);
        // Create and update each leave one audit row for the role.
        Assert.Equal(["INSERT", "UPDATE"], await ActionsAsync(h, "roles", role));
    }

    [Fact]
    public async Task TheSystemRolesStayLockedAndRoleSavesAreRefusedWithTheirMessages()
    {
        await using var h = await TestHost.StartAsync();
        var admin = h.Get<UserAdminService>();
        async Task<string> Refused(long id, string name, string[] perms, SessionInfo? s = null)
            => (await Assert.ThrowsAsync<BusinessRuleException>(() => admin.SaveRoleAsync(s ?? h.Session, id, name, null, perms))).Message;

        // Role 1, the Administrator, cannot be saved at all.
        Assert.Equal("The Administrator role always has every permission and cannot be changed.", await Refused(1, "Admin", ["GATE.ENTRY"]));
        Assert.Equal("The service engineer role is reserved for Northgate Support.", await Refused(3, "Service", ["GATE.ENTRY"]));
        // A permission hidden from the catalogue is refused as unknown, just like a misspelt code.
        Assert.Equal("Unknown permission.", await Refused(0, "Camera men", ["CAMERA.SETUP"]));
        Assert.Equal("Unknown permission.", await Refused(0, "Typo", ["GATE.ENTRI"]));
        Assert.Equal("Role 'Operator' already exists.", await Refused(0, "Operator", ["GATE.ENTRY"]));
        // A name that trims to a single character gets the same message as a blank one.
        Assert.Equal("Role name is required.", await Refused(0, " x ", ["GATE.ENTRY"]));
        SessionInfo operatorSession = await NewUserSessionAsync(h, "ravi", 2);
        Assert.Equal(NoPermission, await Refused(0, "Mine", ["GATE.ENTRY"], operatorSession));

        // The built-in Operator keeps its name; its description and permissions may change.
        await admin.SaveRoleAsync(h.Session, 2, "Gatekeeper", "Gate only", ["GATE.ENTRY"]);
        RoleSummary op = (await admin.ListRolesAsync()).Single(r => r.Id == 2);
        Assert.Equal(("Operator", "Gate only", true), (op.Name, op.Description, op.IsSystem));
        Assert.Equal(["GATE.ENTRY"], op.Permissions);

        // The service role (id 3) is listed only when includeServiceRole is set.
        Assert.Equal([1L, 2L], (await admin.ListRolesAsync()).Select(r => r.Id));
        Assert.Equal([1L, 2L, 3L], (await admin.ListRolesAsync(includeServiceRole: true)).Select(r => r.Id));
        // The Administrator role has a role_permissions row for every permission in the table,
        // setup-only ones included.
        Assert.Equal(await ScalarAsync<long>(h, "SELECT COUNT(*) FROM permissions"), await ScalarAsync<long>(h, "SELECT COUNT(*) FROM role_permissions WHERE role_id = 1"));
    }
}
