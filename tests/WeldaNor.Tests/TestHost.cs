using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>A clock the test moves. Today is the UTC date.</summary>
public sealed class TestClock(DateTime utcNow) : IClock
{
    public DateTime UtcNow { get; set; } = utcNow;
    public DateOnly Today => DateOnly.FromDateTime(UtcNow);
}

/// <summary>The fingerprint of the test's own "PC".</summary>
public sealed class FixedFingerprints(MachineFingerprint fingerprint) : IMachineFingerprintProvider
{
    public MachineFingerprint Fingerprint { get; set; } = fingerprint;
    public MachineFingerprint GetFingerprint() => Fingerprint;
}

/// <summary>
/// The services as the program joins them (AddWeldaNorLocal on a temporary data root, migrated,
/// set up and signed in), behind the licence gate with the test's own throw-away key
/// (CONVENTIONS.md). Dispose removes the folder.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string AdminUser = "admin", AdminPassword = "Admin1234";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "weldanor-test-" + Guid.NewGuid().ToString("N"));
    public AppPaths Paths { get; }
    public AppConfig Config { get; }
    public TestClock Clock { get; } = new(new DateTime(2026, 12, 10, 6, 30, 0, DateTimeKind.Utc));
    public FixedFingerprints Fingerprints { get; } = new(new MachineFingerprint("BOARD-1", "CPU-1", "DISK-1", "RAM-1"));
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public ServiceProvider Services { get; }
    public SessionInfo Session { get; private set; } = null!;
    public long BranchId { get; private set; }

    private TestHost(bool ownKey, Action<IServiceCollection>? configure)
    {
        Paths = new AppPaths(Path.Combine(Root, "programdata"));
        Config = new AppConfig { DeploymentMode = DeploymentMode.Standalone, DataRoot = Path.Combine(Root, "data"), ClientId = "test-pc" };
        AppPaths.EnsureDataFolders(Config.DataRoot);
        var services = new ServiceCollection().AddWeldaNorLocal(Paths, Config, Fingerprints);
        services.AddSingleton<IClock>(Clock);
        if (ownKey)
        {
            string pem = Key.ExportSubjectPublicKeyInfoPem();
            services.AddSingleton(_ => new LicenseService(Paths, Fingerprints, Clock, pem));
            services.AddSingleton(_ => new ServiceAccessService(Fingerprints, Clock, pem));
        }
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Migrated, set up (company, unit U1, FY, admin), default masters and accounts as the
    /// program's start gives them, licensed with the test key (unless <paramref name="licensed"/>
    /// is false) and signed in as the administrator.
    /// </summary>
    public static async Task<TestHost> StartAsync(bool licensed = true, bool ownKey = true, Action<IServiceCollection>? configure = null)
    {
        var host = new TestHost(ownKey, configure);
        await host.Get<MigrationRunner>().MigrateAsync();
        DateOnly today = host.Clock.Today;
        var fyStart = new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        await host.Get<SetupService>().RunAsync(new InitialSetupRequest("Sri Lakshmi Rice Mill", "33ABCDE1234F1Z5", "Main Road", "9876543210",
            "U1", "Unit One", fyStart, AdminUser, "Administrator", AdminPassword));
        await host.Get<MasterDefaultsService>().EnsureForAllCompaniesAsync();
        await host.Get<AccountsService>().SyncAsync();
        if (licensed)
            Assert.Equal(LicenseStatus.Valid, host.Get<LicenseService>().Activate(host.SignKey()).Status);
        host.BranchId = (await host.Get<AuthService>().GetActiveBranchesAsync()).Single().BranchId;
        host.Session = await host.LoginAsync(AdminUser, AdminPassword);
        return host;
    }

    /// <summary>Resolves a service; MigrationRunner is made over the registered connection factory.</summary>
    public T Get<T>() where T : notnull
        => typeof(T) == typeof(MigrationRunner)
            ? (T)(object)new MigrationRunner(Services.GetRequiredService<SqliteConnectionFactory>())
            : Services.GetRequiredService<T>();

    public async Task<SessionInfo> LoginAsync(string username, string password)
    {
        LoginResult result = await Get<AuthService>().LoginAsync(username, password, BranchId);
        Assert.Equal(LoginOutcome.Success, result.Outcome);
        return result.Session!;
    }

    /// <summary>Saves a new master record from (column, value) pairs as the masters page does; its id.</summary>
    public async Task<long> MasterAsync(string master, params (string Column, object? Value)[] values)
    {
        var record = new MasterRecord();
        foreach (var (column, value) in values) record[column] = value;
        return (await Get<MasterService>().SaveAsync(MasterCatalog.Get(master), Session, record)).Id;
    }

    /// <summary>Weighbridge WB1, simulated (no indicator), 100 kg to 60,000 kg.</summary>
    public Task<long> WeighbridgeAsync()
        => Get<WeighbridgeAdminService>().SaveAsync(Session, new WeighbridgeInfo(0, "WB1", "Main bridge", null, 9600, 8, "None", "One",
            "AUTO", 3, 20m, 100m, 60_000m, Simulate: true, IsActive: true, 0));

    /// <summary>An activation key for this PC signed with the test's key; the defaults give a full year's licence.</summary>
    public string SignKey(string licenseId = "WN-TEST-0001", string product = "WELDANOR", MachineFingerprint? fingerprint = null,
        int validDays = 365, DateOnly? paymentLockOn = null, int maxWeighbridges = 2, int maxClientPcs = 1)
    {
        DateOnly today = Clock.Today;
        var payload = new LicensePayload(licenseId, product, "Sri Lakshmi Rice Mill", null, fingerprint ?? Fingerprints.Fingerprint,
            today.AddDays(-1), today.AddDays(validDays), paymentLockOn, ["ALL"], maxWeighbridges, maxClientPcs);
        return LicenseCodec.Sign(payload, Key);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Key.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
