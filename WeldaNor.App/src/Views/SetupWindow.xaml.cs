/*
 * Gathers company, branch, financial-year and first-admin details and submits them together as one
 * InitialSetupRequest to SetupService. Local checks run first: the two passwords must match and a
 * start date must be chosen. Business-rule failures from the service are shown in ErrorText, and
 * success closes the dialog with DialogResult true.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Domain;
using WeldaNor.Services.Core;

namespace WeldaNor.App.Views;

/// First-run setup wizard, shown when the database has no company.
public partial class SetupWindow : Wpf.Ui.Controls.FluentWindow
{
    public SetupWindow()
    {
        InitializeComponent();
        // Indian financial year defaults to start on 1 April.
        var year = DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1;
        // In March the default start is April of the previous calendar year; from April on, it is
        // the current one.
        FyStart.SelectedDate = new DateTime(year, 4, 1);
        CompanyName.Focus();
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (AdminPassword.Password != AdminPassword2.Password)
        {
            ErrorText.Text = "The two passwords do not match.";
            return;
        }
        // Binds the chosen date to start, or stops if none is picked.
        if (FyStart.SelectedDate is not { } start)
        {
            ErrorText.Text = "Please choose the financial year start date.";
            return;
        }

        // DateOnly.FromDateTime keeps only the date part of the picker value.
        var request = new InitialSetupRequest(
            CompanyName.Text, Gstin.Text, Address.Text, Phone.Text,
            BranchCode.Text, BranchName.Text,
            DateOnly.FromDateTime(start),
            AdminUsername.Text, AdminFullName.Text, AdminPassword.Password);

        // Disabled while the setup runs to block double submits; the finally block re-enables it
        // on either outcome.
        FinishButton.IsEnabled = false;
        try
        {
            var setup = App.Services.GetRequiredService<SetupService>();
            await setup.RunAsync(request);
            Serilog.Log.Information("Initial setup completed for {Company}", request.CompanyName);
            DialogResult = true;
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            FinishButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
