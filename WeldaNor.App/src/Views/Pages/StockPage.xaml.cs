/*
 * Runs the stock screen: a balance summary, an item ledger for a chosen item, godown and period,
 * and a form for entering or cancelling opening stock. The constructor hides the form from
 * sessions without STOCK.OPENING, sets the ledger period and wires quick-add on the form's combos;
 * once Loaded, InitAsync fills the lookups, loads both grids and resets the form. The _editing
 * field links grid selection, Save and Cancel: Save sends its Id and RowVersion, or zeros when it
 * is null. After each save or cancel the grids are reloaded and the form is reset.
 */
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataGrid = System.Windows.Controls.DataGrid;

namespace WeldaNor.App.Views.Pages;

/// <summary>Stock — the summary and item ledger come from the stock book; godown-in-charge may enter
/// opening stock (pre-go-live stock by item / variety / lot).</summary>
public partial class StockPage : UserControl
{
    private readonly StockService _svc = App.Services.GetRequiredService<StockService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Null means Save creates a new entry; NewEntry sets it back to null.
    /// </summary>
    private OpeningStockRow? _editing;                       // the opening entry open in the form, if any

    public StockPage()
    {
        InitializeComponent();
        if (!_session.Has("STOCK.OPENING"))        // godown-in-charge stocks; others only look
        {
            // Setting the column width to 0 as well as collapsing the card lets the grids use the
            // freed space; later handlers check this visibility too.
            FormCard.Visibility = Visibility.Collapsed;
            FormColumn.Width = new GridLength(0);
        }
        // Goes back Day - 1 days to the first of the month, e.g. on the 17th it subtracts 16 days.
        LFrom.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        LTo.SelectedDate = DateTime.Today;
        // The new record is not in the combo's list until the lookups are reloaded, so the reload
        // must finish before the new Id is selected.
        MasterQuickAdd.Attach(EGodown, "godowns", async saved => { await LoadLookupsAsync(); EGodown.SelectedValue = saved.Id; });
        MasterQuickAdd.Attach(EItem, "items", async saved => { await LoadLookupsAsync(); EItem.SelectedValue = saved.Id; });
        MasterQuickAdd.Attach(EVariety, "varieties", async saved => { await LoadLookupsAsync(); EVariety.SelectedValue = saved.Id; });
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            await LoadLookupsAsync();
            await ReloadAsync();
            NewEntry();
        }
        catch (Exception ex)
        {
            // Any exception here is logged and shown, not only business-rule ones.
            Serilog.Log.Error(ex, "Stock page init");
            Notify.Error(ex.Message, "Please check");
        }
    }

    // ----- lookups -----

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private async Task<List<LookupItem>> ActiveLookupAsync(string key) =>
        (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive).ToList();

    private async Task LoadLookupsAsync()
    {
        var godowns = await ActiveLookupAsync("godowns");
        var items = await ActiveLookupAsync("items");
        var varieties = await ActiveLookupAsync("varieties");

        EGodown.ItemsSource = godowns;
        EItem.ItemsSource = items;
        // The Id-0 "—" entry stands for no variety; Save turns 0 into null.
        EVariety.ItemsSource = varieties.Prepend(new LookupItem(0, "—", IsActive: true)).ToList();

        LItem.ItemsSource = items;
        // The Id-0 "All godowns" entry is mapped to a null godown filter in ShowLedgerAsync.
        LGodown.ItemsSource = godowns.Prepend(new LookupItem(0, "All godowns", IsActive: true)).ToList();
        // The value is boxed as long (0L) because the handlers test SelectedValue with "is long".
        // ??= keeps the user's choice when lookups are reloaded.
        LGodown.SelectedValue ??= 0L;
        // Stays null when there are no items, so ShowLedgerAsync then does nothing.
        LItem.SelectedValue ??= items.FirstOrDefault()?.Id;
    }

    // ----- stock book -----

    private async Task ReloadAsync()
    {
        // Zero balances are left out; ByLot decides whether rows are split per lot.
        var rows = await _svc.BalancesAsync(_session, ByLot.IsChecked == true, includeZero: false);
        SummaryGrid.ItemsSource = rows;
        LotColumn.Visibility = ByLot.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Groups by item name across godowns and lots, e.g. two lines of 10.50 and 4.25 qtl for
        // one item give "Item: 14.75 qtl (… bags)"; item groups are separated by five spaces.
        SummaryTotal.Text = string.Join("     ", rows.GroupBy(r => r.ItemName)
            .Select(g => $"{g.Key}: {g.Sum(r => r.Quintals):#,##0.00} qtl ({g.Sum(r => r.Bags):#,##0} bags)"));

        OpeningGrid.ItemsSource = (await _svc.ListOpeningAsync(_session)).Select(o => new OpeningItem(o)).ToList();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Skips calls made before the page is loaded, when the lookups and grids are not yet set.
        if (IsLoaded) await ReloadAsync();
    }

    /// <summary>Drilling into a stock line shows its ledger — the stock movements of that item, variety
    /// and lot (selecting an opening entry just loads it into the form).</summary>
    private async void SummaryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SummaryGrid.SelectedItem is not StockBalance balance) return;
        // Copies the line's item and godown into the ledger filters, then narrows the ledger to
        // the line's variety and lot.
        LItem.SelectedValue = balance.ItemId;
        LGodown.SelectedValue = balance.GodownId;
        Tabs.SelectedItem = LedgerTab;
        await ShowLedgerAsync(balance.VarietyId, balance.BatchId);
    }

    // ----- item ledger -----

    public sealed record LedgerItem(StockLedgerRow Row)
    {
        public string DateText => Fmt.Date(Row.Date);
        /// <summary>
        /// Zero is shown blank, so each ledger row shows only its in or its out side.
        /// </summary>
        public string InText => Row.InKg == 0 ? "" : Row.InKg.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture);
        public string OutText => Row.OutKg == 0 ? "" : Row.OutKg.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    private async void ShowLedger_Click(object sender, RoutedEventArgs e) =>
        await ShowLedgerAsync(null, null);

    private async Task ShowLedgerAsync(long? varietyId, long? batchId)
    {
        if (LItem.SelectedValue is not long itemId) return;
        // A missing or 0 godown (the "All godowns" entry) means no godown filter.
        long? godown = LGodown.SelectedValue is long g && g > 0 ? g : null;
        // A cleared date picker falls back to today.
        var rows = await _svc.LedgerAsync(_session, itemId, varietyId, godown, batchId,
            DateOnly.FromDateTime(LFrom.SelectedDate ?? DateTime.Today), DateOnly.FromDateTime(LTo.SelectedDate ?? DateTime.Today));
        LedgerGrid.ItemsSource = rows.Select(r => new LedgerItem(r)).ToList();
    }

    // ----- opening stock entry -----

    private void NewEntry()
    {
        _editing = null;
        FormTitle.Text = "Opening stock — new entry";
        Form.IsEnabled = true;
        SaveButton.IsEnabled = true;
        CancelEntryButton.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        // Preselects the first godown and item; this stays null if a list is empty or not yet
        // loaded.
        EGodown.SelectedValue = (EGodown.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id;
        EItem.SelectedValue = (EItem.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id;
        // Selects the "—" placeholder, i.e. no variety.
        EVariety.SelectedValue = 0L;
        EBags.Text = EKg.Text = ERate.Text = ERemarks.Text = "";
    }

    private void OpeningGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared (Clear_Click and Save set it to null) or when the
        // form is hidden from this session.
        if (OpeningGrid.SelectedItem is not OpeningItem { Row: var r } || FormCard.Visibility != Visibility.Visible) return;
        _editing = r;
        // Any status other than POSTED is treated as cancelled, and the form is disabled so the
        // entry is read-only.
        var posted = r.Status == "POSTED";
        FormTitle.Text = "Opening stock " + r.EntryNo + (posted ? "" : " (cancelled)");
        Form.IsEnabled = posted;
        CancelEntryButton.Visibility = posted ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = "";
        EGodown.SelectedValue = r.GodownId;
        EItem.SelectedValue = r.ItemId;
        EVariety.SelectedValue = r.VarietyId ?? 0L;
        EBags.Text = r.Bags.ToString(Inv);
        EKg.Text = r.Kg.ToString("0.###", Inv);
        // A zero rate is shown blank; Dec reads blank back as 0, so it round-trips.
        ERate.Text = r.RatePerQtl == 0 ? "" : r.RatePerQtl.ToString("0.##", Inv);
        ERemarks.Text = r.Remarks ?? "";
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection lets a later click on the same row raise SelectionChanged again.
        OpeningGrid.SelectedItem = null;
        NewEntry();
    }

    private static decimal Dec(TextBox box, string label)
    {
        // Commas are removed and invariant culture is used, so "1,234.5" parses to 1234.5; blank
        // gives 0 and text like "abc" throws with the label for Save_Click to show.
        var raw = box.Text.Trim().Replace(",", "");
        if (raw.Length == 0) return 0m;
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                              System.Globalization.CultureInfo.InvariantCulture, out var v))
            throw new BusinessRuleException(label + ": enter a number.");
        return v;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            var bags = 0;
            // Blank bags count as 0; any other text must parse as a whole number.
            if (EBags.Text.Trim().Length > 0 &&
                !int.TryParse(EBags.Text.Trim(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out bags))
                throw new BusinessRuleException("Bags: enter a whole number.");
            if (EGodown.SelectedValue is not long godownId) throw new BusinessRuleException("Select the godown (F2 to add one).");
            if (EItem.SelectedValue is not long itemId) throw new BusinessRuleException("Select the item.");

            // Dec runs while the arguments are built, so a bad quantity or rate throws here,
            // inside the try block.
            var input = new OpeningStockInput(
                _editing?.Id ?? 0,
                _editing?.RowVersion ?? 0,
                godownId,
                itemId,
                EVariety.SelectedValue is long v && v > 0 ? v : null,
                bags,
                Dec(EKg, "Quantity"),
                Dec(ERate, "Rate"),
                ERemarks.Text);

            // Only BusinessRuleException is caught below and shown in ErrorText.
            await _svc.SaveOpeningAsync(_session, input);
            Notify.Success("Opening stock saved.", "Saved");
            await ReloadAsync();
            // Deselecting before NewEntry stops the saved row from being reloaded into the form.
            OpeningGrid.SelectedItem = null;
            NewEntry();
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private async void CancelEntry_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless an entry is loaded in the form.
        if (_editing is not { } row) return;
        var dialog = new PromptWindow("Cancel opening stock",
            $"Entry {row.EntryNo} ({row.ItemName}, {row.Kg:#,##0.###} kg) will be removed from stock.",
            "Cancel entry") { Owner = Window.GetWindow(this) };
        // Closing or dismissing the prompt leaves the entry unchanged.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The reason typed in the prompt is passed to the service with the entry Id.
            await _svc.CancelOpeningAsync(_session, row.Id, dialog.Reason);
            Notify.Success($"Entry {row.EntryNo} cancelled.", "Saved");
            await ReloadAsync();
            NewEntry();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
    }

    public sealed record OpeningItem(OpeningStockRow Row)
    {
        public string DateText => Fmt.Date(Row.EntryDate);
        /// <summary>
        /// POSTED rows show a blank status; every other status shows "Cancelled".
        /// </summary>
        public string StatusText => Row.Status == "POSTED" ? "" : "Cancelled";
    }

    /// <summary>Esc on the page clears the opening-stock form, unless a drop-down is open or the
    /// form is out of reach.</summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Esc in an open drop-down closes it instead.
        if (e.OriginalSource is ComboBox cb && cb.IsDropDownOpen) return;
        // IsVisible is also false while the page itself is not shown; marking the key handled
        // stops further processing of this Esc.
        if (FormCard.IsVisible) { Clear_Click(sender, e); e.Handled = true; }
    }
}
