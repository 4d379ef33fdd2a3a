/*
 * Runs a settings page that shows this PC's deployment mode and, in Server mode, the addresses
 * clients can use, the pairing code and the state of the Windows service. Refresh reads the shared
 * AppConfig and rebuilds the visible parts. Each button handler runs its action and then calls
 * Refresh so the screen matches the new state. Service state is parsed from sc.exe output, and
 * install, restart and removal run elevated and are waited for. Mode changes save the config and
 * restart the app.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Remote;
using Serilog;

namespace WeldaNor.App.Views.Pages;

/// <summary>
/// Lets this PC become the central server for other WeldaNor clients. Data stays here; client
/// PCs simply point at this PC. Nothing is copied or moved.
/// </summary>
public partial class ServerSettingsPage : UserControl
{
    /// <summary>The Windows service name the installer registers.</summary>
    private const string ServiceName = "WeldaNorServer";

    /// <summary>
    /// Both fields are resolved from the app's service container when the page is constructed, so
    /// App.Services must already be built by then.
    /// </summary>
    private readonly AppPaths _paths = App.Services.GetRequiredService<AppPaths>();
    private readonly AppConfig _config = App.Services.GetRequiredService<AppConfig>();

    public ServerSettingsPage()
    {
        InitializeComponent();
        // Refresh runs on every Loaded, so returning to the page queries the service again.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>Re-reads the current mode and service state. keepError leaves the error of the
    /// action just run on screen.</summary>
    private void Refresh(bool keepError = false)
    {
        // Handlers that have just run an action pass keepError so that a message set by
        // RunElevated survives the redraw.
        if (!keepError) ErrorText.Text = "";

        var mode = _config.DeploymentMode;

        // ── Mode card ──
        ModeText.Text = mode switch
        {
            DeploymentMode.Server => "Server",
            DeploymentMode.Client => "Client",
            _ => "Standalone"
        };
        ModeHint.Text = mode switch
        {
            DeploymentMode.Server => "Data is kept on this PC; client PCs connect to it.",
            DeploymentMode.Client => "Works on the data of the server at " + _config.ServerAddress + ".",
            _ => "Only this PC uses WeldaNor. Switch to Server to connect more PCs — no data is moved or lost."
        };
        // In Client mode the switch button is hidden; only the client settings button is offered.
        SwitchButton.Visibility = mode == DeploymentMode.Client ? Visibility.Collapsed : Visibility.Visible;
        SwitchButton.Content = mode == DeploymentMode.Server
            ? "Switch back to Standalone…"
            : "Switch to Server mode…";

        // Client-only settings
        ClientSettingsButton.Visibility = mode == DeploymentMode.Client
            ? Visibility.Visible : Visibility.Collapsed;

        // ── Server panel (only meaningful when this PC is the server) ──
        ServerPanel.Visibility = mode == DeploymentMode.Server
            ? Visibility.Visible : Visibility.Collapsed;
        // The address list, the pairing code and the sc.exe query are only built in Server mode,
        // so no process is started in other modes.
        if (mode != DeploymentMode.Server) return;

        AddressList.ItemsSource = LocalAddresses()
            .Select(a => $"{a}:{_config.ServerPort}")
            .Append($"{Environment.MachineName}:{_config.ServerPort}")
            .ToList();

        // Shows the text ServerKey.LoadOrCreate returns for these paths; NewCode_Click replaces it
        // through ServerKey.Reset.
        PairingText.Text = ServerKey.LoadOrCreate(_paths);

        // Null covers both a missing service and a failed query, and both show as NOT INSTALLED.
        // Any state other than RUNNING, including STOP_PENDING, gets the red pill.
        var state = ServiceState();
        StatusText.Text = state ?? "NOT INSTALLED";
        StatusPill.Background = new System.Windows.Media.SolidColorBrush(
            state == "RUNNING"
                ? System.Windows.Media.Color.FromRgb(0x1E, 0x8E, 0x3E)
                : System.Windows.Media.Color.FromRgb(0xB3, 0x26, 0x1E));
        ServiceHint.Text = state switch
        {
            "RUNNING" => "Client PCs can connect now.",
            null => "Install the service so client PCs can connect.",
            _ => "The service is installed but not running. Press Restart."
        };

        // Install appears only without a service, and Restart and Remove only with one, so exactly
        // one of the two sets is visible.
        InstallButton.Visibility = state == null ? Visibility.Visible : Visibility.Collapsed;
        RestartButton.Visibility = RemoveButton.Visibility =
            state == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// IPv4 addresses this PC is reachable on, so the page can show more than one way in
    /// (Wi-Fi and LAN are often different subnets).
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        // Keeps interfaces that are up and are neither loopback nor tunnel. It takes their IPv4
        // unicast addresses, drops 169.254.x.x link-local ones, and removes duplicates. The query
        // is lazy and is enumerated by ToList in Refresh.
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && n.NetworkInterfaceType is not
                            (System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                             or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString())
            .Distinct();
    }

    /// <summary>Returns the service state ("RUNNING", "STOP_PENDING", …) or null if it doesn't exist.</summary>
    private static string? ServiceState()
    {
        try
        {
            // Output is redirected so the STATE line can be read, and CreateNoWindow keeps a
            // console from flashing.
            var psi = new System.Diagnostics.ProcessStartInfo("sc.exe", $"query {ServiceName}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using var process = System.Diagnostics.Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) return null;               // 1060 = service does not exist

            // A line such as "STATE : 4 RUNNING" splits on spaces to the last token, "RUNNING".
            // Trim removes the \r left after splitting on \n. With no STATE line the result is
            // null.
            return output.Split('\n')
                .FirstOrDefault(l => l.Contains("STATE"))?
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
        }
        catch (Exception ex)
        {
            // A failure to start or read sc.exe is logged and reported like a missing service.
            Log.Warning(ex, "Service query failed");
            return null;
        }
    }

    /// <summary>Path to WeldaNorServer.exe. Shipped beside WeldaNor.exe, or under server\ by the OS installer.</summary>
    private static string? ServerExe()
    {
        var dir = AppContext.BaseDirectory;
        // The server subfolder is checked before the application folder, and the first existing
        // file wins.
        foreach (var candidate in new[]
                 {
                     Path.Combine(dir, "server", "WeldaNorServer.exe"),
                     Path.Combine(dir, "WeldaNorServer.exe")
                 })
        {
            if (File.Exists(candidate)) return candidate;
        }

        // Developing: the server project builds to a neighbouring folder.
        var dev = Path.GetFullPath(Path.Combine(dir,
            @"..\..\..\..\..\WeldaNor.Server\bin\Debug\net10.0-windows\win-x64\WeldaNorServer.exe"));
        // Null when nothing is found. Install then shows an error, Remove falls back to sc delete,
        // and Switch skips the uninstall.
        return File.Exists(dev) ? dev : null;
    }

    /// <summary>Runs the server exe elevated (UAC prompt) and waits for it.</summary>
    private bool RunElevated(string file, string arguments)
    {
        // Cleared first, so only the latest failure is shown.
        ErrorText.Text = "";
        try
        {
            // The runas verb needs UseShellExecute. Declining the UAC prompt throws the
            // Win32Exception caught below.
            var psi = new System.Diagnostics.ProcessStartInfo(file, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            using var process = System.Diagnostics.Process.Start(psi)!;
            // Blocks the UI thread until the elevated process exits.
            process.WaitForExit();
            // Success means exit code 0 only.
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            ErrorText.Text = "Administrator permission was not given.";
            return false;
        }
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        var exe = ServerExe();
        if (exe is null)
        {
            ErrorText.Text = "WeldaNorServer.exe was not found next to WeldaNor.exe. "
                + "Reinstall WeldaNor with the server option.";
            return;
        }

        // The result is ignored here; the refreshed screen and the state check below decide what
        // the user sees.
        RunElevated(exe, "install");
        Refresh(keepError: true);
        // The success notice appears only when sc.exe reports RUNNING after the install.
        if (ServiceState() == "RUNNING")
            Ui.Notify.Success("WeldaNor Server is running. Client PCs can connect now.", "Saved");
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        // Stops, waits three seconds, then starts. The & operator runs each step whatever the
        // previous one returned.
        RunElevated("cmd.exe",
            $"/c sc stop {ServiceName} & timeout /t 3 /nobreak >nul & sc start {ServiceName}");
        Refresh(keepError: true);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!await Ui.Notify.ConfirmAsync("Remove WeldaNor Server",
                "Client PCs will not be able to connect until the service is installed again.", "Remove"))
            return;

        // Without the server exe, the service is stopped and deleted directly with sc.
        var exe = ServerExe();
        if (exe is not null)
            RunElevated(exe, "uninstall");
        else
            RunElevated("cmd.exe", $"/c sc stop {ServiceName} & sc delete {ServiceName}");

        Refresh(keepError: true);
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever pairing code is currently displayed.
        Clipboard.SetText(PairingText.Text);
        Ui.Notify.Info("Pairing code copied.", "WeldaNor");
    }

    private async void NewCode_Click(object sender, RoutedEventArgs e)
    {
        if (!await Ui.Notify.ConfirmAsync("New pairing code",
                "Every client PC must then be set up again with the new code. Use this when a client PC was lost or the code became known.",
                "Make new code"))
            return;

        ServerKey.Reset(_paths);
        // The elevated stop and start run only when a service exists; Restart_Click also
        // refreshes.
        if (ServiceState() != null) Restart_Click(sender, e);
        Refresh();
    }

    /// <summary>Switches between standalone and client/server while keeping every existing record.</summary>
    private async void Switch_Click(object sender, RoutedEventArgs e)
    {
        // True only from Standalone. The button is hidden in Client mode, so false here means
        // Server.
        bool toServer = _config.DeploymentMode == DeploymentMode.Standalone;

        var headline = toServer ? "Switch to Server mode" : "Switch to Standalone";
        var message = toServer
            ? "This PC becomes the server: data stays here, and client PCs can be connected "
              + "after you install the service. WeldaNor restarts."
            : "Client PCs will no longer be able to connect. The data stays on this PC. "
              + "WeldaNor restarts.";

        if (!await Ui.Notify.ConfirmAsync(headline, message, "Switch and restart")) return;

        if (!toServer)
        {
            // Stop serving first so the port is free for the local engine later.
            if (ServiceState() != null)
            {
                // When the exe can't be found, no uninstall runs and the switch goes ahead.
                var exe = ServerExe();
                // A declined prompt or a failed uninstall leaves the service running, so the mode
                // stays Server and the app does not restart.
                if (exe != null && !RunElevated(exe, "uninstall"))
                {
                    // Appends to any message RunElevated left; Trim removes the leading space when
                    // there was none.
                    ErrorText.Text = (ErrorText.Text + " The server service was not removed, so the mode was not changed.").Trim();
                    return;
                }
            }
        }

        // The mode is saved before the restart so the new process starts in it.
        _config.DeploymentMode = toServer ? DeploymentMode.Server : DeploymentMode.Standalone;
        _config.Save(_paths);
        RestartApp();
    }

    private void ClientSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is owned by this page's window, so it opens modal over it.
        var dialog = new FirstRunWindow(_config)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;

        // Saves the dialog's Config object, not _config, and only after the dialog was accepted.
        dialog.Config.Save(_paths);
        RestartApp();
    }

    /// <summary>Restarts WeldaNor so the new mode takes effect.</summary>
    private static void RestartApp()
    {
        var path = Environment.ProcessPath;
        // The two-second timeout lets this instance shut down before cmd's start launches the copy
        // at the quoted process path. The empty quoted pair is start's window title, which lets
        // the path keep its quotes.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
            $"/c timeout /t 2 /nobreak >nul & start \"\" \"{path}\"")
        { CreateNoWindow = true, UseShellExecute = false });

        // The restart relies on this shutdown happening while cmd.exe is still waiting.
        System.Windows.Application.Current.Shutdown();
    }
}
