/*
 * Runs the sign-in dialog. On load it fills the unit list from AuthService, shows the license
 * message and focuses the username box; choosing a unit shows that company's logo. Sign-in checks
 * the unit, the credentials and the license in turn, then calls LoginAsync and reacts to each
 * outcome. On success it starts the UserSession, opens MainWindow and closes itself. The
 * _openingMain flag tells that close apart from the user closing the window, which shuts the
 * application down. Ctrl+Shift+S opens service access, except on client deployments.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using Wpf.Ui.Controls;

namespace WeldaNor.App.Views;

public partial class LoginWindow : FluentWindow
{
    /// <summary>
    /// Resolved when the window is constructed, so App.Services must already be built.
    /// </summary>
    private readonly AuthService _auth = App.Services.GetRequiredService<AuthService>();
    /// <summary>
    /// Set on a successful sign-in so the Closed handler does not shut the application down.
    /// </summary>
    private bool _openingMain;

    public LoginWindow()
    {
        InitializeComponent();

        var version = typeof(App).Assembly.GetName().Version!;
        VersionText.Text = $"v{version.Major}.{version.Minor}.{version.Build}  ·  © 2026 Contoso Labs";

        Loaded += async (_, _) =>
        {
            var branches = await _auth.GetActiveBranchesAsync();
            BranchBox.ItemsSource = branches.Select(b => new BranchItem(b)).ToList();
            // The first unit is preselected when any exist; otherwise nothing is selected and
            // sign-in asks the user to choose a unit.
            BranchBox.SelectedIndex = branches.Count > 0 ? 0 : -1;

            // This check only shows the message; SignIn_Click checks the license again before
            // sending credentials.
            var license = App.Services.GetRequiredService<LicenseService>().Check();
            LicenseText.Text = license.Message;
            UsernameBox.Focus();
        };

        Closed += (_, _) =>
        {
            if (!_openingMain) // closing the login window before signing in ends the app
                System.Windows.Application.Current.Shutdown();
        };

        // Re-measure once the window is rendered so the card is sized to its real content.
        ContentRendered += (_, _) =>
        {
            InvalidateVisual();
            UpdateLayout();
        };
    }

    private async void BranchBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Show the chosen company's logo before signing in.
        if (BranchBox.SelectedItem is not BranchItem item)
        {
            // With no unit selected, the logo is cleared and its box collapsed.
            CustomerLogo.Source = null;
            CustomerLogoBox.Visibility = Visibility.Collapsed;
            return;
        }
        var company = App.Services.GetRequiredService<CompanyService>();
        var logo = await ImageLoader.LoadStoredAsync(await company.GetLogoPathAsync(item.Branch.CompanyId));
        CustomerLogo.Source = logo;
        // The logo box stays collapsed when no logo could be loaded.
        CustomerLogoBox.Visibility = logo is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // Ctrl+Shift+S — the service engineer's log-in.
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // The modifiers must be exactly Ctrl+Shift, so Ctrl+Alt+Shift+S does not match.
        if (e.Key == Key.S && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // Marks the key as handled so the S is not typed into the focused box.
            e.Handled = true;
            // On a client PC service access is opened on the server PC instead.
            if (App.Services.GetRequiredService<AppConfig>().DeploymentMode == DeploymentMode.Client)
            {
                System.Windows.MessageBox.Show(
                    "Service access is opened on the server PC. After that the service engineer can log in from this PC too.",
                    "WeldaNor", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var win = new ServiceAccessWindow { Owner = this };
            if (win.ShowDialog() == true)
                UsernameBox.Focus();
            return;
        }
        // All other keys go through normal handling.
        base.OnPreviewKeyDown(e);
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the password box behaves like the Sign in button, and is ignored while that
        // button is disabled by a running login.
        if (e.Key == Key.Enter && SignInButton.IsEnabled)
            SignIn_Click(sender, e);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";

        if (BranchBox.SelectedItem is not BranchItem item)
        {
            ErrorText.Text = "Please choose a unit.";
            return;
        }
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || PasswordBox.Password.Length == 0)
        {
            ErrorText.Text = "Username and password are required.";
            return;
        }

        var license = App.Services.GetRequiredService<LicenseService>().Check();
        if (!license.AllowsLogin)
        {
            ErrorText.Text = license.Message;
            return;
        }

        // Stays disabled while LoginAsync runs, which also blocks Enter in the password box. The
        // finally block re-enables it on every path.
        SignInButton.IsEnabled = false;
        try
        {
            var result = await _auth.LoginAsync(UsernameBox.Text, PasswordBox.Password, item.Branch.BranchId);
            switch (result.Outcome)
            {
                case LoginOutcome.Success:
                    App.Services.GetRequiredService<UserSession>().Start(result.Session!);
                    _openingMain = true;
                    // MainWindow is shown before this window closes, and the flag is set first, so
                    // the app keeps a window and the Closed handler leaves it running.
                    new MainWindow().Show();
                    Close();
                    break;

                case LoginOutcome.MustChangePassword:
                    // Passes the password just entered as the current one. The password box is
                    // cleared afterwards whatever the dialog returns.
                    var win = new ChangePasswordWindow(result.UserId!.Value, PasswordBox.Password) { Owner = this };
                    if (win.ShowDialog() == true)
                        ErrorText.Text = "Password changed. Please sign in with your new password.";
                    PasswordBox.Clear();
                    break;

                case LoginOutcome.Locked:
                    // The lock time is shown in local 12-hour form, for example 02:30 PM.
                    ErrorText.Text = $"Too many wrong attempts. Account locked until {result.LockedUntilUtc!.Value.ToLocalTime():hh:mm tt}.";
                    break;

                case LoginOutcome.Disabled:
                    ErrorText.Text = "This user account is disabled. Contact your administrator.";
                    break;

                case LoginOutcome.NoBranchAccess:
                    ErrorText.Text = "You do not have access to this unit.";
                    break;

                // Any other outcome, including wrong credentials, gets the generic message and
                // clears the password.
                default:
                    ErrorText.Text = "Invalid username or password.";
                    PasswordBox.Clear();
                    break;
            }
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private sealed record BranchItem(WeldaNor.Services.Core.BranchOption Branch)
    {
        /// <summary>
        /// Text of the form "Name (Code) — CompanyName" for one unit option.
        /// </summary>
        public string Display => $"{Branch.Name} ({Branch.Code}) — {Branch.CompanyName}";
    }
}
