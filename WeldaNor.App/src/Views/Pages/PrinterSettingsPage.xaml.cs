/*
 * Edits the weighment-slip print profile for the current branch and this machine's name. The
 * constructor fills the fixed choice lists and the printer list, and the Loaded event then runs
 * LoadAsync, which fetches the profile and copies it into the controls. Save and Test do nothing
 * until that load has set _profile, and both build their profile through ReadForm, so a test print
 * uses the form as it stands, saved or not. The selected output mode decides which settings panel
 * is shown and how the cut/feed checkbox is labelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Weighing;
using Wpf.Ui.Controls;

namespace WeldaNor.App.Views.Pages;

/// <summary>
/// Weighment-slip printer settings. Settings are per PC — saved under this machine's name.
/// </summary>
public partial class PrinterSettingsPage : UserControl
{
    /// <summary>
    /// Placeholder entry listed first among the printers; ReadForm turns it back into a null
    /// PrinterName.
    /// </summary>
    private const string DefaultPrinter = "(Windows default printer)";

    private readonly PrintProfileService _svc = App.Services.GetRequiredService<PrintProfileService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Null until LoadAsync finishes; Save_Click and Test_Click return early while it is null.
    /// </summary>
    private PrintProfile? _profile;

    public PrinterSettingsPage()
    {
        InitializeComponent();
        Subtitle.Text = $"How weighment slips print on this PC ({Environment.MachineName}).";
        EOutput.ItemsSource = new[]
        {
            new KeyValuePair<string, string>("GRAPHIC", "Graphic slip (laser / inkjet)"),
            new KeyValuePair<string, string>("TEXT_DOT_MATRIX", "Dot matrix — text"),
            new KeyValuePair<string, string>("TEXT_THERMAL", "Thermal receipt — text"),
        };
        EPaper.ItemsSource = new[]
        {
            new KeyValuePair<string, string>("PRINTER_DEFAULT", "Printer default"),
            new KeyValuePair<string, string>("A4", "A4"),
            new KeyValuePair<string, string>("A5", "A5"),
            new KeyValuePair<string, string>("LETTER", "Letter"),
        };
        ECopies.ItemsSource = new[] { 1, 2, 3, 4, 5 };
        // Widths are strings because EOutput_SelectionChanged compares EChars.Text against these
        // exact values and ReadForm parses the text.
        EChars.ItemsSource = new[] { "32", "42", "48", "80", "96", "136" };
        RefreshPrinters();
        // Loading waits for Loaded, so the selection changes the constructor makes run while
        // IsLoaded is still false.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void RefreshPrinters()
    {
        var sel = EPrinter.SelectedItem as string;
        // For example, installed printers A and B give the list [placeholder, A, B]; a missing
        // current choice C is then added at the end.
        var items = SlipPrinter.InstalledPrinters().Prepend(DefaultPrinter).ToList();
        // Keep the chosen printer selectable even when it is unplugged now.
        if (sel is not null && !items.Contains(sel)) items.Add(sel);
        EPrinter.ItemsSource = items;
        // On the first call nothing is selected yet, so the placeholder is selected.
        EPrinter.SelectedItem = sel ?? DefaultPrinter;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPrinters();

    private async Task LoadAsync()
    {
        _profile = await _svc.GetAsync(_session.BranchId, Environment.MachineName, "WEIGHMENT_SLIP");

        // Keep a saved-but-unplugged printer selectable.
        var items = (List<string>)EPrinter.ItemsSource!;
        if (_profile.PrinterName is not null && !items.Contains(_profile.PrinterName))
            items.Add(_profile.PrinterName);
        // The List is changed in place, which does not notify the ComboBox, so the items are
        // refreshed by hand. This relies on RefreshPrinters having set a List<string>.
        EPrinter.Items.Refresh();
        EPrinter.SelectedItem = _profile.PrinterName ?? DefaultPrinter;

        EOutput.SelectedValue = _profile.Output;
        EPaper.SelectedValue = _profile.Paper;
        ELandscape.IsChecked = _profile.Landscape;
        EPhotos.IsChecked = _profile.IncludePhotos;
        // The width is set after Output, so the saved value replaces any width the output-change
        // handler picked while the profile was applied.
        EChars.Text = _profile.CharsPerLine.ToString(CultureInfo.InvariantCulture);
        ECut.IsChecked = _profile.CutOrFeed;
        ECopies.SelectedItem = _profile.Copies;
        EDialog.IsChecked = _profile.ShowDialog;
        EAuto.IsChecked = _profile.AutoPrint;
        UpdatePanels();
    }

    private void EOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var output = (string?)EOutput.SelectedValue;

        // Switching between the two text modes — move off the other mode's
        // default width.
        if (IsLoaded)
        {
            // Only the other mode's preset widths are replaced: thermal with 80 becomes 48, dot
            // matrix with 42 becomes 80, and a custom width such as 64 is kept.
            if (output == "TEXT_THERMAL" && EChars.Text is "80" or "96" or "136")
                EChars.Text = "48";
            if (output == "TEXT_DOT_MATRIX" && EChars.Text is "32" or "42" or "48")
                EChars.Text = "80";
        }
        UpdatePanels();
    }

    private void UpdatePanels()
    {
        // With no selection the page behaves as in graphic mode.
        var output = (string?)EOutput.SelectedValue ?? "GRAPHIC";
        GraphicPanel.Visibility = output == "GRAPHIC" ? Visibility.Visible : Visibility.Collapsed;
        TextPanel.Visibility = output == "GRAPHIC" ? Visibility.Collapsed : Visibility.Visible;
        ECut.Content = output == "TEXT_THERMAL"
            ? "Cut the paper after each slip"
            : "Form feed to the next slip after printing";
    }

    private PrintProfile ReadForm()
    {
        // Surrounding spaces are allowed, so " 42 " gives 42, while "4.2" or an empty box throws.
        // Save_Click and Test_Click show that error in ErrorText.
        if (!int.TryParse(EChars.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var chars))
            throw new BusinessRuleException("Characters per line: enter a number.");

        var picked = EPrinter.SelectedItem as string;
        // Copying the loaded record keeps the fields the form does not show.
        return _profile! with
        {
            // The placeholder and no selection both give null, which stands for the Windows
            // default printer.
            PrinterName = picked is null or DefaultPrinter ? null : picked,
            Output = (string?)EOutput.SelectedValue ?? "GRAPHIC",
            Paper = (string?)EPaper.SelectedValue ?? "PRINTER_DEFAULT",
            Landscape = ELandscape.IsChecked == true,
            Copies = (ECopies.SelectedItem as int?) ?? 1,
            ShowDialog = EDialog.IsChecked == true,
            AutoPrint = EAuto.IsChecked == true,
            IncludePhotos = EPhotos.IsChecked == true,
            CharsPerLine = chars,
            CutOrFeed = ECut.IsChecked == true,
        };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null) return;
        ErrorText.Text = "";
        try
        {
            await _svc.SaveAsync(_session, Environment.MachineName, ReadForm());
            Notify.Success("Printer settings saved for this PC.");
            // Reloading replaces _profile and the controls with what was stored.
            await LoadAsync();
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null) return;
        ErrorText.Text = "";
        try
        {
            var now = DateTime.UtcNow;
            // Fixed sample visit. The three weights match up: 29770 − 13290 = 16480.
            var sample = new VisitRow(
                0, "GI/TEST/00001", "TS00AB1234", null, "INWARD_PURCHASE", "OPEN", null,
                "Test party (sample slip)", null, "Paddy", 500, "Driver", "TEST", Iso(now.AddMinutes(-30)), null,
                "WB/TEST/00001", "COMPLETED", "GROSS", 29770, Iso(now.AddMinutes(-30)), "AUTO", 13290, Iso(now), "AUTO", 16480,
                null, null, null, null);
            // The profile comes straight from the form, so the settings can be tried before
            // saving.
            await SlipPrinter.PrintAsync(Window.GetWindow(this)!, sample, _session, "Test", false, ReadForm());
            Notify.Success("Test slip sent to the printer.");
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            // Errors that are not business rules are logged before their message is shown.
            Serilog.Log.Error(ex, "Test print failed");
            ErrorText.Text = $"Printing failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The Z is added as literal text and is not a conversion, so this is correct only for UTC
    /// input, as Test_Click passes. InvariantCulture keeps the digits and separators fixed on every
    /// PC.
    /// </summary>
    internal static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
