/*
 * Shows the version, vendor contact details, this PC's name, the deployment mode and the current
 * license holder and expiry, all read once when the window is built. Contact rows are added in
 * code, and each one opens its link through the shell. The copy button puts the displayed values
 * into one text block for sending to support.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Controls;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.App.Ui;

namespace WeldaNor.App.Views;

public partial class AboutWindow : FluentWindow
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + Vendor.Version + "  ·  Rice Mill ERP · by SelreVan";

        CompanyRun.Text = Vendor.Company;
        ContactCompany.Text = Vendor.Company;
        ContactAddress.Text = Vendor.Address;
        MachineText.Text = Environment.MachineName;
        // Mode and license lookups share one guard: if either throws, the warning is logged and
        // only the customer field is reset to a dash, so the window still opens.
        try
        {
            ModeText.Text = App.Services.GetRequiredService<AppConfig>().DeploymentMode.ToString();
            var state = App.Services.GetRequiredService<LicenseService>().Check();
            LicCustomer.Text = state.License?.CustomerName ?? "Not activated";
            LicExpiry.Text = state.License is { } l ? l.ExpiresOn.ToString("dd-MM-yyyy") : "—";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "About: license details");
            LicCustomer.Text = "—";
        }

        AddContact("Phone", "+91 98765 43210", "tel:+91 98765 43210");
        AddContact("WhatsApp", "919876543210", "https://wa.me/919876543210");
        // This runs after the license block because the mail subject embeds whatever the customer
        // field ended up showing, escaped for use in a URI.
        AddContact("Email", Vendor.Email, "mailto:" + Vendor.Email + "?subject=WeldaNor support — " + Uri.EscapeDataString(LicCustomer.Text));
        var web = Vendor.Website;
        AddContact("Website", web, web.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? web : "https://" + web);
    }

    private void AddContact(string label, string value, string link)
    {
        // A blank value adds no row at all, so empty vendor fields drop out of the list.
        if (string.IsNullOrWhiteSpace(value)) return;
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label,
            Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        var linkButton = new HyperlinkButton { Content = value, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
        linkButton.Click += (_, _) => Open(link);
        System.Windows.Controls.Grid.SetColumn(linkButton, 1);
        grid.Children.Add(linkButton);
        ContactRows.Children.Add(grid);
    }

    private static void Open(string link)
    {
        // Shell execution lets the system pick the handler for tel:, mailto: or web links; a
        // failure is only logged.
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warning(ex, "Could not open {Link}", link); }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText($"WeldaNor {Vendor.Version}\nLicensed to: {LicCustomer.Text}\nValid until: {LicExpiry.Text}\nMode: {ModeText.Text}\nPC: {MachineText.Text}");
        Notify.Info("Details copied. Paste them in WhatsApp or email.");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
