/*
 * Code-behind for a WPF page that records milling batches. Each batch has paddy lots taken from
 * stock as inputs and up to five output slots (rice, broken rice, bran, husk, other), each with
 * kg, bags and a godown. On load the page fills its lookups, lists the batches in a date range
 * with totals for posted ones, and opens an empty form. Picking a batch in the grid fills the form
 * through ShowBatch. Save or Ctrl+S builds a MillingInput with ReadForm and hands it to
 * MillingService.SaveAsync. The _filling flag stops Recalculate while code fills the form, and
 * _editing holds the batch being shown so that a save carries its Id and RowVersion.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Milling;

namespace WeldaNor.App.Views.Pages;

public partial class MillingPage : UserControl
{
    /// <summary>
    /// Services and the session are resolved from App.Services when the control is constructed, so
    /// the container must be built before this page is created.
    /// </summary>
    private readonly MillingService _svc = App.Services.GetRequiredService<MillingService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// Bound to InputsGrid. Every add, remove or clear reruns Recalculate through
    /// CollectionChanged, and rows are replaced rather than edited in place.
    /// </summary>
    private readonly ObservableCollection<InputRow> _inputs = new();
    /// <summary>
    /// Cached by LoadLookupsAsync and searched by ItemFor and by the Other item selection in
    /// ReadForm.
    /// </summary>
    private IReadOnlyList<OutputItem> _outputItems = [];
    /// <summary>
    /// Null while the form holds a new batch; otherwise the batch loaded by ShowBatch.
    /// </summary>
    private MillingBatch? _editing;
    /// <summary>
    /// True while NewBatch or ShowBatch set fields, so each text change does not recalculate a
    /// half-filled form; both methods end with one Recalculate.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Kg values are parsed and formatted with the invariant culture, so the decimal separator is
    /// always '.'.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public MillingPage()
    {
        InitializeComponent();
        InputsGrid.ItemsSource = _inputs;
        _inputs.CollectionChanged += (_, _) => Recalculate();
        foreach (var b in Kgs) b.TextChanged += (_, _) => Recalculate();
        // Goes back to the first of the month: on the 17th, Day - 1 is 16, and AddDays(-16) gives
        // the 1st.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;
        // After a quick-add the lookups reload and the new record is selected; the factory presets
        // kind RICE on the new record.
        MasterQuickAdd.Attach(RiceVariety, "varieties",
            async saved => { await LoadLookupsAsync(); RiceVariety.SelectedValue = saved.Id; },
            () => new MasterRecord { ["kind"] = "RICE" });
        // Each godown combo gets its own handler, and g is captured per iteration, so the new
        // godown lands in the combo that asked for it.
        foreach (var g in Godowns)
            MasterQuickAdd.Attach(g, "godowns", async saved => { await LoadLookupsAsync(); g.SelectedValue = saved.Id; });
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // Order matters: NewBatch reads G0.ItemsSource to choose the default godown, so the
        // lookups must load first.
        try { await LoadLookupsAsync(); await ReloadAsync(); NewBatch(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Milling page init"); Notify.Error(ex.Message, "Please check"); }
    }

    private async Task LoadLookupsAsync()
    {
        var godowns = await Active("godowns");
        // The selection is saved and then set back by value, so a chosen godown survives the list
        // being replaced as long as its Id is still active.
        foreach (var c in Godowns) { var keep = c.SelectedValue; c.ItemsSource = godowns; c.SelectedValue = keep; }

        var keepMachine = EMachine.SelectedValue;
        var machines = await Active("machines");
        // The "—" entry with Id 0 means no machine; ReadForm turns 0 into a null MachineId.
        EMachine.ItemsSource = machines.Prepend(new LookupItem(0, "—", true)).ToList();
        EMachine.SelectedValue = keepMachine ?? 0L;

        var keepVariety = RiceVariety.SelectedValue;
        var varieties = await Active("varieties");
        RiceVariety.ItemsSource = varieties.Prepend(new LookupItem(0, "—", true)).ToList();
        RiceVariety.SelectedValue = keepVariety ?? 0L;

        _outputItems = await _svc.OutputItemsAsync(_session);
        // "Other…" has Id 0 and is never in _outputItems, so ReadForm finds no item for it and
        // rejects other-output kg until a real item is picked.
        OtherItem.ItemsSource = _outputItems.Prepend(new OutputItem(0, "Other…", "")).ToList();
    }

    private async Task ReloadAsync()
    {
        // An empty date picker falls back to today.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var batches = (await _svc.ListAsync(_session, from, to)).Select(b => new BatchItem(b)).ToList();
        BatchGrid.ItemsSource = batches;
        // Cancelled batches stay in the grid but are left out of the totals.
        var posted = batches.Where(b => b.B.Status == "POSTED").ToList();
        var input = posted.Sum(b => b.B.InputKg);
        var rice = posted.Sum(b => b.RiceKg);
        // Kg are divided by 100 to give quintals, so 250000 kg shows as 2,500.00 qtl. Outturn is
        // rice over paddy, so 6700 over 10000 gives 67.00 %. It is omitted when input is 0.
        BatchTotal.Text = $"{posted.Count} batch(es)   ·   paddy {input / 100m:#,##0.00} qtl   ·   rice {rice / 100m:#,##0.00} qtl"
                          + (input > 0 ? $"   ·   outturn {rice / input * 100m:0.00} %" : "");
        await ReloadLotsAsync();
    }

    private async Task ReloadLotsAsync()
    {
        // ELot is queried with the shown batch's Id (0 for a new batch), while LotsGrid uses the
        // call without it, so the two lists can differ.
        var lots = await _svc.AvailableLotsAsync(_session, _editing?.Id ?? 0);
        LotsGrid.ItemsSource = await _svc.AvailableLotsAsync(_session);
        ELot.ItemsSource = lots;
    }

    public sealed record BatchItem(MillingBatch B)
    {
        public string DateText => Fmt.Date(B.BatchDate);
        public string ProcessText => B.Process == "STEAM" ? "Steam" : "Raw";
        static readonly string[] RiceCategories = ["RAW_RICE", "STEAM_RICE"];
        /// <summary>
        /// Only raw and steam rice outputs count toward rice; broken rice, bran and husk do not.
        /// </summary>
        public decimal RiceKg => B.Outputs.Where(o => RiceCategories.Contains(o.Category)).Sum(o => o.Kg);
        /// <summary>
        /// Both percentages are blank for a zero-input batch, which avoids a division by zero.
        /// </summary>
        public string OutturnText => B.InputKg == 0 ? "" : $"{RiceKg / B.InputKg * 100m:0.00} %";
        public string LossText => B.InputKg == 0 ? "" : $"{B.LossKg / B.InputKg * 100m:0.00} %";
        public string StatusText => B.Status == "POSTED" ? "" : "Cancelled";
    }

    private async void Show_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>Available items are selected by category, never by number.</summary>
    private OutputItem? ItemFor(params string[] categories) => categories
        .Select(c => _outputItems.FirstOrDefault(i => i.Category == c)).FirstOrDefault(i => i != null);

    private string Process => ProcSteam.IsChecked == true ? "STEAM" : "RAW";
    /// <summary>
    /// RiceLabel is checked for null because the radio event can fire while the XAML is still
    /// loading.
    /// </summary>
    private void Process_Changed(object sender, RoutedEventArgs e)
    { if (RiceLabel != null) RiceLabel.Text = Process == "STEAM" ? "Steam rice" : "Raw rice"; }

    // ---- form ----
    private void NewBatch()
    {
        _filling = true;
        _editing = null;
        FormTitle.Text = "New milling batch";
        // One chained assignment hides both the status pill and the cancel button.
        StatusPill.Visibility = CancelButton.Visibility = Visibility.Collapsed;
        // The form is editable only with the MILLING.CREATE permission.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("MILLING.CREATE");
        SaveButton.Content = "Save batch (Ctrl+S)";
        ErrorText.Text = "";
        ProcRaw.IsChecked = true;
        EMachine.SelectedValue = 0L;
        RiceVariety.SelectedValue = 0L;
        OtherItem.SelectedValue = 0L;
        _inputs.Clear();
        ELot.SelectedItem = null;
        ELotKg.Text = ELotBags.Text = "";
        // The first active godown becomes the default for all five slots; it is null if the
        // lookups have not loaded.
        var defaultGodown = (G0.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id;
        for (var i = 0; i < 5; i++)
        {
            Godowns[i].SelectedValue = defaultGodown;
            Kgs[i].Text = "";
            Bags[i].Text = "";
        }
        ERemarks.Text = "";
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        // Started without awaiting, so the form resets at once; the lot list refreshes now that
        // _editing is null.
        _ = ReloadLotsAsync();
    }

    private void ShowBatch(MillingBatch b)
    {
        _filling = true;
        _editing = b;
        var posted = b.Status == "POSTED";
        FormTitle.Text = "Batch " + b.BatchNo + "  ·  " + Fmt.Date(b.BatchDate);
        StatusPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        // Cancelled batches open read-only and show the cancel reason in ErrorText.
        Form.IsEnabled = SaveButton.IsEnabled = posted && _session.Has("MILLING.CREATE");
        SaveButton.Content = "Save changes (Ctrl+S)";
        CancelButton.Visibility = posted && _session.Has("MILLING.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = posted ? "" : "Cancelled: " + b.CancelReason;

        (b.Process == "STEAM" ? ProcSteam : ProcRaw).IsChecked = true;
        EMachine.SelectedValue = b.MachineId ?? 0L;
        _inputs.Clear();
        foreach (var i in b.Inputs)
            _inputs.Add(new InputRow(new AvailableLot(i.BatchId, i.BatchNo, i.GodownId, i.GodownName, 0, i.ItemName, null, i.VarietyName, 0, i.Kg), i.Kg, i.Bags));

        // All slots are cleared first, so any slot with no matching output stays empty.
        for (var i = 0; i < 5; i++) { Kgs[i].Text = ""; Bags[i].Text = ""; }
        RiceVariety.SelectedValue = 0L;
        OtherItem.SelectedValue = 0L;
        foreach (var o in b.Outputs)
        {
            // Maps a category to its slot. Two categories share slot 0 and two share slot 3, and
            // any other category goes to slot 4. If two outputs map to one slot, the later one's
            // values replace the earlier.
            var pos = o.Category switch
            {
                "RAW_RICE" or "STEAM_RICE" => 0,
                "BROKEN_RICE" => 1,
                "RICE_BRAN" => 2,
                "RICE_HUSK" or "PADDY_HUSK" => 3,
                _ => 4,
            };
            if (pos == 4) OtherItem.SelectedValue = o.ItemId;
            if (pos == 0) RiceVariety.SelectedValue = o.VarietyId ?? 0L;
            Godowns[pos].SelectedValue = o.GodownId;
            // Shows up to three decimals with no padding, so 1250.500 becomes "1250.5".
            Kgs[pos].Text = o.Kg.ToString("0.###", Inv);
            // A zero bag count is shown blank.
            Bags[pos].Text = o.Bags == 0 ? "" : o.Bags.ToString(Inv);
        }
        ERemarks.Text = b.Remarks ?? "";
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        _ = ReloadLotsAsync();
    }

    private void ELot_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ELot.SelectedItem is not AvailableLot lot) return;
        var used = _inputs.Where(i => i.Lot.BatchId == lot.BatchId && i.Lot.GodownId == lot.GodownId).Sum(i => i.Kg);
        // Suggests what is left of the lot: a 5000 kg lot with 1200 kg already in rows shows 3800.
        // The value is never below 0.
        ELotKg.Text = Math.Max(0, lot.Kg - used).ToString("0.###", Inv);
        ELotBags.Text = lot.Bags > 0 ? lot.Bags.ToString(Inv) : "";
    }

    private void AddLot_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            if (ELot.SelectedItem is not AvailableLot lot) throw new BusinessRuleException("Select a paddy lot.");
            var kg = Dec(ELotKg, "Kg");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg milled from this lot.");
            // Only one row is allowed per lot and godown pair; a second one is rejected rather
            // than merged.
            if (_inputs.Any(i => i.Lot.BatchId == lot.BatchId && i.Lot.GodownId == lot.GodownId))
                throw new BusinessRuleException("This lot is already added. Remove it and add again with the total.");
            _inputs.Add(new InputRow(lot, kg, Int(ELotBags, "Bags")));
            ELot.SelectedItem = null;
            ELotKg.Text = ELotBags.Text = "";
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private void RemoveLot_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the row it belongs to.
        if (sender is FrameworkElement fe && fe.Tag is InputRow row) _inputs.Remove(row);
    }

    private async void LotsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click does nothing while the form is read-only.
        if (LotsGrid.SelectedItem is not AvailableLot lot || !Form.IsEnabled) return;
        await ReloadLotsAsync();
        // Selecting the lot runs ELot_SelectionChanged, which fills the remaining kg and bags;
        // AddLot_Click then adds that amount. If the lot is not in the refreshed list, it reports
        // "Select a paddy lot."
        ELot.SelectedItem = (ELot.ItemsSource as IEnumerable<AvailableLot>)?.FirstOrDefault(l => l.BatchId == lot.BatchId && l.GodownId == lot.GodownId);
        AddLot_Click(sender, e);
    }

    /// <summary>
    /// Each access builds a new array. Index i is the same output slot in all four arrays.
    /// </summary>
    private ComboBox[] Godowns => [G0, G1, G2, G3, G4];
    private TextBox[] Kgs => [K0, K1, K2, K3, K4];
    private TextBox[] Bags => [B0, B1, B2, B3, B4];
    private TextBlock[] Pcts => [P0, P1, P2, P3, P4];

    private static decimal Dec(TextBox box, string label)
    {
        // Commas are stripped and empty text counts as 0, so "1,250.5" parses to 1250.5. Other
        // non-numeric text throws with the field label.
        var s = box.Text.Trim().Replace(",", "");
        if (s.Length == 0) return 0;
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, Inv, out var d)
            ? d
            : throw new BusinessRuleException(label + ": enter a number.");
    }

    private static int Int(TextBox box, string label)
    {
        // Commas are not stripped here, and Integer style allows no group separators, so "1,200"
        // fails as not a whole number.
        var s = box.Text.Trim();
        if (s.Length == 0) return 0;
        return int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out var i)
            ? i
            : throw new BusinessRuleException(label + ": enter a whole number.");
    }

    /// <summary>Loss and outturn are computed while you type.</summary>
    private void Recalculate()
    {
        // Skipped while the form is being filled from code.
        if (_filling) return;
        var input = _inputs.Sum(i => i.Kg);
        decimal output = 0;
        for (var i = 0; i < 5; i++)
        {
            // Unparsable text counts as 0 here instead of throwing, so partial typing never raises
            // an error.
            var v = decimal.TryParse(Kgs[i].Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Number, Inv, out var d) ? d : 0;
            output += v;
            // Each slot shows its share of input: 6700 kg of 10000 kg gives 67.00 %.
            Pcts[i].Text = input > 0 && v > 0 ? $"{v / input * 100m:0.00} %" : "";
        }
        var rice = decimal.TryParse(K0.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Number, Inv, out var r) ? r : 0;
        SIn.Text = $"{input:#,##0.###} kg";
        SOut.Text = $"{output:#,##0.###} kg";
        // Loss is input minus all outputs. It turns negative and red when outputs exceed input.
        SLoss.Text = input > 0 ? $"{input - output:#,##0.###} kg ({(input - output) / input * 100m:0.00} %)" : "—";
        SLoss.Foreground = input > 0 && output > input
            ? System.Windows.Media.Brushes.Firebrick
            : SOut.Foreground;
        SOutturn.Text = input > 0 && rice > 0 ? $"{rice / input * 100m:0.00} %" : "—";
    }

    private MillingInput ReadForm()
    {
        var lines = new List<MillingOutputLine>();
        // The entries follow slot order. Husk accepts either husk category, and the rice entry
        // follows the chosen process.
        var items = new[]
        {
            ItemFor(Process == "STEAM" ? "STEAM_RICE" : "RAW_RICE"),
            ItemFor("BROKEN_RICE"),
            ItemFor("RICE_BRAN"),
            ItemFor("RICE_HUSK", "PADDY_HUSK"),
            _outputItems.FirstOrDefault(i => i.Id == (OtherItem.SelectedValue as long? ?? 0)),
        };
        string[] labels = [RiceLabel.Text, "Broken rice", "Rice bran", "Husk", "Other output"];
        for (var i = 0; i < 5; i++)
        {
            var kg = Dec(Kgs[i], labels[i]);
            // Empty or zero slots are skipped, so they need no item, godown or bags.
            if (kg == 0) continue;
            var item = items[i] ?? throw new BusinessRuleException(i == 4
                ? "Select the item for the other output."
                : "No active item for " + labels[i] + " in Masters → Items. Add one (F2) or re-activate it.");
            // A slot with kg must have a godown selected.
            var godown = Godowns[i].SelectedValue is long gd ? gd : throw new BusinessRuleException(labels[i] + ": select the godown.");
            lines.Add(new MillingOutputLine(item.Id,
                i == 0 && RiceVariety.SelectedValue is long v && v > 0 ? v : null,
                godown, kg, Int(Bags[i], labels[i] + " bags")));
        }
        // A new batch is sent with Id 0 and RowVersion 0.
        return new MillingInput(_editing?.Id ?? 0, _editing?.RowVersion ?? 0, Process,
            MachineId: EMachine.SelectedValue is long m && m > 0 ? m : null,
            ERemarks.Text,
            _inputs.Select(i => new MillingInputLine(i.Lot.BatchId, i.Lot.GodownId, i.Kg, i.Bags)).ToList(),
            lines);
    }

    private void BatchGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection makes SelectedItem null, which is not a BatchItem, so the form is
        // left as it is.
        if (BatchGrid.SelectedItem is BatchItem b) ShowBatch(b.B);
    }

    public sealed record InputRow(AvailableLot Lot, decimal Kg, int Bags)
    {
        /// <summary>
        /// Falls back to the item name when the lot has no variety.
        /// </summary>
        public string VarietyText => Lot.VarietyName ?? Lot.ItemName;
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { BatchGrid.SelectedItem = null; NewBatch(); }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S calls this handler directly, so the disabled state is checked here too.
        if (!SaveButton.IsEnabled) return;
        ErrorText.Text = "";
        try
        {
            // Disabled while saving so a second click or Ctrl+S cannot submit twice.
            SaveButton.IsEnabled = false;
            var b = await _svc.SaveAsync(_session, ReadForm());
            var item = new BatchItem(b);
            Notify.Success($"{b.BatchNo}: {b.InputKg:#,##0} kg paddy milled, rice outturn {item.OutturnText}.",
                _editing == null ? "Batch saved" : "Batch updated");
            BatchGrid.SelectedItem = null;
            await ReloadAsync();
            NewBatch();
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; Notify.Error(ex.Message, "Not saved"); ErrorText.BringIntoView(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Milling save failed"); ErrorText.Text = "Unexpected error: " + ex.Message; }
        finally { SaveButton.IsEnabled = _session.Has("MILLING.CREATE") && (_editing == null || _editing.Status == "POSTED"); }
    }

    private async void CancelBatch_Click(object sender, RoutedEventArgs e)
    {
        // Applies only while a saved batch is shown in the form.
        if (_editing is not { } b) return;
        var dlg = new PromptWindow("Cancel milling batch", "Batch " + b.BatchNo + ": the paddy goes back into stock and its outputs are removed.", "Cancel batch")
        { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The reason typed in the prompt is passed to the service.
            await _svc.CancelAsync(_session, b.Id, dlg.Reason);
            Notify.Success("Batch " + b.BatchNo + " cancelled.", "Saved");
            BatchGrid.SelectedItem = null;
            await ReloadAsync();
            NewBatch();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Milling cancel failed"); ErrorText.Text = "Unexpected error: " + ex.Message; }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape && e.OriginalSource is not ComboBox { IsDropDownOpen: true }) { Clear_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// Inactive master records are filtered out of every lookup.
    /// </summary>
    private async Task<List<LookupItem>> Active(string key) => (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive).ToList();
}
