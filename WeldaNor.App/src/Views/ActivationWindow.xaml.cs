/*
 * Activates the product in one of three ways: an online request that is polled until the server
 * approves or rejects it, a demo key fetched from the server, or a key pasted or loaded from a
 * file. Each way ends in LicenseService.Activate, and a Valid result sets DialogResult to true,
 * which closes the dialog. The activation client persists the pending online request, so the
 * constructor reloads it and polling resumes across sessions. The poll timer, the pending request
 * and a busy flag are shared by the timer tick, the buttons and CheckAsync.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using Wpf.Ui.Controls;
using WeldaNor.App.Ui;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using TextBox = Wpf.Ui.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace WeldaNor.App.Views;

public partial class ActivationWindow : FluentWindow
{
    private readonly LicenseService _license = App.Services.GetRequiredService<LicenseService>();
    private readonly OnlineActivationClient _online = new(App.Services.GetRequiredService<AppPaths>());
    /// <summary>
    /// PollEvery is static, so it is initialized before any instance field and the timer gets its
    /// 20-second interval even though PollEvery is declared later.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _poll = new() { Interval = PollEvery };
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(20);
    private PendingActivation? _pending;
    /// <summary>
    /// Set while a server check is in flight, so a timer tick, the manual check button and the
    /// immediate check from ShowWaiting cannot overlap across awaits.
    /// </summary>
    private bool _checking;

    public ActivationWindow(LicenseState current)
    {
        InitializeComponent();
        StatusText.Text = current.Message;
        ProductIdBox.Text = _license.GetProductId();
        VendorLine.Text = $"{Vendor.Company}, {Vendor.Address} · {Vendor.Phone} · {Vendor.Email}";
        _poll.Tick += async (_, _) => await CheckAsync(quiet: true);
        // Stopping the timer on close keeps later ticks from calling the server for a window that
        // is gone.
        Closed += (_, _) => _poll.Stop();
        // The demo is offered only when the current state holds no license.
        if (current.License is not null)
            DemoButton.Visibility = Visibility.Collapsed;

        // A request already waiting from an earlier session — keep checking it.
        _pending = _online.LoadPending();
        if (_pending is not null)
            ShowWaiting();
    }

    // ---------------------------------------------------------------- online request

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        ResultText.Text = "";
        if (MillBox.Text.Trim().Length < 3) { ShowError("Enter the rice mill name."); return; }
        // Only digits are counted, so spaces, dashes or a country prefix are allowed; for example
        // (080) 1234-5678 has 11 digits and passes.
        if (PhoneBox.Text.Count(char.IsDigit) < 10) { ShowError("Enter a 10-digit mobile number."); return; }

        // The button is disabled during the await so a second click cannot send a duplicate
        // request, and the finally block re-enables it after success or error.
        SendButton.IsEnabled = false;
        try
        {
            var form = new ActivationRequestForm(MillBox.Text, Blank(ContactBox.Text), PhoneBox.Text, Blank(PlaceBox.Text), Blank(GstinBox.Text), Blank(NotesBox.Text));
            _pending = await _online.SendAsync(ProductIdBox.Text, form);
            Log.Information("Online activation request {Id} sent", _pending.RequestId);
            ShowWaiting();
        }
        catch (WeldaNor.Domain.BusinessRuleException ex) { ShowError(ex.Message); }
        finally { SendButton.IsEnabled = true; }
    }

    private async void Demo_Click(object sender, RoutedEventArgs e)
    {
        ResultText.Text = "";
        if (MillBox.Text.Trim().Length < 3) { ShowError("Enter the rice mill name."); return; }
        if (PhoneBox.Text.Count(char.IsDigit) < 10) { ShowError("Enter a 10-digit mobile number."); return; }

        DemoButton.IsEnabled = SendButton.IsEnabled = false;
        try
        {
            var form = new ActivationRequestForm(MillBox.Text, Blank(ContactBox.Text), PhoneBox.Text, Blank(PlaceBox.Text), Blank(GstinBox.Text), Blank(NotesBox.Text));
            var key = await _online.StartDemoAsync(ProductIdBox.Text, form);
            // The demo key goes through the same local activation as any other key, and the window
            // closes only if the result is Valid.
            var result = _license.Activate(key);
            Log.Information("Demo activation: {Status}", result.Status);
            if (result.Status != LicenseStatus.Valid)
            {
                ShowError(result.Message);
                return;
            }

            MessageBox.Show(result.Message + "\n\nTo continue after the demo, open Activate from the Home page and send the activation request.",
                "WeldaNor demo started", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (WeldaNor.Domain.BusinessRuleException ex) { ShowError(ex.Message); }
        finally { DemoButton.IsEnabled = SendButton.IsEnabled = true; }
    }

    /// <summary>
    /// An optional field becomes null when it is empty or whitespace-only; otherwise it is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Request sent — show the waiting panel and poll every 20 seconds.</summary>
    private void ShowWaiting()
    {
        OnlineForm.Visibility = Visibility.Collapsed;
        WaitPanel.Visibility = Visibility.Visible;
        WaitProgress.Visibility = Visibility.Visible;
        // Callers assign _pending before calling this, which is why the null-forgiving operator is
        // used.
        WaitTitle.Text = $"Request #{_pending!.RequestId} sent for {_pending.MillName}";
        WaitText.Text = $"Waiting for {Vendor.Company} to approve. This window checks every 20 seconds and activates WeldaNor as soon as it is approved. You can also close WeldaNor — the request is remembered and checked again next time.";
        _poll.Start();
        // Fires one check at once without awaiting it, so the first answer does not wait for the
        // first 20-second tick.
        _ = CheckAsync(quiet: true);
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e) => await CheckAsync(quiet: false);

    /// <summary>Ask the server once. Quiet during background polling — a network hiccup must not surface as an error box every 20 seconds.</summary>
    private async Task CheckAsync(bool quiet)
    {
        if (_pending is null || _checking) return;
        _checking = true;
        try
        {
            var reply = await _online.CheckAsync(_pending);
            switch (reply.Status)
            {
                case OnlineActivationStatus.Approved:
                    // Polling stops before activating. The stored request is cleared only if the
                    // key activates as Valid; otherwise the error is shown and the request stays
                    // stored.
                    _poll.Stop();
                    var result = _license.Activate(reply.Key ?? "");
                    Log.Information("Online activation {Id}: {Status}", _pending.RequestId, result.Status);
                    if (result.Status == LicenseStatus.Valid)
                    {
                        _online.ClearPending();
                        MessageBox.Show(result.Message, "WeldaNor activated", MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                    }
                    else ShowError(result.Message);
                    break;

                case OnlineActivationStatus.Rejected:
                    _poll.Stop();
                    _online.ClearPending();
                    // The waiting panel stays open and shows the server's reason in place of the
                    // progress indicator.
                    WaitProgress.Visibility = Visibility.Collapsed;
                    WaitTitle.Text = $"Request #{_pending.RequestId} was not approved";
                    WaitText.Text = reply.Message ?? "";
                    break;

                case OnlineActivationStatus.NotFound:
                    _poll.Stop();
                    _online.ClearPending();
                    // Resets to the request form first so the user can send the request again.
                    NewRequest_Click(this, new RoutedEventArgs());
                    ShowError(reply.Message ?? "The request was not found. Please send it again.");
                    break;

                default: // Pending
                    // Only a manual check gives feedback; background polls just refresh the
                    // last-checked time.
                    if (!quiet) Ui.Notify.Info("Not approved yet. Checked just now.");
                    WaitText.Text = $"Waiting for {Vendor.Company} to approve (last checked {DateTime.Now:hh:mm:ss tt}). WeldaNor activates as soon as it is approved.";
                    ResultText.Text = "";
                    break;
            }
        }
        catch (WeldaNor.Domain.BusinessRuleException ex)
        {
            // A manual check shows the error, while a quiet poll writes it into the waiting text
            // and keeps polling, because the timer is not stopped here.
            if (!quiet) ShowError(ex.Message);
            else WaitText.Text = ex.Message;
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Drops the current request both in memory and in the persisted store, so it is not resumed at
    /// the next start, and shows the form again.
    /// </summary>
    private void NewRequest_Click(object sender, RoutedEventArgs e)
    {
        _poll.Stop();
        _online.ClearPending();
        _pending = null;
        WaitPanel.Visibility = Visibility.Collapsed;
        OnlineForm.Visibility = Visibility.Visible;
    }

    // ---------------------------------------------------------------- copy to send

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(ProductIdBox.Text);
        // Uses the brand brush, replacing the error colour that ShowError may have set.
        ResultText.Foreground = (System.Windows.Media.Brush)FindResource("BrandBrush");
        ResultText.Text = $"Product ID copied. Send it to {Vendor.Company}.";
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        // Only digits survive, so a formatted number such as +1 (555) 010 becomes 1555010 for the
        // wa.me path.
        var phone = new string($"+{Vendor.Phone}".Where(char.IsDigit).ToArray());
        // The message is URI-escaped so its newlines and the product ID survive in the query
        // string.
        var text = Uri.EscapeDataString($"WeldaNor activation request\nPC: {Environment.MachineName}\n\n{ProductIdBox.Text}");
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://wa.me/{phone}?text={text}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WhatsApp link");
            // If no handler can open the link, the product ID is copied instead so the user can
            // send it by hand.
            Copy_Click(sender, e);
        }
    }

    // ---------------------------------------------------------------- activate

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        // The key box is replaced only when the clipboard actually holds text.
        if (System.Windows.Clipboard.ContainsText())
            KeyBox.Text = System.Windows.Clipboard.GetText();
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "WeldaNor key (*.lic;*.txt)|*.lic;*.txt|All files (*.*)|*.*" };
        // The whole file becomes the key text, and surrounding whitespace is trimmed later in
        // Activate_Click.
        if (dialog.ShowDialog(this) == true)
            KeyBox.Text = System.IO.File.ReadAllText(dialog.FileName);
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowError("Please paste the activation key.");
            return;
        }
        var key = KeyBox.Text.Trim();
        // A quick shape check before activation: the key must start with RSKEY1- and contain a
        // dot, which catches partial copies with a specific message.
        if (!key.StartsWith("RSKEY1-", StringComparison.Ordinal) || !key.Contains('.'))
        {
            ShowError("This is not a complete WeldaNor key (it starts with RSKEY1- and has two parts). Copy the whole message again.");
            return;
        }

        var result = _license.Activate(key);
        Log.Information("Activation attempt: {Status}", result.Status);
        if (result.Status == LicenseStatus.Valid)
        {
            // Manual activation ends any waiting online request on this PC.
            _online.ClearPending();
            MessageBox.Show(result.Message, "WeldaNor activated", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        else
        {
            ShowError(result.Message);
        }
    }

    private void ShowError(string message)
    {
        // This fixed colour marks errors, and Copy_Click switches the text back to the brand
        // brush.
        ResultText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB3, 0x26, 0x1E));
        ResultText.Text = message;
    }

    /// <summary>
    /// False tells the caller that the window closed without activation.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
