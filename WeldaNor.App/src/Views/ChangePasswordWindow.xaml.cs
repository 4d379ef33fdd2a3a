/*
 * Lets a user set a new password through AuthService. When the caller supplies the current
 * password, the current-password field is hidden and that value is sent instead. A successful
 * change returns DialogResult true.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using WeldaNor.Services.Core;
using WeldaNor.Domain;

namespace WeldaNor.App.Views;

public partial class ChangePasswordWindow : FluentWindow
{
    private readonly long _userId;
    private readonly string? _knownCurrentPassword;

    /// <summary>knownCurrentPassword — for the forced change right after a username-only sign-in.</summary>
    public ChangePasswordWindow(long userId, string? knownCurrentPassword = null)
    {
        InitializeComponent();
        _userId = userId;
        _knownCurrentPassword = knownCurrentPassword;
        if (knownCurrentPassword is not null)
        {
            CurrentPanel.Visibility = Visibility.Collapsed;
            Intro.Text = "You must set a new password before continuing. " + Intro.Text;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // A mismatch is caught here before any service call; the service reports its other rules
        // as BusinessRuleException messages.
        if (NewBox.Password != ConfirmBox.Password)
        {
            ErrorText.Text = "The new passwords do not match.";
            return;
        }
        try
        {
            var auth = App.Services.GetRequiredService<AuthService>();
            // A supplied current password takes precedence over anything typed in the hidden
            // current-password box.
            await auth.ChangePasswordAsync(_userId, _knownCurrentPassword ?? CurrentBox.Password, NewBox.Password);
            DialogResult = true;
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
