/*
 * Collects the deployment settings for a fresh install in a dialog and hands them back as an
 * AppConfig. The constructor pre-fills the controls from an existing config or a suggested folder,
 * and Mode_Changed swaps the panels as the mode radio buttons change. Continue validates by mode:
 * client mode connects to the server with TestAsync, while other modes need a fully qualified
 * folder that can be created and written to. Config is replaced and DialogResult set to true only
 * when validation passes; Cancel sets it to false.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Remote;
using Wpf.Ui.Controls;

namespace WeldaNor.App.Views;

/// <summary>
/// Fresh-install welcome: standalone, server, or client served by a server.
/// </summary>
public partial class FirstRunWindow : FluentWindow
{
    /// <summary>
    /// Config passed in, if any; its ClientId and ServerPort carry over into the new config, and
    /// its ClientId is also used for the test connection.
    /// </summary>
    private readonly AppConfig? _existing;

    /// <summary>
    /// The caller reads this after DialogResult is true; until Continue succeeds it stays a default
    /// AppConfig.
    /// </summary>
    public AppConfig Config { get; private set; } = new();

    public FirstRunWindow(AppConfig? existing = null)
    {
        InitializeComponent();
        _existing = existing;

        // A missing or whitespace-only DataRoot falls back to the suggested folder.
        FolderBox.Text = string.IsNullOrWhiteSpace(existing?.DataRoot) ? SuggestFolder() : existing.DataRoot;
        ServerBox.Text = existing?.ServerAddress ?? "";
        PairingBox.Text = existing?.PairingCode ?? "";
        (existing?.DeploymentMode switch
        {
            DeploymentMode.Server => ModeServer,
            DeploymentMode.Client => ModeClient,
            _ => ModeStandalone,
        }).IsChecked = true;
    }

    /// <summary>
    /// Standalone whenever neither the Server nor the Client radio button is checked.
    /// </summary>
    private DeploymentMode Mode =>
        ModeServer.IsChecked == true ? DeploymentMode.Server :
        ModeClient.IsChecked == true ? DeploymentMode.Client : DeploymentMode.Standalone;

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (LocalPanel is null)
            return; // event fired while InitializeComponent is still wiring up
        // Client mode hides the local folder panel and shows the server fields; the server note
        // appears only in Server mode.
        LocalPanel.Visibility = Mode == DeploymentMode.Client ? Visibility.Collapsed : Visibility.Visible;
        ClientPanel.Visibility = Mode == DeploymentMode.Client ? Visibility.Visible : Visibility.Collapsed;
        ServerNote.Visibility = Mode == DeploymentMode.Server ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = "";
    }

    /// <summary>Default folder: WeldaNor_Data at the root of the first ready fixed drive that is not
    /// the drive Windows is running from, else on the system drive.</summary>
    private static string SuggestFolder()
    {
        // "C:\\" is the fallback when GetPathRoot returns null.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // With Windows on C:\ and a ready fixed D:\, the result is D:\WeldaNor_Data; with only
        // C:\, it is C:\WeldaNor_Data. The first match is taken in GetDrives order.
        var drive = DriveInfo.GetDrives()
            .FirstOrDefault(d => d.DriveType == DriveType.Fixed && d.IsReady
                        && !string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase));
        return Path.Combine(drive?.RootDirectory.FullName ?? systemRoot, "WeldaNor_Data");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the WeldaNor data folder" };
        // The chosen folder becomes the parent, so WeldaNor_Data is appended rather than used as
        // picked.
        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = Path.Combine(dialog.FolderName, "WeldaNor_Data");
    }

    /// <summary>
    /// Returns null on success or an error message. Only ServerUnavailableException is turned into
    /// a message.
    /// </summary>
    private async Task<string?> TestAsync()
    {
        var address = ServerBox.Text.Trim();
        var code = RpcCrypto.Normalise(PairingBox.Text);
        if (address.Length == 0)
            return "Enter the server PC's IP address or name.";
        // The length is checked after normalisation, so the 20 characters are counted on the
        // normalised code.
        if (code.Length != 20)
            return "The pairing code has 20 letters / digits (XXXXX-XXXXX-XXXXX-XXXXX).";
        try
        {
            // HelloAsync runs before the encrypted client is built, so an unreachable address
            // fails within the 8-second timeout.
            var transport = new HttpRpcTransport(address, TimeSpan.FromSeconds(8));
            await transport.HelloAsync();
            // "setup" stands in as the client id when there is no existing config.
            var client = new RemoteClient(transport, new RpcCrypto(code), _existing?.ClientId ?? "setup", Environment.MachineName);
            var info = await ((SystemInfoService)RemoteServices.Create(typeof(SystemInfoService), client)).GetAsync();
            TestText.Text = $"✓ Connected to {info.MachineName} (WeldaNor {info.AppVersion}).";
            TestText.Foreground = (System.Windows.Media.Brush)FindResource("BrandBrush");
            return null;
        }
        catch (ServerUnavailableException ex)
        {
            return ex.Message;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        TestText.Text = "Connecting…";
        // Clears the success brush left by an earlier test, so "Connecting…" and later text use
        // the default colour.
        TestText.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        ErrorText.Text = (await TestAsync()) ?? "";
        if (ErrorText.Text.Length > 0)
            TestText.Text = "";
        TestButton.IsEnabled = true;
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var cfg = new AppConfig
        {
            DeploymentMode = Mode,
            ClientId = _existing?.ClientId ?? Guid.NewGuid().ToString("N"),
            ServerPort = _existing?.ServerPort ?? HttpRpcTransport.DefaultPort,
        };

        if (Mode == DeploymentMode.Client)
        {
            // The connection test runs again here, so client settings that were never tested
            // cannot be saved.
            var error = await TestAsync();
            if (error is not null)
            {
                ErrorText.Text = error;
                return;
            }
            cfg.ServerAddress = ServerBox.Text.Trim();
            cfg.PairingCode = RpcCrypto.Normalise(PairingBox.Text);
        }
        else
        {
            var folder = FolderBox.Text.Trim();
            // Relative paths such as "WeldaNor_Data" or "D:data" fail IsPathFullyQualified.
            if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
            {
                ErrorText.Text = "Please enter a full folder path, for example D:\\WeldaNor_Data.";
                return;
            }
            try
            {
                AppPaths.EnsureDataFolders(folder);
                // A throwaway file proves write access beyond merely creating the folders.
                var probe = Path.Combine(folder, ".write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorText.Text = "WeldaNor cannot write to this folder: " + ex.Message;
                return;
            }
            // DataRoot is set only outside client mode, and ServerAddress and PairingCode only in
            // it.
            cfg.DataRoot = folder;
        }

        Config = cfg;
        // Setting DialogResult closes the window opened with ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
