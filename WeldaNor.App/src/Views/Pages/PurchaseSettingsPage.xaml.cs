/*
 * Shows the purchase defaults in editable boxes and saves them back through PurchaseService. When
 * the page loads, it fills the godown list with active godowns behind a placeholder whose id is 0,
 * then fetches the defaults and formats each number with the invariant culture. Save_Click reads
 * every box through Dec, turns the placeholder back into no godown, and sends one PurchaseDefaults
 * record. BusinessRuleException messages, including Dec's parse errors, appear in ErrorText. Any
 * other failure is logged and shown with an "Unexpected error" prefix.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Purchase;
using Serilog;

namespace WeldaNor.App.Views.Pages;

public partial class PurchaseSettingsPage : UserControl
{
    /// <summary>
    /// Formatting and parsing both use the invariant culture, so a value written on load reads back
    /// the same on save whatever the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private readonly PurchaseService _svc = App.Services.GetRequiredService<PurchaseService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    public PurchaseSettingsPage()
    {
        InitializeComponent();
        EBasis.ItemsSource = new[] { new { Id = "PER_QTL", Name = "Quintal" }, new { Id = "PER_BAG", Name = "Bag" } };

        Loaded += async (_, _) =>
        {
            try
            {
                var godowns = (await App.Services.GetRequiredService<MasterService>().LookupAsync("godowns", _session))
                    .Where(g => g.IsActive).ToList();
                // The placeholder with id 0 lets the user pick no godown. Save_Click maps it back
                // to null.
                EGodown.ItemsSource = godowns.Prepend(new LookupItem(0, "—", true)).ToList();  // 0 = none

                var d = await _svc.GetDefaultsAsync(_session);
                EStd.Text = d.StdMoisturePercent.ToString("0.##", Inv);
                EFactor.Text = d.MoistureFactorKg.ToString("0.###", Inv);
                EBag.Text = d.BagTareKg.ToString("0.###", Inv);
                ETharugu.Text = d.TharuguKg.ToString("0.###", Inv);
                EBasis.SelectedValue = d.TharuguBasis;
                EHamali.Text = d.HamaliPerBag.ToString("0.##", Inv);
                // A zero rate shows as an empty box, and Dec reads an empty box as 0, so saving
                // unchanged keeps the rate at zero.
                ERate.Text = d.RatePerQtl == 0 ? "" : d.RatePerQtl.ToString("0.##", Inv);
                // When GodownId is null, the placeholder with id 0 is selected.
                EGodown.SelectedValue = d.GodownId ?? 0;
            }
            catch (Exception ex) { Log.Error(ex, "Purchase settings load"); Notify.Error(ex.Message); }
        };
    }

    /// <summary>
    /// Trims the text and strips commas before parsing, so " 1,250.5 " becomes 1250.5. An empty box
    /// gives 0. Any other unparsable text throws a BusinessRuleException carrying the box's label.
    /// </summary>
    private static decimal Dec(TextBox box, string label)
    {
        var text = box.Text.Trim().Replace(",", "");
        if (text.Length == 0) return 0;
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, Inv, out var v))
            throw new BusinessRuleException(label + ": enter a number.");
        return v;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            // Only a long above 0 becomes a godown id. The placeholder 0 and no selection both
            // give null.
            long? godownId = EGodown.SelectedValue switch { long id when id > 0 => id, _ => null };
            // The arguments are read in order, so when several boxes are invalid, the message
            // names the first one.
            await _svc.SaveDefaultsAsync(_session, new PurchaseDefaults(
                Dec(EStd, "Standard moisture"), Dec(EFactor, "Moisture deduction"), Dec(EBag, "Bag weight"),
                (string?)EBasis.SelectedValue ?? "PER_QTL", Dec(ETharugu, "Tharugu"), Dec(EHamali, "Hamali"),
                Dec(ERate, "Rate"), godownId));
            Notify.Success("Purchase defaults saved.", "Saved");
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
        catch (Exception ex) { Log.Error(ex, "Purchase defaults save failed"); ErrorText.Text = "Unexpected error: " + ex.Message; }
    }
}
