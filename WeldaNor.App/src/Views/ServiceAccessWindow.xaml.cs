/*
 * Unlocks service access in two steps: the constructor shows a fresh challenge code, and Verify
 * turns the typed response into a grant held in _grant. Only after a successful verify is the
 * login panel enabled. Create then hands that grant to the user admin service to create or reset
 * the service login. Rejections from either service arrive as BusinessRuleException and show in
 * ErrorText.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Licensing;

namespace WeldaNor.App.Views;

/// Service-only access: must verify the one-time code first.
public partial class ServiceAccessWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ServiceAccessService _access =
        App.Services.GetRequiredService<ServiceAccessService>();
    /// <summary>
    /// Null until Verify succeeds; Create_Click does nothing while it is null.
    /// </summary>
    private ServiceAccessGrant? _grant;

    public ServiceAccessWindow()
    {
        InitializeComponent();
        // The challenge shown here is what Copy_Click puts on the clipboard.
        CodeBox.Text = _access.NewChallenge();
        Serilog.Log.Information("Service access code generated");
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(CodeBox.Text);

    private void Verify_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            _grant = _access.Verify(ResponseBox.Text);
            LoginPanel.IsEnabled = true;
            // Locking the response box and button means a second verify cannot replace the grant
            // already held.
            VerifyButton.IsEnabled = ResponseBox.IsEnabled = false;
            ErrorText.Foreground = (Brush)FindResource("BrandBrush");
            ErrorText.Text = "Verified. Create or reset the service login below.";
            Serilog.Log.Information("Service access verified");
            Pass1.Focus();
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
            Serilog.Log.Warning("Service access rejected: {Reason}", ex.Message);
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_grant is null) return;
        ErrorText.Text = "";
        // Resets ErrorText to the red error brush, because a successful verify left it in the
        // brand colour.
        ErrorText.Foreground = new SolidColorBrush(Color.FromRgb(0xB3, 0x26, 0x1E));
        if (Pass1.Password != Pass2.Password)
        {
            ErrorText.Text = "The passwords do not match.";
            return;
        }
        try
        {
            var users = App.Services.GetRequiredService<UserAdminService>();
            // The grant from Verify is passed along with the entered user details.
            await users.CreateOrResetServiceUserAsync(
                _grant, UserBox.Text, NameBox.Text, Pass1.Password);

            MessageBox.Show(
                $"Service login '{UserBox.Text.Trim()}' is ready. Sign in with it to open the " +
                "hardware settings.",
                "WeldaNor", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the dialog and reports success to the caller.
            DialogResult = true;
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
        }
    }
}
