/*
 * Drives a WPF page where paddy receipts and rice deliveries are entered against a selected
 * season, next to the season's totals, the weighed trucks still to be entered and a season setup
 * form. On load it fills the lookups and then the seasons, and a season selection triggers
 * RefreshAsync, which reloads the grids and totals and resets the entry sheet. One form serves
 * both kinds of entry: NewEntry prepares a blank sheet or one seeded from a weighment, ShowDoc
 * fills it from an existing document, and Save_Click sends it through CmrService and then
 * refreshes. The _filling flag silences change handlers while those methods set controls, and
 * _editing holds the shown document, whose Id and RowVersion go back with a save.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Cmr;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Sales;
using Serilog;

namespace WeldaNor.App.Views.Pages;

/// CMR paddy receipts and rice deliveries against a CMR season, with the
/// season totals, the weighed trucks still to be entered and the season setup.
public partial class CmrPage : UserControl
{
    /// <summary>
    /// Parsing and formatting go through the invariant culture, so a typed "1250.5" reads the same
    /// whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly CmrService _svc = App.Services.GetRequiredService<CmrService>();
    private readonly SalesService _sales = App.Services.GetRequiredService<SalesService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    /// <summary>
    /// Resolved once when the page is built; every service call and every Has permission check
    /// below uses this same session.
    /// </summary>
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// The truck picked from the pending grid, which seeds a new receipt; it is null for a
    /// hand-entered weight or an existing document.
    /// </summary>
    private PendingCmrWeighment? _weighment;
    /// <summary>
    /// The document loaded from a grid; null means a new sheet, and a save then sends Id and
    /// RowVersion as 0.
    /// </summary>
    private CmrDocRow? _editing;
    /// <summary>
    /// The season loaded into the setup form; null means a new season, and only then does the rice
    /// type reset the outturn.
    /// </summary>
    private CmrSeason? _editingSeason;
    /// <summary>
    /// True while NewEntry or ShowDoc set controls, so Mode_Changed and NoWeighment_Changed ignore
    /// changes made by code.
    /// </summary>
    private bool _filling;

    public sealed record PendingItem(PendingCmrWeighment W) { public string DateText => Fmt.Date(W.BusinessDate); }
    /// <summary>
    /// StatusText is blank for a POSTED document and reads "Cancelled" for any other status.
    /// </summary>
    public sealed record DocItem(CmrDocRow D) { public string DateText => Fmt.Date(D.Date); public string StatusText => D.Status == "POSTED" ? "" : "Cancelled"; }

    public CmrPage()
    {
        InitializeComponent();
        // The Id of the chosen entry is what gets stored as the season's RiceType.
        SType.ItemsSource = new[] { new { Id = "RAW", Name = "Raw" }, new { Id = "BOILED", Name = "Boiled" } };
        if (!_session.Has("CMR.SETUP")) SeasonForm.Visibility = Visibility.Collapsed;
        // After a quick-add, the lookups are reloaded so that the new record exists in the list
        // before it is selected.
        MasterQuickAdd.Attach(EGodown, "godowns", async saved => { await LoadLookupsAsync(); EGodown.SelectedValue = saved.Id; });
        MasterQuickAdd.Attach(SAgency, "agencies", async saved => { await LoadLookupsAsync(); SAgency.SelectedValue = saved.Id; });
        // Data loads only once the control is in the visual tree, not in the constructor.
        Loaded += async (_, _) => await InitAsync();
    }

    private bool IsDelivery => ModeDelivery.IsChecked == true;
    private CmrSeason? Season => SeasonBox.SelectedItem as CmrSeason;

    private async Task InitAsync()
    {
        try
        {
            await LoadLookupsAsync();
            await LoadSeasonsAsync();
            // Runs after the lookups, because the default agency is taken from SAgency's loaded
            // items.
            NewSeason_Click(this, new RoutedEventArgs());
            // First run: nothing to work from until a season exists.
            if (SeasonBox.Items.Count == 0) Tabs.SelectedItem = SeasonsTab;
        }
        catch (Exception ex) { Log.Error(ex, "CMR page init"); Notify.Error(ex.Message); }
    }

    private async Task LoadLookupsAsync()
    {
        // Inactive master records are dropped from every lookup list.
        async Task<List<LookupItem>> ActiveAsync(string key) => [.. (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive)];
        EGodown.ItemsSource = await ActiveAsync("godowns");
        RItem.ItemsSource = await ActiveAsync("items");
        // A placeholder with Id 0 lets the user choose no variety; Save_Click turns 0 back into
        // null.
        RVariety.ItemsSource = (await ActiveAsync("varieties")).Prepend(new LookupItem(0, "—", true)).ToList();
        SAgency.ItemsSource = await ActiveAsync("agencies");
    }

    private async Task LoadSeasonsAsync(long? select = null)
    {
        // Read before ItemsSource is replaced: an explicit id, after a season save, wins over the
        // current selection.
        var keep = select ?? Season?.Id;
        var seasons = await _svc.ListSeasonsAsync(_session);
        SeasonGrid.ItemsSource = seasons;
        SeasonBox.ItemsSource = seasons;
        // Fallback order: the kept id, then the first OPEN season, then any season; an empty list
        // leaves nothing selected.
        SeasonBox.SelectedItem = seasons.FirstOrDefault(x => x.Id == keep)
            ?? seasons.FirstOrDefault(x => x.Status == "OPEN") ?? seasons.FirstOrDefault();
        // With no season selected, RefreshAsync is called directly so the page shows its empty
        // state.
        if (SeasonBox.SelectedItem is null) await RefreshAsync();
    }

    private async void SeasonBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // The pending weighments and the stock list do not depend on the season, so they load
        // before the season check.
        var pending = await _svc.ListPendingWeighmentsAsync(_session);
        PendingGrid.ItemsSource = pending.Select(w => new PendingItem(w)).ToList();
        PendingTab.Header = $"Pending CMR weighments ({PendingGrid.Items.Count})";
        // Only stock whose item name contains "rice" or "FRK", in any case, is offered for
        // delivery.
        DStock.ItemsSource = (await _sales.SaleableStockAsync(_session)).Where(s =>
            s.ItemName.Contains("rice", StringComparison.OrdinalIgnoreCase) || s.ItemName.Contains("FRK", StringComparison.OrdinalIgnoreCase)).ToList();

        // With no season, the grids are emptied, the tiles show a dash, and NewEntry without
        // keepMode falls back to a receipt.
        if (Season is not { } season) { ReceiptGrid.ItemsSource = DeliveryGrid.ItemsSource = null; foreach (var t in new[] { TPaddy, TDue, TDelivered, TBalance, TGunny }) t.Text = "—"; TPaddySub.Text = TDeliveredSub.Text = ""; NewEntry(); return; }

        ReceiptGrid.ItemsSource = (await _svc.ListReceiptsAsync(_session, season.Id)).Select(d => new DocItem(d)).ToList();
        DeliveryGrid.ItemsSource = (await _svc.ListDeliveriesAsync(_session, season.Id)).Select(d => new DocItem(d)).ToList();
        var s = await _svc.SummaryAsync(_session, season.Id);
        // Kilograms are shown as quintals of 100 kg: 123456 kg displays as 1,234.56 qtl.
        TPaddy.Text = $"{s.PaddyKg / 100m:#,##0.00} qtl";
        // The "to come" part appears only when the service returns a pending paddy figure.
        TPaddySub.Text = $"{s.Trucks} trucks · {s.PaddyBags:#,##0} bags" + (s.PaddyPendingKg is { } pk ? $" · {pk / 100m:#,##0.00} qtl to come" : "");
        TDue.Text = $"{s.RiceDueKg / 100m:#,##0.00} qtl";
        TDelivered.Text = $"{s.RiceDeliveredKg / 100m:#,##0.00} qtl";
        TDeliveredSub.Text = $"{s.Acks} ACKs · {s.PercentDelivered:0.##} %";
        TBalance.Text = $"{s.RiceBalanceKg / 100m:#,##0.00} qtl";
        TGunny.Text = s.GunnyBalance.ToString("#,##0", Inv);
        // A doc shown from a grid survives the refresh only while its season stays selected; an
        // empty sheet or a doc of another season is reset.
        if (_editing is null || _editing.SeasonId != season.Id) NewEntry(keepMode: true);   // a fresh sheet — not the one just saved
    }

    /// <summary>
    /// ReceiptPanel is still null while InitializeComponent sets the radio buttons; switching mode
    /// drops the shown document.
    /// </summary>
    private void Mode_Changed(object sender, RoutedEventArgs e) { if (ReceiptPanel is null || _filling) return; _editing = null; NewEntry(keepMode: true); }

    private void UpdateModePanels()
    {
        ReceiptPanel.Visibility = IsDelivery ? Visibility.Collapsed : Visibility.Visible;
        DeliveryPanel.Visibility = IsDelivery ? Visibility.Visible : Visibility.Collapsed;
        GodownLabel.Text = IsDelivery ? "From godown *" : "Godown *";
        // For a delivery the godown follows the chosen stock through DStock_SelectionChanged.
        EGodown.IsEnabled = !IsDelivery;   // a delivery leaves from the chosen stock's godown
    }

    private void NewEntry(bool keepMode = false, PendingCmrWeighment? w = null)
    {
        _filling = true; _editing = null; _weighment = w;
        // A weighment always forces receipt mode, because weighed trucks only feed receipts.
        if (!keepMode || w is not null) ModeReceipt.IsChecked = true;   // a fresh sheet starts a receipt
        ModeReceipt.IsEnabled = ModeDelivery.IsEnabled = true;
        UpdateModePanels();
        var open = Season?.Status == "OPEN";
        // Entry needs an OPEN season and the CMR.ENTRY permission; a closed season leaves the form
        // read-only.
        Form.IsEnabled = open && _session.Has("CMR.ENTRY");
        SaveButton.IsEnabled = open && _session.Has("CMR.ENTRY");
        FormTitle.Text = !open ? (Season is null ? "Create a CMR season first (Seasons tab)" : "Season closed")
            : IsDelivery ? "New rice delivery" : "New paddy receipt";
        StatusPill.Visibility = CancelButton.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        NoWeighment.IsChecked = false; NoWeighment.IsEnabled = true;
        WeighmentText.Text = w is null ? "Pick a weighed CMR truck from the right, or tick below." : $"Slip {w.SlipNo}  ·  {w.VehicleNumber}  ·  {w.NetKg:#,##0} kg";
        RTruckSheet.Text = w?.ReferenceNo ?? ""; RCentre.Text = ""; DAck.Text = ""; DDepot.Text = ""; ERemarks.Text = "";
        // The item comes from the weighment, or else from the first item whose name contains
        // "Paddy".
        RItem.SelectedValue = w?.ItemId ?? ((RItem.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault(i => i.Display.Contains("Paddy", StringComparison.OrdinalIgnoreCase))?.Id);
        RVariety.SelectedValue = w?.VarietyId ?? 0;
        DStock.SelectedItem = null;
        EVehicle.Text = w?.VehicleNumber ?? ""; EBags.Text = w?.Bags?.ToString(Inv) ?? ""; EKg.Text = w?.NetKg.ToString("0.###", Inv) ?? "";
        // The ??= keeps the godown chosen for the previous sheet and only fills in the first
        // godown when none is selected.
        EGodown.SelectedValue ??= ((EGodown.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id);
        // Runs after NoWeighment is reset, so a fresh receipt starts with its weight locked.
        UpdateWeightLock();
        _filling = false;
    }

    private void ShowDoc(CmrDocRow d)
    {
        _filling = true;
        _editing = d;
        _weighment = null;
        (d.Kind == "DELIVERY" ? ModeDelivery : ModeReceipt).IsChecked = true;
        // The kind of an existing document cannot be switched.
        ModeReceipt.IsEnabled = ModeDelivery.IsEnabled = false;
        UpdateModePanels();
        var posted = d.Status == "POSTED";
        // Only a POSTED document in an OPEN season can be edited, and only with CMR.ENTRY.
        Form.IsEnabled = posted && Season?.Status == "OPEN" && _session.Has("CMR.ENTRY");
        SaveButton.IsEnabled = Form.IsEnabled;
        FormTitle.Text = $"{(d.Kind == "DELIVERY" ? "Delivery" : "Receipt")} {d.No}  ·  {Fmt.Date(d.Date)}";
        StatusPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = posted && _session.Has("CMR.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = posted ? "" : "Cancelled: " + d.CancelReason;
        NoWeighment.IsChecked = d.WeighmentId is null;
        NoWeighment.IsEnabled = false;   // the link is fixed once posted
        WeighmentText.Text = d.WeighmentId is null ? "Weight entered by hand" : $"Slip {d.SlipNo}";
        RTruckSheet.Text = d.Kind == "RECEIPT" ? d.Reference ?? "" : "";
        RCentre.Text = d.Kind == "RECEIPT" ? d.Place ?? "" : "";
        DAck.Text = d.Kind == "DELIVERY" ? d.Reference ?? "" : "";
        DDepot.Text = d.Kind == "DELIVERY" ? d.Place ?? "" : "";
        RItem.SelectedValue = d.ItemId;
        RVariety.SelectedValue = d.VarietyId ?? 0;
        DStock.SelectedItem = null;
        if (d.Kind == "DELIVERY")
        {
            // The stock combo only holds balance-positive stock — a transaction
            // being edited may draw more than is left, so make it selectable too.
            var list = ((IEnumerable<SaleableStock>?)DStock.ItemsSource ?? []).ToList();
            // Stock rows match on item, variety and godown together.
            var chosen = list.FirstOrDefault(s => s.ItemId == d.ItemId && s.VarietyId == d.VarietyId && s.GodownId == d.GodownId);
            if (chosen is null)
            {
                chosen = new SaleableStock(d.ItemId, d.ItemName, d.VarietyId, d.VarietyName, d.GodownId, d.GodownName, 0, 0);
                list.Add(chosen);
                DStock.ItemsSource = list;
            }
            DStock.SelectedItem = chosen;
        }
        EGodown.SelectedValue = d.GodownId;
        EVehicle.Text = d.VehicleNumber ?? "";
        // Zero bags show as an empty box, which Save_Click reads back as 0.
        EBags.Text = d.Bags == 0 ? "" : d.Bags.ToString(Inv);
        EKg.Text = d.Kg.ToString("0.###", Inv);
        ERemarks.Text = d.Remarks ?? "";
        UpdateWeightLock();
        _filling = false;
    }

    private void NoWeighment_Changed(object sender, RoutedEventArgs e)
    {
        if (_filling) return;
        // Ticking the box is the manual path; the weight becomes editable again.
        if (NoWeighment.IsChecked == true) { PendingGrid.SelectedItem = null; _weighment = null; WeighmentText.Text = "Weight entered by hand"; EKg.Text = ""; }
        UpdateWeightLock();
    }

    /// <summary>
    /// A receipt's weight is read-only unless "without weighbridge" is ticked; a delivery's
    /// quantity is always typed.
    /// </summary>
    private void UpdateWeightLock() => EKg.IsReadOnly = !IsDelivery && NoWeighment.IsChecked != true;

    private void DStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the disabled godown box in step with the stock being delivered.
        if (DStock.SelectedItem is SaleableStock s) EGodown.SelectedValue = s.GodownId;
    }

    /// <summary>
    /// Commas are stripped and an empty box counts as 0, so "1,250.5" gives 1250.5; text that is
    /// not a number throws a BusinessRuleException naming the label, which the callers show as the
    /// error.
    /// </summary>
    private static decimal Dec(TextBox box, string label)
    {
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var v)) throw new BusinessRuleException($"{label}: enter a number.");
        return v;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // This check also stops Ctrl+S from saving while the button is disabled.
        if (!SaveButton.IsEnabled || Season is not { } season) return;
        ErrorText.Text = "";
        try
        {
            var bags = 0;
            // An empty bags box keeps bags at 0; anything other than a whole number is refused.
            if (EBags.Text.Trim().Length > 0 && !int.TryParse(EBags.Text.Trim(), NumberStyles.Integer, Inv, out bags))
                throw new BusinessRuleException("Bags: enter a whole number.");
            // Disabled while the save is running so a second click cannot submit twice; the
            // finally block works out the state again.
            SaveButton.IsEnabled = false;
            if (IsDelivery)
            {
                if (DStock.SelectedItem is not SaleableStock ss) throw new BusinessRuleException("Select the rice from stock.");
                await _svc.SaveDeliveryAsync(_session, new CmrDeliveryInput(
                    _editing?.Id ?? 0, _editing?.RowVersion ?? 0, season.Id,
                    DAck.Text, DDepot.Text, EVehicle.Text, ss.GodownId, ss.ItemId, ss.VarietyId, bags, Dec(EKg, "Quantity"), ERemarks.Text));
                Notify.Success($"Rice delivery of {Dec(EKg, "Quantity"):#,##0} kg saved.");
            }
            else
            {
                // An existing document keeps its own weighment link; otherwise the link comes from
                // the picked truck.
                var weighmentId = _editing?.WeighmentId ?? _weighment?.WeighmentId;
                if (weighmentId is null && NoWeighment.IsChecked != true)
                    throw new BusinessRuleException("Pick a CMR weighment from the right, or tick 'Without weighbridge'.");
                // SelectedValue must be a long; an empty selection fails this pattern and raises
                // the message.
                if (EGodown.SelectedValue is not long godown) throw new BusinessRuleException("Select the godown (F2 to add one).");
                if (RItem.SelectedValue is not long item) throw new BusinessRuleException("Select the paddy item.");
                await _svc.SaveReceiptAsync(_session, new CmrReceiptInput(
                    _editing?.Id ?? 0, _editing?.RowVersion ?? 0, season.Id, weighmentId, EVehicle.Text, RTruckSheet.Text, RCentre.Text,
                    godown, item, RVariety.SelectedValue is long v && v > 0 ? v : null, bags, Dec(EKg, "Quantity"), ERemarks.Text));
                Notify.Success("CMR paddy receipt saved.");
            }
            // Deselecting the rows means that clicking the same row again raises SelectionChanged
            // and reloads it.
            PendingGrid.SelectedItem = ReceiptGrid.SelectedItem = DeliveryGrid.SelectedItem = null;
            _editing = null;
            await RefreshAsync();
            NewEntry(keepMode: true);
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; Notify.Error(ex.Message, "Not saved"); }
        finally { SaveButton.IsEnabled = Season?.Status == "OPEN" && _session.Has("CMR.ENTRY") && (_editing is null || _editing.Status == "POSTED"); }
    }

    private async void CancelEntry_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is not { } d) return;
        // A modal prompt owned by the page's window collects the reason that is passed to
        // CancelAsync.
        var dlg = new PromptWindow("Cancel CMR entry", $"{d.No} ({d.Kg:#,##0} kg) will be cancelled and the stock corrected.", "Cancel entry") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // Clearing _editing before the refresh makes RefreshAsync reset the sheet.
        try { await _svc.CancelAsync(_session, d.Kind, d.Id, dlg.Reason); Notify.Success($"{d.No} cancelled."); _editing = null; await RefreshAsync(); }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
    }

    /// <summary>
    /// Clearing keeps the current receipt or delivery mode.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e) { PendingGrid.SelectedItem = ReceiptGrid.SelectedItem = DeliveryGrid.SelectedItem = null; NewEntry(keepMode: true); }

    /// <summary>
    /// Picking a pending truck starts a new receipt filled from its slip.
    /// </summary>
    private void PendingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (PendingGrid.SelectedItem is PendingItem p) NewEntry(w: p.W); }

    private void DocGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shared by ReceiptGrid and DeliveryGrid; the row's DocItem carries the document to show.
        if (sender is DataGrid g && g.SelectedItem is DocItem d) ShowDoc(d.D);
    }

    private void SType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The default outturn follows the rice type only for a new season: 68 for BOILED and 67
        // otherwise. SOutturn is null during InitializeComponent.
        if (_editingSeason is null && SOutturn is not null) SOutturn.Text = SType.SelectedValue as string == "BOILED" ? "68" : "67";
    }

    private void NewSeason_Click(object sender, RoutedEventArgs e)
    {
        SeasonGrid.SelectedItem = null;
        _editingSeason = null;
        SAgency.SelectedValue = (SAgency.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id;
        var y = DateTime.Today.Year;   // from June on it is the Kharif season, before that Rabi
        // From month 6 the name is "Kharif" followed by this year and the next year's last two
        // digits; before that it is "Rabi" followed by last year and this year's two digits.
        SName.Text = DateTime.Today.Month >= 6 ? $"Kharif {y}-{(y + 1) % 100:00}" : $"Rabi {y - 1}-{y % 100:00}";
        SType.SelectedValue = "RAW";
        SOutturn.Text = "67";
        SAllotted.Text = "";
        SClosed.IsChecked = false;
    }

    private void SeasonGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SeasonGrid.SelectedItem is not CmrSeason s) return;
        _editingSeason = s;
        SAgency.SelectedValue = s.AgencyId;
        SName.Text = s.Name;
        SType.SelectedValue = s.RiceType;
        SOutturn.Text = s.OutturnPercent.ToString("0.##", Inv);
        // The allotted paddy is shown in whole kilograms and left blank when it is not set.
        SAllotted.Text = s.AllottedKg is { } a ? a.ToString("0", Inv) : "";
        SClosed.IsChecked = s.Status == "CLOSED";
    }

    private async void SaveSeason_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SAgency.SelectedValue is not long agency) throw new BusinessRuleException("Select the agency (F2 to add one).");
            // An empty box gives null, which Dec alone would turn into 0.
            decimal? allotted = SAllotted.Text.Trim().Length == 0 ? null : Dec(SAllotted, "Allotted paddy");
            // An edited season keeps its other fields; a new one starts from defaults, and the
            // form values are copied over it with a with expression.
            var s = (_editingSeason ?? new CmrSeason(0, 0, "", "", "RAW", 67, null, null, "OPEN", null, 0)) with
            {
                AgencyId = agency, Name = SName.Text,
                RiceType = SType.SelectedValue as string ?? "RAW",
                OutturnPercent = Dec(SOutturn, "Outturn"), AllottedKg = allotted,
                Status = SClosed.IsChecked == true ? "CLOSED" : "OPEN",
            };
            var id = await _svc.SaveSeasonAsync(_session, s);
            Notify.Success($"Season '{s.Name.Trim()}' saved.");
            // The returned id keeps the saved season selected after the reload.
            await LoadSeasonsAsync(id);
            NewSeason_Click(sender, e);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not saved"); }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S goes through Save_Click, which itself refuses while SaveButton is disabled.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; return; }
        // Escape is left alone while a combo's drop-down is open, so it closes the list instead of
        // clearing the sheet.
        if (e.Key == Key.Escape && e.OriginalSource is not (ComboBox { IsDropDownOpen: true }))
        { Clear_Click(sender, e); e.Handled = true; }
    }
}
