/*
 * Registers the local service graph as singletons in a DI container. The configuration objects and
 * clock come first, then one SQLite connection factory over the data root's database file. License
 * and service-access services are built by factory, followed by the shared helpers and the types
 * in RemoteServices. Because every registration is a singleton, each instance is shared for the
 * container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Data;
using WeldaNor.Services.Core;
using WeldaNor.Services.Licensing;

namespace WeldaNor.Services.Infrastructure;

/// <summary>
/// Wires the local service stack into DI.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Every type listed here is registered as a singleton by AddWeldaNorLocal, except
    /// LicenseService, which gets its own factory registration.
    /// </summary>
    public static readonly IReadOnlyList<Type> RemoteServices =
    [
        typeof(AuthService), typeof(CompanyService), typeof(UserAdminService), typeof(SetupService),
        typeof(ActivityLogService), typeof(SettingsService), typeof(Masters.MasterService),
        typeof(Weighing.WeighbridgeAdminService), typeof(Weighing.GateWeighmentService), typeof(Weighing.CameraAdminService),
        typeof(Weighing.PrintProfileService), typeof(Purchase.PurchaseService), typeof(Stock.StockService), typeof(Milling.MillingService),
        typeof(Sales.SalesService), typeof(Accounts.AccountsService), typeof(Cmr.CmrService),
        typeof(Reports.ReportService), typeof(Reports.DashboardService), typeof(FileStoreService),
        typeof(SystemInfoService), typeof(LicenseService),
    ];

    public static IServiceCollection AddWeldaNorLocal(this IServiceCollection s, AppPaths paths, AppConfig config, IMachineFingerprintProvider fingerprints)
    {
        s.AddSingleton(paths);
        s.AddSingleton(config);
        s.AddSingleton<IClock, SystemClock>();
        s.AddSingleton(new SqliteConnectionFactory(AppPaths.DatabaseFile(config.DataRoot)));
        s.AddSingleton(fingerprints);
        // LicenseService is built by hand with a null last argument. It is skipped in the loop
        // below so it is not registered twice.
        s.AddSingleton(_ => new LicenseService(paths, fingerprints, _.GetRequiredService<IClock>(), null));
        // ILicenseGuard resolves to that same LicenseService singleton, not to a separate
        // instance.
        s.AddSingleton<ILicenseGuard>(_ => _.GetRequiredService<LicenseService>());
        s.AddSingleton(_ => new ServiceAccessService(fingerprints, _.GetRequiredService<IClock>(), null));
        s.AddSingleton<AuditService>();
        s.AddSingleton<NumberingService>();
        s.AddSingleton<BackupService>();
        s.AddSingleton<Masters.MasterDefaultsService>();
        s.AddSingleton<UserSession>();
        // This registers each type by reflection, so each type's constructor dependencies must be
        // registered above or in the list.
        foreach (var t in RemoteServices.Where(t => t != typeof(LicenseService))) s.AddSingleton(t);
        return s;
    }
}
