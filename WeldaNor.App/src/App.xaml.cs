using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using WeldaNor.App.Ui;
using WeldaNor.App.Views;
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Domain;
using WeldaNor.Hardware;
using WeldaNor.Hardware.Indicators;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Remote;

namespace WeldaNor.App;

/// <summary>
/// The app's start: splash, this PC's config (the first-run choice when there is none), the log,
/// the services for the chosen mode, licence and first-time setup, then the login window.
/// </summary>
public partial class App : Application
{
    /// <summary>Built before any window or page opens, because views resolve their services from it.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>Opens a fresh login window: at start and after every logout.</summary>
    public static void ShowLogin() => (Current.MainWindow = new LoginWindow()).Show();

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var splash = new SplashWindow();
        splash.Show();
        try
        {
            var paths = new AppPaths();
            var config = AppConfig.TryLoad(paths);
            if (config is null)
            {
                // The splash is topmost, so it steps aside for the dialog.
                splash.Hide();
                var first = new FirstRunWindow();
                if (first.ShowDialog() != true) { Shutdown(); return; }
                config = first.Config;
                config.Save(paths);
                splash.Show();
            }
            var local = config.DeploymentMode != DeploymentMode.Client;
            // As WeldaNorServer does: a missing data folder (an unplugged drive) is never replaced by an empty one.
            if (local && !Directory.Exists(config.DataRoot))
                throw new DirectoryNotFoundException($"The data folder {config.DataRoot} is not available.");

            // A client has no data folder, so it logs into the program-data folder.
            var logs = local ? AppPaths.LogsFolder(config.DataRoot) : paths.BootstrapLogFolder;
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(logs, "WeldaNor-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60)
                .CreateLogger();
            Log.Information("WeldaNor {Version} starting, {Mode} mode", Vendor.Version, config.DeploymentMode);

            var services = new ServiceCollection();
            if (local) services.AddWeldaNorLocal(paths, config, new WmiFingerprintProvider());
            else services.AddWeldaNorRemote(paths, config, new RemoteClient(new HttpRpcTransport(config.ServerAddress!),
                new RpcCrypto(config.PairingCode!), config.ClientId, Environment.MachineName));
            services.AddSingleton<CameraHub>();
            services.AddSingleton<IndicatorManager>();
            Services = services.BuildServiceProvider();

            if (local)
            {
                await splash.StatusAsync("Opening the database…");
                await new MigrationRunner(Services.GetRequiredService<SqliteConnectionFactory>()).MigrateAsync();
            }
            else
            {
                // Reaching the server with the saved pairing code is the compatibility check.
                await splash.StatusAsync("Connecting to the server…");
                var server = await Services.GetRequiredService<SystemInfoService>().GetAsync();
                Log.Information("Server {Machine}, WeldaNor {Version}", server.MachineName, server.AppVersion);
            }
            await splash.CloseGentlyAsync();

            if (local)
            {
                // LoginWindow only shows why sign-in is refused, so a PC without a valid licence is
                // offered activation here.
                var license = Services.GetRequiredService<LicenseService>().Check();
                if (!license.AllowsLogin && new ActivationWindow(license).ShowDialog() != true) { Shutdown(); return; }
                if (!await Services.GetRequiredService<SetupService>().IsSetupCompleteAsync()
                    && new SetupWindow().ShowDialog() != true) { Shutdown(); return; }

                // After setup, so that a new company starts with its default masters.
                await Services.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();
                // A failed accounts sync does not stop the app.
                try { await Services.GetRequiredService<AccountsService>().SyncAsync(); }
                catch (Exception ex) { Log.Error(ex, "Accounts sync failed"); }
            }
            ShowLogin();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "WeldaNor could not start");
            if (splash.IsVisible) splash.Close();
            MessageBox.Show(ex.Message, "WeldaNor could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Errors no page caught. An expired session goes back to the login; the server being away and
    /// refused actions are told to the user; anything else is logged and shown. None ends the app.
    /// </summary>
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        switch (e.Exception)
        {
            case SessionExpiredException:
                Log.Warning("Session expired");
                // Calls still in flight when the first expiry logged out find the main window closed.
                if (MainWindow is Views.MainWindow { IsVisible: true } main) main.ForceLogout();
                break;
            case ServerUnavailableException or BusinessRuleException:
                MessageBox.Show(e.Exception.Message, "WeldaNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
            default:
                Log.Error(e.Exception, "Unexpected error");
                MessageBox.Show("Unexpected error: " + e.Exception.Message, "WeldaNor", MessageBoxButton.OK, MessageBoxImage.Error);
                break;
        }
    }

    /// <summary>Disposing the container stops the cameras and closes the indicator ports.</summary>
    private void OnExit(object sender, ExitEventArgs e)
    {
        (Services as IDisposable)?.Dispose();
        Log.CloseAndFlush();
    }
}
