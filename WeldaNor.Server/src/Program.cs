using System.Text.Json;
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Hardware;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Remote;
using Serilog;

// WeldaNor Server — the one process on the mill PC.
//
// Normally it runs as a Windows service (installed by setup). It can also be
// run directly from a console.

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    // Where WeldaNor keeps everything. A --programdata argument overrides the
    // default folder.
    int at = Array.IndexOf(args, "--programdata");
    // A --programdata with no folder after it is ignored, and the default folder is used.
    var paths = at >= 0 && at + 1 < args.Length ? new AppPaths(args[at + 1]) : new AppPaths();
    // The folder must exist before anything can log (even an unconfigured PC).
    Directory.CreateDirectory(paths.BootstrapLogFolder);

    // setup.exe installs and removes the service.
    if (args.Length > 0 && (args[0] == "install" || args[0] == "uninstall"))
        return ServiceSetup.Run(args[0], paths);

    // Log before anything else can fail: a server that cannot answer is exactly
    // the case where there must be a trail.
    var config = AppConfig.TryLoad(paths);
    // Without a config, or while its data folder is missing, the log goes to the bootstrap folder,
    // so the log itself never creates a data folder that the check below refuses. Once a day's file reaches 1 GiB,
    // Serilog writes nothing more until the next day. Sixty daily files are kept.
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.File(Path.Combine(config == null || !Directory.Exists(config.DataRoot) ? paths.BootstrapLogFolder : AppPaths.LogsFolder(config.DataRoot), "WeldaNorServer-.log"),
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 1024L * 1024 * 1024, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60)
        .CreateLogger();
    try
    {
        if (config == null || config.DeploymentMode != WeldaNor.Domain.DeploymentMode.Server)
        {
            Log.Fatal("This PC is not set up as a WeldaNor server (config {File}). Choose Server mode in WeldaNor first.", paths.ConfigFile);
            return 1;
        }
        if (!Directory.Exists(config.DataRoot))
        {
            Log.Fatal("Data folder {Folder} is not available", config.DataRoot);
            return 1;
        }

        // ---- Server app ----
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

        builder.Host.UseWindowsService(o => o.ServiceName = "WeldaNorServer");
        builder.Host.UseSerilog();

        // One port for every client PC, on any network adapter.
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(config.ServerPort);
            // Bodies over 20 MB (20,971,520 bytes) are refused by Kestrel before they reach /rpc.
            k.Limits.MaxRequestBodySize = 20L * 1024 * 1024;
        });

        builder.Services.AddWeldaNorLocal(paths, config, new WmiFingerprintProvider());
        builder.Services.AddSingleton<SessionStore>();
        builder.Services.AddSingleton<RpcDispatcher>();

        builder.Services.AddSingleton<RpcCrypto>(new RpcCrypto(ServerKey.LoadOrCreate(paths)));
        builder.Services.AddSingleton<RpcEndpoint>();
        builder.Services.AddHostedService<DailyBackup>();

        var app = builder.Build();

        // First boot or an empty copy: make sure every table exists.
        await new MigrationRunner(app.Services.GetRequiredService<SqliteConnectionFactory>()).MigrateAsync();

        // Make sure every company has its default masters.
        await app.Services.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();

        // Sync the standard accounts; a failure here does not stop the server.
        try { await app.Services.GetRequiredService<WeldaNor.Services.Accounts.AccountsService>().SyncAsync(); }
        catch (Exception ex) { Log.Error(ex, "Accounts sync failed"); }

        // A client finds the server with this: a 200 whose name is ours is the
        // server.
        string version = typeof(RpcEndpoint).Assembly.GetName().Version?.ToString(3) ?? "";
        app.MapGet("/hello", () => Results.Json(new { Name = "WeldaNor", Version = version, Computer = Environment.MachineName }));

        app.MapPost("/rpc", async (HttpRequest request, RpcEndpoint endpoint) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            byte[]? reply = await endpoint.HandleAsync(body.ToArray());
            // A null reply from the endpoint is answered with 403 and no body.
            return reply == null ? Results.StatusCode(403) : Results.Bytes(reply, "application/octet-stream");
        });

        Log.Information("WeldaNor Server {Version} listening on port {Port}, data {Folder}", version, config.ServerPort, config.DataRoot);
        await app.RunAsync();
        return 0;
    }
    catch (Exception ex)
    {
        Log.Fatal(ex, "WeldaNor Server stopped");
        return 1;
    }
    finally
    {
        // Flushing here gets the Fatal lines onto disk before the process exits with 1.
        Log.CloseAndFlush();
    }
}

/// <summary>
/// Takes the daily backup automatically, through BackupService.
/// </summary>
internal sealed class DailyBackup : BackgroundService
{
    private readonly WeldaNor.Services.Core.BackupService _backup;
    private readonly AppConfig _config;

    public DailyBackup(WeldaNor.Services.Core.BackupService backup, AppConfig config)
    {
        _backup = backup;
        _config = config;
    }

    // Every half hour: back up when the newest backup is older than 20 hours.
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                string folder = AppPaths.BackupsFolder(_config.DataRoot);
                // Any file in the folder counts as a backup. With no folder or no files, last is
                // DateTime.MinValue, so the gap exceeds 20 hours and a backup is taken on the
                // first pass.
                var last = Directory.Exists(folder)
                    ? Directory.GetFiles(folder).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(default).Max()
                    : default;
                if (DateTime.UtcNow - last > TimeSpan.FromHours(20))
                {
                    var result = await _backup.BackupAsync(folder, "daily", 30);
                    Log.Information("Daily backup: {Success} {Message}", result.Success, result.Message);
                }
            }
            catch (Exception ex) { Log.Error(ex, "Daily backup failed"); }

            // Cancellation at shutdown is swallowed here, so the loop ends through its while
            // condition rather than by an exception out of ExecuteAsync.
            try { await Task.Delay(TimeSpan.FromMinutes(30), stop); } catch (TaskCanceledException) { }
        }
    }
}

/// <summary>
/// Starting and stopping the service is a server operation, done by setup.exe
/// and by a person at the console. sc.exe and netsh are on every Windows PC.
/// </summary>
static class ServiceSetup
{
    const string ServiceName = "WeldaNorServer";
    const string FirewallRule = "WeldaNor Server";

    public static int Run(string action, AppPaths paths)
    {
        string exe = Environment.ProcessPath!;
        // The firewall port has to match the port Kestrel listens on. Without a config file it
        // falls back to 47600.
        int port = AppConfig.TryLoad(paths)?.ServerPort ?? HttpRpcTransport.DefaultPort;

        if (action == "install")
        {
            // sc.exe needs the space after each "=". The escaped quotes keep an exe path
            // containing spaces as one path inside binPath.
            Exec("sc.exe", $"create {ServiceName} binPath= \"\\\"{exe}\\\"\" start= delayed-auto DisplayName= \"WeldaNor Server\"");
            Exec("sc.exe", $"description {ServiceName} \"Answers WeldaNor client PCs on the mill network. Northwind Systems.\"");
            // If it stops, start it again: an office server has nobody watching it.
            Exec("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000");
            // Private and domain networks only: never reachable from outside the office.
            Exec("netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\"");
            Exec("netsh", $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow protocol=TCP localport={port} profile=private,domain");
            // Only the start result becomes the exit code; the earlier steps just print their
            // output.
            return Exec("sc.exe", $"start {ServiceName}");
        }
        // The service is stopped first, because sc delete on a running service only marks it for
        // deletion.
        Exec("sc.exe", $"stop {ServiceName}");
        Exec("netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\"");
        return Exec("sc.exe", $"delete {ServiceName}");
    }

    static int Exec(string file, string arguments)
    {
        var info = new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(info)!;
        // Reading all the output before WaitForExit keeps a full pipe buffer from blocking the
        // child while this process waits for it to exit.
        Console.WriteLine(p.StandardOutput.ReadToEnd().Trim());
        p.WaitForExit();
        return p.ExitCode;
    }
}
