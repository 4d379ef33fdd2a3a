/*
 * Integration tests for licensing, service-engineer access, online activation and backups, each
 * run against a fresh TestHost. Keys and service responses are signed in the test with the host's
 * key, then passed to LicenseService and ServiceAccessService, whose states and messages are
 * checked as the host's clock is moved. Online activation is pointed at a local refusing server
 * through an environment variable, which is restored afterwards. Backup tests check file naming,
 * retention and read-only copies. The last test runs the built server as a separate dotnet process
 * to watch its daily backup.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Weighing;
using WeldaNor.Stubs;

namespace WeldaNor.Tests;

/// <summary>
/// Licence activation and status (A3, A4), service-engineer access (A5), backups by hand and by
/// the server (A6, A8), and the online activation client against the refusing stand-in.
/// </summary>
public class LicensingAndBackupTests
{
    /// <summary>
    /// Binds port 0 so the operating system picks an unused loopback port, reads it back, and
    /// releases it when the listener is disposed so the caller can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// A demo key is a signed key whose licence id starts with LicensePayload.DemoPrefix.
    /// </summary>
    private static string Demo(TestHost h, int validDays) => h.SignKey(licenseId: LicensePayload.DemoPrefix + "0001", validDays: validDays);

    [Fact]
    public async Task APcWithoutAKeyShowsItsProductIdAndTakesOnlyAKeySignedForItAsWelldaNor()
    {
        await using TestHost h = await TestHost.StartAsync(licensed: false);
        var licence = h.Get<LicenseService>();
        LicenseState none = licence.Check();
        Assert.Equal((LicenseStatus.NotActivated, false), (none.Status, none.AllowsLogin));

        LicenseRequest request = LicenseCodec.DecodeRequest(licence.GetProductId());
        Assert.Equal((LicenseCodec.Product, h.Fingerprints.Fingerprint), (request.Product, request.Fingerprint));

        string good = h.SignKey();
        // Changes one character six from the end to A or B, whichever differs, so the signature
        // check has to fail.
        string tampered = good[..^6] + (good[^6] == 'A' ? "B" : "A") + good[^5..];
        Assert.Equal(LicenseStatus.Invalid, licence.Activate(tampered).Status);
        Assert.Equal(LicenseStatus.WrongProduct, licence.Activate(h.SignKey(product: "OTHERAPP")).Status);
        // Two of four hardware fields in common is another PC; three is this PC with a new disk.
        Assert.Equal(LicenseStatus.HardwareMismatch, licence.Activate(h.SignKey(fingerprint: new MachineFingerprint("BOARD-1", "CPU-1", "DISK-9", "RAM-9"))).Status);
        // None of the refused keys were installed, so the PC is still unactivated.
        Assert.Equal(LicenseStatus.NotActivated, licence.Check().Status);

        LicenseState demo = licence.Activate(Demo(h, validDays: 6));
        Assert.Equal(LicenseStatus.Valid, demo.Status);
        // Six valid days are shown as 7 days left: the message counts today as well as the end
        // date.
        Assert.Equal($"Demo version — 7 days left (until {h.Clock.Today.AddDays(6):dd-MM-yyyy}).", demo.Message);

        Assert.Equal(LicenseStatus.Valid, licence.Activate(h.SignKey(fingerprint: new MachineFingerprint("BOARD-1", "CPU-1", "DISK-2", "RAM-1"))).Status);
        LicenseState refused = licence.Activate(Demo(h, validDays: 30));
        Assert.Equal(LicenseStatus.Invalid, refused.Status);
        Assert.Equal("This PC already has a full WeldaNor license; a demo key cannot replace it.", refused.Message);

        // The status the login window and the home page show.
        LicenseState installed = licence.Check();
        Assert.Equal((LicenseStatus.Valid, "WN-TEST-0001"), (installed.Status, installed.License!.LicenseId));
        Assert.Equal($"Licensed to Sri Lakshmi Rice Mill until {h.Clock.Today.AddDays(365):dd-MM-yyyy}.", installed.Message);
        SystemInfo info = await h.Get<SystemInfoService>().GetAsync();
        // SystemInfoService reports the latest migration version, standalone mode, the configured
        // data root and the app version.
        Assert.Equal((MigrationRunner.LatestVersion, DeploymentMode.Standalone, h.Config.DataRoot, "1.0.0"), (info.SchemaVersion, info.Mode, info.DataRoot, info.AppVersion));
    }

    [Fact]
    public async Task APaymentLockedOrExpiredLicenceKeepsLoginButRefusesNewEntries()
    {
        await using TestHost h = await TestHost.StartAsync(licensed: false);
        var licence = h.Get<LicenseService>();
        // A 30-day key whose payment lock starts 5 days from today.
        Assert.Equal(LicenseStatus.Valid, licence.Activate(h.SignKey(validDays: 30, paymentLockOn: h.Clock.Today.AddDays(5))).Status);
        DateTime start = h.Clock.UtcNow;
        var gateIn = new GateInRequest("AP12AB1234", "OTHER", null, null, null, null, null, null, null, null, null);

        // Day 6 is past the payment-lock date but inside the 30 days; day 31 is past the expiry.
        // In both cases login is still allowed, but EnsureTransactionsAllowed and a gate-in throw
        // with the status message.
        foreach (var (days, status) in new[] { (6, LicenseStatus.PaymentLocked), (31, LicenseStatus.Expired) })
        {
            h.Clock.UtcNow = start.AddDays(days);
            LicenseState state = licence.Check();
            Assert.Equal((status, true, false), (state.Status, state.AllowsLogin, state.AllowsTransactions));
            Assert.Equal(state.Message, Assert.Throws<BusinessRuleException>(licence.EnsureTransactionsAllowed).Message);
            var refused = await Assert.ThrowsAsync<BusinessRuleException>(() => h.Get<GateWeighmentService>().GateInAsync(h.Session, gateIn));
            Assert.Equal(state.Message, refused.Message);
        }
        // At day 31, Today minus one is start + 30, the key's last valid day.
        Assert.StartsWith($"License expired on {h.Clock.Today.AddDays(-1):dd-MM-yyyy}.", licence.Check().Message);

        // An expired key is reported but not installed.
        string expired = h.SignKey(licenseId: "WN-TEST-0002", validDays: -1);
        // Activating an already expired key reports Expired but leaves the earlier key,
        // WN-TEST-0001, installed.
        Assert.Equal(LicenseStatus.Expired, licence.Activate(expired).Status);
        Assert.Equal("WN-TEST-0001", licence.Check().License!.LicenseId);
    }

    [Fact]
    public async Task SettingTheClockBackMoreThanADayAfterUseIsClockTampering()
    {
        await using TestHost h = await TestHost.StartAsync();
        var licence = h.Get<LicenseService>();
        DateTime seen = h.Clock.UtcNow;
        Assert.Equal(LicenseStatus.Valid, licence.Check().Status);

        // A step back of 23 hours from the last time seen is tolerated, while 25 hours blocks
        // login and transactions.
        h.Clock.UtcNow = seen.AddHours(-23);
        Assert.Equal(LicenseStatus.Valid, licence.Check().Status);
        h.Clock.UtcNow = seen.AddHours(-25);
        LicenseState tampered = licence.Check();
        Assert.Equal((LicenseStatus.ClockTampered, false), (tampered.Status, tampered.AllowsLogin));
        Assert.Throws<BusinessRuleException>(licence.EnsureTransactionsAllowed);
    }

    [Fact]
    public async Task TheProgramsOwnRegistrationRefusesAKeyItCannotVerify()
    {
        // With ownKey false the host's service does not verify keys made by h.SignKey, so even a
        // well-formed key is Invalid.
        await using TestHost h = await TestHost.StartAsync(licensed: false, ownKey: false);
        var licence = h.Get<LicenseService>();
        Assert.Equal(LicenseStatus.Invalid, licence.Activate(h.SignKey()).Status);
        Assert.Equal(LicenseStatus.NotActivated, licence.Check().Status);
    }

    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The maker's response code: RSSVR1-Base64Url(grant JSON).Base64Url(P1363 signature).</summary>
    private static string Respond(ECDsa key, string nonce, DateTime validUntilUtc, bool tamper = false)
    {
        // The grant is serialized with camelCase names before signing; the signature is computed
        // over exactly these bytes.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new ServiceAccessGrant(nonce, validUntilUtc), Camel);
        byte[] sig = key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // With tamper set, the signature is kept but the JSON is swapped for a grant running 30
        // days longer, so the signed bytes and the sent bytes differ.
        if (tamper) json = JsonSerializer.SerializeToUtf8Bytes(new ServiceAccessGrant(nonce, validUntilUtc.AddDays(30)), Camel);
        return "RSSVR1-" + Base64Url.EncodeToString(json) + "." + Base64Url.EncodeToString(sig);
    }

    [Fact]
    public async Task AServiceEngineerAnswersTheAccessCodeAndGetsAServiceLogin()
    {
        await using TestHost h = await TestHost.StartAsync();
        var access = h.Get<ServiceAccessService>();
        string challenge = access.NewChallenge();
        Assert.StartsWith("RSSVC1-", challenge);
        using JsonDocument doc = JsonDocument.Parse(Base64Url.DecodeFromChars(challenge["RSSVC1-".Length..]));
        string nonce = doc.RootElement.GetProperty("nonce").GetString()!;
        Assert.Equal("BOARD-1", doc.RootElement.GetProperty("fingerprint").GetProperty("board").GetString());
        DateTime until = h.Clock.UtcNow.AddHours(2);

        // The wrong nonce and a tampered grant give the same message; a correctly signed grant
        // that ended a minute ago is reported as expired.
        foreach (var (response, message) in new[]
        {
            (Respond(h.Key, "0000000000000000", until), "This response code is not valid for the access code shown."),
            (Respond(h.Key, nonce, until, tamper: true), "This response code is not valid for the access code shown."),
            (Respond(h.Key, nonce, h.Clock.UtcNow.AddMinutes(-1)), "This response code has expired. Ask for a new one."),
        })
            Assert.Equal(message, Assert.Throws<BusinessRuleException>(() => access.Verify(response)).Message);

        string good = Respond(h.Key, nonce, until);
        ServiceAccessGrant grant = access.Verify(good);
        Assert.Equal(nonce, grant.Nonce);
        // A response that was accepted once is refused when verified again.
        Assert.Throws<BusinessRuleException>(() => access.Verify(good));

        var users = h.Get<UserAdminService>();
        await users.CreateOrResetServiceUserAsync(grant, "svc.eng", "Service Engineer", "Service123");
        // The second call with the same username resets the password instead of failing, so
        // Service123 no longer logs in below.
        await users.CreateOrResetServiceUserAsync(grant, "svc.eng", "Service Engineer", "Service456");
        var customer = await Assert.ThrowsAsync<BusinessRuleException>(() => users.CreateOrResetServiceUserAsync(grant, TestHost.AdminUser, "X", "Service789"));
        Assert.Equal("'admin' is a customer login. Choose another username for the service login.", customer.Message);

        await using (SqliteConnection c = await h.Get<SqliteConnectionFactory>().OpenAsync())
        {
            // The join returns one row per role, so the expected single row proves the user is
            // flagged as service and holds only the service role.
            var rows = (await c.QueryAsync<(long IsService, long Role)>(
                "SELECT u.is_service, ur.role_id FROM users u JOIN user_roles ur ON ur.user_id = u.id WHERE u.username = 'svc.eng'")).ToList();
            Assert.Equal(new[] { (1L, UserAdminService.ServiceRoleId) }, rows);
        }
        Assert.Equal(LoginOutcome.InvalidCredentials, (await h.Get<AuthService>().LoginAsync("svc.eng", "Service123", h.BranchId)).Outcome);
        SessionInfo service = await h.LoginAsync("svc.eng", "Service456");
        Assert.True(service.IsServiceUser);
        Assert.True(service.Has("WEIGHBRIDGE.SETUP"));
    }

    [Fact]
    public async Task OnlineActivationShowsTheServersRefusalAndKeepsThePendingRequest()
    {
        await using TestHost h = await TestHost.StartAsync(licensed: false);
        var client = new OnlineActivationClient(h.Paths);
        string productId = h.Get<LicenseService>().GetProductId();
        var form = new ActivationRequestForm("Sri Lakshmi Rice Mill", "Ravi", "9876543210", "Kota", null, null);
        var pending = new PendingActivation(7, "tok-7", new DateTime(2026, 12, 10, 6, 0, 0, DateTimeKind.Utc), "Sri Lakshmi Rice Mill");
        // The server address comes from an environment variable shared by the whole process, so
        // the previous value is saved here and restored in finally.
        string? before = Environment.GetEnvironmentVariable(OnlineActivationClient.ServerSetting);
        try
        {
            Environment.SetEnvironmentVariable(OnlineActivationClient.ServerSetting, null);
            var notSetUp = await Assert.ThrowsAsync<BusinessRuleException>(() => client.SendAsync(productId, form));
            Assert.Equal("Online activation is not set up on this PC. Send the Product ID to the WeldaNor team instead.", notSetUp.Message);

            string prefix = $"http://127.0.0.1:{FreePort()}/";
            using var server = new RefusingActivationServer(prefix);
            Environment.SetEnvironmentVariable(OnlineActivationClient.ServerSetting, prefix);
            // Send, demo start and status check all report the server's refusal message unchanged.
            foreach (Func<Task> call in new Func<Task>[] { () => client.SendAsync(productId, form), () => client.StartDemoAsync(productId, form), () => client.CheckAsync(pending) })
                Assert.Equal(RefusingActivationServer.Message, (await Assert.ThrowsAsync<BusinessRuleException>(call)).Message);
            // A refused send leaves nothing pending on disk.
            Assert.Null(client.LoadPending());
        }
        finally
        {
            Environment.SetEnvironmentVariable(OnlineActivationClient.ServerSetting, before);
        }

        // Kept as SendAsync keeps it (web JSON in the program-data folder) until answered.
        string file = Path.Combine(h.Paths.ProgramDataRoot, "activation-pending.json");
        Directory.CreateDirectory(h.Paths.ProgramDataRoot);
        // Writes the pending request in the same place and form that SendAsync uses, so
        // LoadPending can read it and ClearPending can remove it.
        File.WriteAllText(file, JsonSerializer.Serialize(pending, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        Assert.Equal(pending, client.LoadPending());
        client.ClearPending();
        Assert.Null(client.LoadPending());
    }

    [Fact]
    public async Task ABackupIsAReadableVerifiedCopyKeepsTheNewestAndReportsAFailure()
    {
        await using TestHost h = await TestHost.StartAsync();
        var backup = h.Get<BackupService>();
        string folder = AppPaths.BackupsFolder(h.Config.DataRoot);
        var results = new List<BackupResult>();
        for (int i = 0; i < 3; i++)
        {
            // Backup names are stamped to the second, so the clock is moved one second before each
            // of the three backups to keep the names distinct.
            h.Clock.UtcNow = h.Clock.UtcNow.AddSeconds(1);
            results.Add(await backup.BackupAsync(folder, "manual", keep: 2));
        }
        Assert.All(results, r => Assert.True(r.Success, r.Message));
        BackupResult last = results[^1];
        Assert.Equal($"WeldaNor_{h.Clock.UtcNow.ToLocalTime():yyyyMMdd_HHmmss}_manual.db", Path.GetFileName(last.FilePath));
        Assert.Equal("Backup saved: " + Path.GetFileName(last.FilePath), last.Message);
        // With keep 2, the first backup is removed and only the second and third remain in the
        // folder.
        Assert.Equal(results.Skip(1).Select(r => Path.GetFileName(r.FilePath!)).Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());

        // Pooling is off so the file handle is released when the copy is disposed; read-only mode
        // shows the file opens as a database without being changed.
        await using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = last.FilePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        {
            await copy.OpenAsync();
            Assert.Equal("Sri Lakshmi Rice Mill", await copy.ExecuteScalarAsync<string>("SELECT name FROM companies"));
        }

        // A folder that cannot be made (its parent is a file) fails with a message, and the Home
        // page records the failure in the activity log.
        string blocker = Path.Combine(h.Root, "not-a-folder");
        File.WriteAllText(blocker, "");
        BackupResult failed = await backup.BackupAsync(Path.Combine(blocker, "Backups"), "manual");
        Assert.Equal((false, (string?)null), (failed.Success, failed.FilePath));
        Assert.StartsWith("Backup failed: ", failed.Message);
        await h.Get<ActivityLogService>().WriteAsync(h.Session.UserId, failed.Success ? "BACKUP" : "BACKUP_FAILED", failed.Message);
        await using SqliteConnection c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        Assert.Equal(failed.Message, await c.ExecuteScalarAsync<string>("SELECT details FROM activity_log WHERE event = 'BACKUP_FAILED'"));
    }

    private static Process StartServer(string programData)
    {
        // The server DLL is expected next to the test assemblies; it is started through dotnet
        // with its own program-data folder so it reads the config saved by the test.
        string dll = Path.Combine(AppContext.BaseDirectory, "WeldaNorServer.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { dll, "--programdata", programData }) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    /// <summary>Runs the built server until it answers /hello, waits a little more, and stops it.</summary>
    private static async Task RunServerAsync(TestHost h, int port)
    {
        using Process server = StartServer(h.Paths.ProgramDataRoot);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            bool up = false;
            // Polls /hello up to 100 times at 200 ms and stops early if the process has exited.
            for (int i = 0; i < 100 && !up && !server.HasExited; i++)
            {
                try { await http.GetStringAsync("hello"); up = true; }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.True(up);
            // Anything the server does after answering, such as taking a backup, has to finish
            // within these two seconds for the caller to see it.
            await Task.Delay(2000);
        }
        finally
        {
            // Killing the whole process tree and waiting for exit releases the database and backup
            // files before the next run or check.
            server.Kill(entireProcessTree: true);
            await server.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task TheServerTakesTheDailyBackupOnlyWhenTheNewestIsOlderThanTwentyHours()
    {
        await using TestHost h = await TestHost.StartAsync(licensed: false, ownKey: false);
        int port = FreePort();
        // Saves a server-mode config on the free port over the test's data root, for the spawned
        // server to pick up.
        new AppConfig { DeploymentMode = DeploymentMode.Server, DataRoot = h.Config.DataRoot, ServerPort = port }.Save(h.Paths);
        string folder = AppPaths.BackupsFolder(h.Config.DataRoot);
        BackupResult manual = await h.Get<BackupService>().BackupAsync(folder, "manual");
        Assert.True(manual.Success, manual.Message);
        string[] Daily() => Directory.GetFiles(folder, "WeldaNor_*_daily.db");

        await RunServerAsync(h, port);
        // The manual backup taken moments before is newer than twenty hours, so the first run
        // takes no daily backup.
        Assert.Empty(Daily());

        // The server runs in its own process with the real clock, so the backup is aged with
        // DateTime.UtcNow, not h.Clock; 21 hours is past the twenty-hour limit.
        File.SetLastWriteTimeUtc(manual.FilePath!, DateTime.UtcNow.AddHours(-21));
        await RunServerAsync(h, port);
        string daily = Assert.Single(Daily());
        await using var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = daily, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await copy.OpenAsync();
        // The daily copy is a working database holding the host's single branch.
        Assert.Equal(1L, await copy.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM branches"));
    }
}
