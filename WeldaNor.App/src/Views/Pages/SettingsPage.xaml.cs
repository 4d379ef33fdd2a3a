using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

using WeldaNor.Services.Core;

namespace WeldaNor.App.Views.Pages;

/// <summary>
/// A menu of the rarely-changed setup screens. Each page keeps its own permission and only
/// shows the sections the signed-in user is allowed to open.
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>One entry in the settings menu.</summary>
    private sealed record Section(string Title, string Permission, Func<UserControl> Create);

    // Each page is only built when the user opens its section.
    public SettingsPage(MainWindow main)
    {
        InitializeComponent();

        var session = App.Services.GetRequiredService<UserSession>().Require();

        // These permission strings must match the ones in HasAnySection. List order is menu order.
        var sections = new List<Section>
        {
            new("Company & units", "COMPANY.EDIT", () => new CompanyPage(main)),
            new("Purchase defaults", "PURCHASE.SETUP", () => new PurchaseSettingsPage()),
            new("Weighbridge setup", "WEIGHBRIDGE.SETUP", () => new WeighbridgeSetupPage()),
            new("Camera settings", "CAMERA.SETUP", () => new CameraSettingsPage()),
            new("Printer settings", "PRINTER.SETUP", () => new PrinterSettingsPage()),
            new("Server & clients", "SERVER.SETUP", () => new ServerSettingsPage()),
        };

        // Permissions are checked once, when this page is built, so a change in rights shows only
        // after the page is created again.
        foreach (var section in sections.Where(s => session.Has(s.Permission)))
            SectionList.Items.Add(new ListBoxItem
            {
                Content = section.Title,
                Tag = section,
                Padding = new System.Windows.Thickness(10, 8, 10, 8)
            });

        ServiceNote.Visibility = session.IsServiceUser ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Selecting the first item raises SelectionChanged, which builds that page. With no
        // permitted section nothing is selected and the host stays empty.
        if (SectionList.Items.Count > 0) SectionList.SelectedIndex = 0;
    }

    /// <summary>True when the user can open at least one settings section.</summary>
    public static bool HasAnySection(SessionInfo s)
        => s.Has("COMPANY.EDIT")
           || s.Has("PURCHASE.SETUP")
           || s.Has("WEIGHBRIDGE.SETUP")
           || s.Has("CAMERA.SETUP")
           || s.Has("PRINTER.SETUP")
           || s.Has("SERVER.SETUP");

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each selection builds a new page, so a section's unsaved on-screen state is lost when
        // the user switches away.
        if (SectionList.SelectedItem is ListBoxItem { Tag: Section section })
            SectionHost.Content = section.Create();
    }
}
