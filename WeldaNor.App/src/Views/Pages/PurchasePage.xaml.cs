/*
 * A WPF page for entering purchase bills. A bill starts either from a pending weighbridge
 * weighment or from a weight typed by hand, and the page shows a live breakdown of the deductions
 * and the amount payable, then saves, cancels or prints the bill. InitAsync loads the defaults,
 * the dropdown lists and both grids, then opens a blank bill. Selecting a pending row calls
 * NewBill and selecting a saved bill calls ShowBill. Both set the _filling flag while they fill
 * the boxes, so the Recalculate preview runs once at the end. Save_Click validates the ReadForm
 * output, calls the service, reloads the lists and resets the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Purchase;

namespace WeldaNor.App.Views.Pages;

public partial class PurchasePage : UserControl
{
    /// <summary>
    /// The services are resolved from App.Services when the fields initialise, so the container
    /// must already be built when the page is constructed.
    /// </summary>
    private readonly PurchaseService _svc =
        App.Services.GetRequiredService<PurchaseService>();
    private readonly MasterService _masters =
        App.Services.GetRequiredService<MasterService>();
    /// <summary>
    /// The session is read once, when the page is created. Every later permission check uses this
    /// instance.
    /// </summary>
    private readonly SessionInfo _session =
        App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// NewBill uses these values until InitAsync replaces them with the values from
    /// GetDefaultsAsync. If that load fails, the form keeps these.
    /// </summary>
    private PurchaseDefaults _defaults =
        new(17m, 1m, 0.6m, "PER_QTL", 0m, 0m, 0m, null);

    /// <summary>Bill being edited; null = new bill.</summary>
    private PurchaseBill? _editing;
    /// <summary>Pending weighment the new bill is for.</summary>
    private PendingWeighment? _weighment;
    /// <summary>
    /// This is true while NewBill or ShowBill is filling the boxes. Recalculate and
    /// NoWeighment_Changed return early while it is set, so no preview runs on a half-filled form
    /// and no checkbox event resets the weight box.
    /// </summary>
    private bool _filling;

    public PurchasePage()
    {
        InitializeComponent();

        ETharuguBasis.ItemsSource = new[]
        {
            new KeyValuePair<string, string>("PER_QTL", "Quintal"),
            new KeyValuePair<string, string>("PER_BAG", "Bag"),
        };
        // This is the first day of the current month. For example, on the 17th it subtracts 16
        // days.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;

        // Any change in a weight / rate box recalculates the breakdown
        foreach (var box in new[] {
            EGross, EBags, ERate, EMoisture, EStdMoisture, EMoistureFactor,
            EBagTare, ETharugu, EOtherDed, EHamali, EOtherCharges })
        {
            // The preview is recomputed on every keystroke in any of these boxes.
            box.TextChanged += (_, _) => Recalculate();
        }
        ETharuguBasis.SelectionChanged += (_, _) => Recalculate();

        // F2 on any dropdown adds a new master without leaving the screen
        AttachQuickAdd(ESupplier, "parties", () => Preset(
            ("name", TypedText(ESupplier)), ("roles", new[] { "FARMER", "SUPPLIER" })));
        AttachQuickAdd(EBroker, "parties", () => Preset(
            ("name", TypedText(EBroker)), ("roles", new[] { "BROKER" })));
        AttachQuickAdd(EItem, "items");
        AttachQuickAdd(EVariety, "varieties", () => Preset(("kind", "PADDY")));
        AttachQuickAdd(EGodown, "godowns");

        // This is the starting state only. NewBill, ShowBill and the finally block of Save_Click
        // set it again.
        SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE");
        // InitAsync runs on every Loaded event, and WPF can raise Loaded more than once. Each
        // time, the lists are reloaded and the form is reset to a new bill.
        Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>F2 quick-add preset (the shared MasterQuickAdd Prepare hook).</summary>
    private static MasterRecord Preset(params (string Key, object? Value)[] values)
    {
        var r = new MasterRecord();
        foreach (var (k, v) in values)
        {
            // Null and empty values are skipped, so a blank typed name adds no "name" key to the
            // preset.
            if (v is not null and not "")
            {
                r[k] = v;
            }
        }
        return r;
    }

    /// <summary>Text the operator has typed in an editable dropdown (for the quick-add prefill).</summary>
    private static string? TypedText(ComboBox c)
    {
        // When an existing entry with a positive id is selected, its text is a known name rather
        // than a new one, so nothing is prefilled. The "—" check below excludes the "none" entry.
        var s = (c.SelectedValue is long id and > 0) ? null : c.Text?.Trim();
        return string.IsNullOrWhiteSpace(s) || s is "—" ? null : s;
    }

    private void AttachQuickAdd(
        ComboBox combo, string masterKey, Func<MasterRecord>? preset = null)
    {
        // After quick-add saves a record, the list is re-read so the new record exists in
        // ItemsSource, and only then is it selected by id.
        MasterQuickAdd.Attach(combo, masterKey, async saved =>
        {
            await RefreshLookupAsync(combo, masterKey);
            combo.SelectedValue = saved.Id;
        }, preset);
    }

    /// <summary>Re-reads one master list into its dropdown.</summary>
    private async System.Threading.Tasks.Task RefreshLookupAsync(ComboBox combo, string masterKey)
    {
        // Inactive masters are left out of the dropdowns.
        var items = (await _masters.LookupAsync(masterKey, _session))
            .Where(i => i.IsActive).ToList();

        // The variety and the broker are optional — give them a "none"
        // entry on top (0 = not given)
        if (combo == EBroker || combo == EVariety)
        {
            // Marked active so the IsActive filter on a later refresh cannot apply to it. SelectedId
            // reads its 0 as not given.
            items.Insert(0, new LookupItem(0, "—", true));
        }
        combo.ItemsSource = items;
    }

    /// <summary>
    /// The order matters. NewBill reads _defaults and needs the item list to find a "Paddy" entry,
    /// so both must load first. Any failure is logged and shown, and the form is then not reset.
    /// </summary>
    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            _defaults = await _svc.GetDefaultsAsync(_session);

            await RefreshLookupAsync(ESupplier, "parties");
            // Parties are read twice, so the broker list gets its own copy with the "none" entry
            // and the supplier list stays without it.
            await RefreshLookupAsync(EBroker, "parties");
            await RefreshLookupAsync(EItem, "items");
            await RefreshLookupAsync(EVariety, "varieties");
            await RefreshLookupAsync(EGodown, "godowns");

            await ReloadListsAsync();
            NewBill(null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Purchase page init");
            Notify.Error(ex.Message, "Please check");
        }
    }

    #region Lists

    private async System.Threading.Tasks.Task ReloadListsAsync()
    {
        var pending = await _svc.ListPendingWeighmentsAsync(_session);
        PendingGrid.ItemsSource = pending.Select(w => new PendingItem(w)).ToList();
        // The tab header count is taken from the list just assigned to the grid.
        PendingTab.Header = $"Pending weighments ({((List<PendingItem>)PendingGrid.ItemsSource).Count})";

        await ReloadBillsAsync();
    }

    private async System.Threading.Tasks.Task ReloadBillsAsync()
    {
        // An empty date picker falls back to today.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var bills = (await _svc.ListAsync(_session, from, to))
            .Select(b => new BillItem(b)).ToList();
        BillsGrid.ItemsSource = bills;

        // Only posted bills count toward the totals line, so cancelled bills are listed but not
        // summed.
        var posted = bills.Where(b => b.Bill.Status == "POSTED").ToList();
        BillsTotal.Text = $"{posted.Count} bill(s)   ·   {new Weight(posted.Sum(b => b.Bill.NetG)).Quintals:#,##0.00} qtl" +
                          $"   ·   ₹ {new Money(posted.Sum(b => b.Bill.PayableP))}";
    }

    private async void ShowBills_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadBillsAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Purchase bill list failed");
            Notify.Error(ex.Message, "Please check");
        }
    }

    /// <summary>
    /// These are grid row wrappers. They keep the original record for selection and expose
    /// preformatted text columns.
    /// </summary>
    public sealed record PendingItem(PendingWeighment W)
    {
        public string SlipNo => W.SlipNo;
        public string DateText => Fmt.Date(W.BusinessDate);
        public string VehicleNumber => W.VehicleNumber;
        public string PartyName => W.PartyName;
        public int? Bags => W.Bags;
        public string NetText => W.NetKg.ToString("#,##0", Inv);
    }

    public sealed record BillItem(PurchaseBill Bill)
    {
        public string DateText => Fmt.Date(Bill.BillDate);
        public string NetText => new Weight(Bill.NetG).Quintals.ToString("#,##0.00", Inv);
        public string RateText => new Money(Bill.RateP).ToString();
        public string PayableText => new Money(Bill.PayableP).ToString();
        /// <summary>
        /// Posted bills show blank, so only cancelled ones stand out in the grid.
        /// </summary>
        public string StatusText => Bill.Status == "POSTED" ? "" : "Cancelled";
    }

    #endregion

    #region Form

    /// <summary>
    /// Resets the form to a new bill. The weighment w may be null, which means no vehicle has been
    /// chosen yet.
    /// </summary>
    private void NewBill(PendingWeighment? w)
    {
        _filling = true;
        _editing = null;
        _weighment = w;

        FormTitle.Text = "New purchase bill";
        StatusPill.Visibility = Visibility.Collapsed;
        CancelBillButton.Visibility = PrintButton.Visibility = Visibility.Collapsed;
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE");
        SaveButton.Content = "Save bill (Ctrl+S)";
        CalcError.Text = "";

        // This raises NoWeighment_Changed, which returns at once because _filling is set.
        NoWeighment.IsChecked = false;
        NoWeighment.IsEnabled = true;
        WeighmentText.Text = w is null
            ? "Select a vehicle from Pending weighments (right side)."
            : $"Slip {w.SlipNo}  ·  {w.VehicleNumber}  ·  {Fmt.Date(w.BusinessDate)}  ·  {w.NetKg:#,##0} kg";

        // Broker and variety can be left at "not given" (0)
        ESupplier.SelectedValue = w?.PartyId;
        if (w?.PartyId is null)
        {
            ESupplier.Text = "";
        }
        EBroker.SelectedValue = 0L;
        // The item comes from the weighment if it has one. Otherwise the first lookup entry whose
        // display contains "Paddy" is used, or null if there is none.
        EItem.SelectedValue = w?.ItemId
            ?? ((EItem.ItemsSource as IEnumerable<LookupItem>)?
                   .FirstOrDefault(i => i.Display.Contains("Paddy",
                       StringComparison.OrdinalIgnoreCase))?.Id);
        // The literal is a long (0L) so it matches the "none" LookupItem id. A boxed int would
        // match nothing and would also fail the long pattern in SelectedId.
        EVariety.SelectedValue = w?.VarietyId ?? 0L;
        EGodown.SelectedValue = _defaults.GodownId;
        EBags.Text = w?.Bags?.ToString(Inv) ?? "";
        // The gross weight comes from the weighment's net kg. UpdateWeightLock makes the box
        // read-only unless the bill is "without weighbridge".
        EGross.Text = w is null ? "" : Num(w.NetKg);

        ERate.Text = _defaults.RatePerQtl > 0 ? Num(_defaults.RatePerQtl) : "";
        EMoisture.Text = "";
        EStdMoisture.Text = Num(_defaults.StdMoisturePercent);
        EMoistureFactor.Text = Num(_defaults.MoistureFactorKg);
        EBagTare.Text = Num(_defaults.BagTareKg);
        ETharugu.Text = Num(_defaults.TharuguKg);
        ETharuguBasis.SelectedValue = _defaults.TharuguBasis;
        EOtherDed.Text = "0";
        EHamali.Text = Num(_defaults.HamaliPerBag);
        EOtherCharges.Text = "0";
        EOtherChargesNote.Text = ERemarks.Text = "";

        UpdateWeightLock();
        _filling = false;
        // The single recalculation happens here, after _filling is cleared.
        Recalculate();
        FormScroll.ScrollToTop();
        // Form is fully built by here; start on moisture for a vehicle, supplier otherwise.
        Dispatcher.BeginInvoke(() => (w is not null ? (UIElement)EMoisture : ESupplier).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Loads a stored bill for viewing or editing. Grams, money units and basis points are
    /// converted back to the kg, rupee and percent text that ReadForm parses. Only posted bills can
    /// be changed, and only with PURCHASE.CREATE.
    /// </summary>
    private void ShowBill(PurchaseBill b)
    {
        _filling = true;
        _editing = b;
        _weighment = null;

        var isPosted = b.Status == "POSTED";
        bool canChange = isPosted && _session.Has("PURCHASE.CREATE");

        FormTitle.Text = $"Bill {b.BillNo}  ·  {Fmt.Date(b.BillDate)}";
        StatusPill.Visibility = isPosted ? Visibility.Collapsed : Visibility.Visible;
        Form.IsEnabled = SaveButton.IsEnabled = canChange;
        SaveButton.Content = "Save changes (Ctrl+S)";
        CancelBillButton.Visibility = (isPosted && _session.Has("PURCHASE.CANCEL"))
            ? Visibility.Visible : Visibility.Collapsed;
        PrintButton.Visibility = Visibility.Visible;
        // For a cancelled bill this shows the reason. Recalculate and Save_Click leave it in place
        // because of their status checks.
        CalcError.Text = isPosted ? "" : $"Cancelled: {b.CancelReason}";

        // The weighbridge choice is fixed for a stored bill and cannot be switched while editing.
        NoWeighment.IsChecked = b.WeighmentId is null;
        NoWeighment.IsEnabled = false;
        WeighmentText.Text = b.WeighmentId is null
            ? "Weight entered by hand (no weighbridge)"
            : $"Slip {b.SlipNo}  ·  {b.VehicleNumber}  ·  gate in {b.GateInNo}";

        ESupplier.SelectedValue = b.SupplierId;
        EBroker.SelectedValue = b.BrokerId ?? 0L;
        EItem.SelectedValue = b.ItemId;
        EVariety.SelectedValue = b.VarietyId ?? 0L;
        EGodown.SelectedValue = b.GodownId;
        EBags.Text = b.Bags.ToString(Inv);
        EGross.Text = Num(new Weight(b.GrossG).Kg);
        ERate.Text = Num(new Money(b.RateP).Rupees);
        // A missing moisture value becomes a blank box, which ReadForm turns back into null.
        EMoisture.Text = b.MoistureBp is null ? "" : Num(new BasisPoints(b.MoistureBp.Value).Percent);
        EStdMoisture.Text = Num(new BasisPoints(b.StdMoistureBp).Percent);
        EMoistureFactor.Text = Num(new Weight(b.MoistureFactorG).Kg);
        EBagTare.Text = Num(new Weight(b.BagTareG).Kg);
        ETharugu.Text = Num(new Weight(b.TharuguG).Kg);
        ETharuguBasis.SelectedValue = b.TharuguBasis;
        EOtherDed.Text = Num(new Weight(b.OtherDeductionG).Kg);
        EHamali.Text = Num(new Money(b.HamaliPerBagP).Rupees);
        EOtherCharges.Text = Num(new Money(b.OtherChargesP).Rupees);
        EOtherChargesNote.Text = b.OtherChargesNote ?? "";
        ERemarks.Text = b.Remarks ?? "";

        UpdateWeightLock();
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
    }

    private void NoWeighment_Changed(object sender, RoutedEventArgs e)
    {
        if (_filling)
        {
            return;
        }
        if (NoWeighment.IsChecked == true)
        {
            PendingGrid.SelectedItem = null;
            _weighment = null;
            WeighmentText.Text = "Weight entered by hand (no weighbridge)";
            // The weight box is cleared so a weighbridge weight from an earlier selection is not
            // kept as a hand entry.
            EGross.Text = "";
            EGross.Focus();
        }
        else
        {
            // Unticking does not restore a weighment. _weighment stays null, so Save_Click refuses
            // the bill until a pending row is selected.
            WeighmentText.Text = "Select a vehicle from Pending weighments (right side).";
        }
        UpdateWeightLock();
        Recalculate();
    }

    /// <summary>The weight box is only editable without a weighbridge.</summary>
    private void UpdateWeightLock() => EGross.IsReadOnly = NoWeighment.IsChecked != true;

    /// <summary>Reads the form into the service input. Throws BusinessRuleException on bad input.</summary>
    private PurchaseBillInput ReadForm()
    {
        // Blank bags read as 0. Any other text must be a whole number in the invariant culture.
        var bags = EBags.Text.Trim();
        int bagsValue = 0;
        if (bags.Length > 0 && !int.TryParse(bags, System.Globalization.NumberStyles.Integer,
                Inv, out bagsValue))
        {
            throw new BusinessRuleException("Bags: enter a whole number.");
        }

        // Missing selections become 0 here, and Save_Click rejects them. An edited bill keeps its
        // own weighment; a new bill uses the selected one, or null when entered by hand.
        return new PurchaseBillInput(
            Id: _editing?.Id ?? 0,
            RowVersion: _editing?.RowVersion ?? 0,
            WeighmentId: _editing?.WeighmentId ?? _weighment?.WeighmentId,
            SupplierId: SelectedId(ESupplier) ?? 0,
            BrokerId: SelectedId(EBroker),
            GodownId: SelectedId(EGodown) ?? 0,
            ItemId: SelectedId(EItem) ?? 0,
            VarietyId: SelectedId(EVariety),
            Bags: bagsValue,
            GrossKg: Dec(EGross, "Weight"),
            BagTareKg: Dec(EBagTare, "Empty bag weight"),
            MoisturePercent: EMoisture.Text.Trim().Length == 0 ? null : Dec(EMoisture, "Moisture"),
            StdMoisturePercent: Dec(EStdMoisture, "Standard moisture"),
            MoistureFactorKg: Dec(EMoistureFactor, "Moisture deduction"),
            TharuguBasis: ETharuguBasis.SelectedValue as string ?? "PER_QTL",
            TharuguKg: Dec(ETharugu, "Tharugu"),
            OtherDeductionKg: Dec(EOtherDed, "Other deduction"),
            RatePerQtl: Dec(ERate, "Rate"),
            HamaliPerBag: Dec(EHamali, "Hamali"),
            OtherCharges: Dec(EOtherCharges, "Other charges"),
            OtherChargesNote: EOtherChargesNote.Text,
            Remarks: ERemarks.Text);
    }

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Numeric text box value; blank = 0 (or throws when required).</summary>
    private static decimal Dec(TextBox box, string label, bool allowBlank = true)
    {
        // Commas are removed first, so "1,234.5" parses as 1234.5. With the invariant culture, "."
        // is the decimal point.
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0)
        {
            if (!allowBlank)
            {
                throw new BusinessRuleException(label + ": enter a value.");
            }
            return 0m;
        }
        // NumberStyles.Number also accepts a leading sign and surrounding spaces.
        if (!decimal.TryParse(t, System.Globalization.NumberStyles.Number, Inv, out var v))
        {
            throw new BusinessRuleException(label + ": enter a number.");
        }
        return v;
    }

    /// <summary>
    /// Only a positive long counts as a selection. The "none" entry (0), no selection and any
    /// non-long value all give null.
    /// </summary>
    internal static long? SelectedId(ComboBox c)
        => c.SelectedValue is long id && id > 0 ? id : null;

    /// <summary>Live preview of the full deduction breakdown.</summary>
    private void Recalculate()
    {
        // NewBill and ShowBill call this themselves once they finish filling the form.
        if (_filling)
        {
            return;
        }
        const string dash = "—";
        try
        {
            var input = ReadForm();
            // The gross weight is converted to grams and passed to ToCalcInput alongside the
            // input.
            var gross = Weight.FromKg(input.GrossKg).Grams;
            var calc = PurchaseCalc.Compute(PurchaseService.ToCalcInput(input, gross));

            SGross.Text = Kg(gross);
            SBagLabel.Text = $"− Empty bags ({input.Bags} × {Num(input.BagTareKg)} kg)";
            SBag.Text = Kg(calc.BagDeductionG);
            // The formula shows only when moisture is above the standard. For example, 19 %
            // against a 17 % standard with a factor of 1 reads "(19 % − 17 % = 2 % × 1 kg/qtl)".
            SMoistureLabel.Text = input.MoisturePercent is { } m && m > input.StdMoisturePercent
                ? $"− Moisture ({Num(m)} % − {Num(input.StdMoisturePercent)} % = {Num(m - input.StdMoisturePercent)} % × {Num(input.MoistureFactorKg)} kg/qtl)"
                : "− Moisture";
            SMoisture.Text = Kg(calc.MoistureDeductionG);
            STharuguLabel.Text = $"− Tharugu ({Num(input.TharuguKg)} kg per {(input.TharuguBasis == "PER_BAG" ? "bag" : "qtl")})";
            STharugu.Text = Kg(calc.TharuguDeductionG);
            SOther.Text = Kg(calc.OtherDeductionG);
            SNet.Text = $"{Kg(calc.NetG)}   ({new Weight(calc.NetG).Quintals:#,##0.00} qtl)";
            SAmountLabel.Text = $"Amount @ ₹ {Num(input.RatePerQtl)} per qtl";
            SAmount.Text = new Money(calc.AmountP).ToString();
            SHamaliLabel.Text = $"− Hamali ({input.Bags} × ₹ {Num(input.HamaliPerBag)})";
            SHamali.Text = new Money(calc.HamaliP).ToString();
            SCharges.Text = new Money(calc.OtherChargesP).ToString();
            SRound.Text = new Money(calc.RoundOffP).ToString();
            SPayable.Text = $"₹ {new Money(calc.PayableP)}";
            // A cancelled bill's CalcError holds its cancel reason, so it is left alone.
            if (_editing is null || _editing.Status == "POSTED")
            {
                CalcError.Text = "";
            }
        }
        catch (BusinessRuleException ex)
        {
            // Only nag once the operator has started typing real values
            foreach (var tb in new[] {
                SGross, SBag, SMoisture, STharugu, SOther, SNet, SAmount,
                SHamali, SCharges, SRound })
            {
                tb.Text = dash;
            }
            SPayable.Text = dash;
            // Blank boxes parse as 0, so an error here can still occur. Its message is held back
            // while the weight or the rate is blank.
            bool blank = string.IsNullOrWhiteSpace(EGross.Text)
                || string.IsNullOrWhiteSpace(ERate.Text);
            if (_editing is null || _editing.Status == "POSTED")
            {
                CalcError.Text = blank ? "" : ex.Message;
            }
        }
    }

    #endregion

    #region Selection / actions

    /// <summary>
    /// Selecting a pending vehicle starts a new bill for it. Clearing the bill grid raises its
    /// handler with a null item, which does nothing.
    /// </summary>
    private void PendingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PendingGrid.SelectedItem is PendingItem p)
        {
            BillsGrid.SelectedItem = null;
            NewBill(p.W);
        }
    }

    private void BillsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BillsGrid.SelectedItem is BillItem p)
        {
            PendingGrid.SelectedItem = null;
            ShowBill(p.Bill);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        BillsGrid.SelectedItem = null;
        PendingGrid.SelectedItem = null;
        NewBill(null);
    }

    /// <summary>
    /// The check is needed because Ctrl+S calls this directly, bypassing a disabled button.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveButton.IsEnabled)
        {
            return;
        }
        CalcError.Text = "";
        try
        {
            var input = ReadForm();
            // These checks run in form order, and the first failure is the one reported.
            if (input.WeighmentId is null && NoWeighment.IsChecked != true)
            {
                throw new BusinessRuleException(
                    "Select a vehicle from Pending weighments, or tick 'Without weighbridge' and enter the weight.");
            }
            if (input.SupplierId == 0)
            {
                throw new BusinessRuleException("Select the supplier / farmer (F2 to add a new one).");
            }
            if (input.ItemId == 0)
            {
                throw new BusinessRuleException("Select the item.");
            }
            if (input.GodownId == 0)
            {
                throw new BusinessRuleException("Select the godown (F2 to add a new one).");
            }

            // The button is disabled during the service call so a second Ctrl+S cannot save twice.
            // The finally block restores it.
            SaveButton.IsEnabled = false;
            var saved = await _svc.SaveAsync(_session, input);
            Notify.Success(
                $"{saved.BillNo}: {saved.SupplierName} — payable ₹ {new Money(saved.PayableP)}.",
                _editing is null ? "Bill saved" : "Bill updated");

            // This is captured before the reset. Printing is offered only for newly created bills.
            var wasNew = _editing is null;
            await ReloadListsAsync();
            if (wasNew && await Notify.ConfirmAsync(
                    "Print bill", $"Print bill {saved.BillNo} now?", "Print"))
            {
                await PrintAsync(saved);
            }
            // ReloadListsAsync has already replaced both grid sources. Clearing the selection
            // keeps the handlers from loading a row over the new blank bill.
            PendingGrid.SelectedItem = null;
            BillsGrid.SelectedItem = null;
            NewBill(null);
        }
        catch (BusinessRuleException ex)
        {
            CalcError.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
            CalcError.BringIntoView();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Purchase bill save failed");
            CalcError.Text = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // After a successful save NewBill has set _editing to null, so this follows permission
            // alone. After a failure it also requires the edited bill to be posted.
            SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE")
                && (_editing is null || _editing.Status == "POSTED");
        }
    }

    private async void CancelBill_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is not { } b)
        {
            return;
        }
        // The owner is set so the dialog opens over this page's window.
        var dlg = new PromptWindow("Cancel bill",
            $"Bill {b.BillNo} of {b.SupplierName} will be cancelled and its paddy removed from stock. The weighment can then be billed again.",
            "Cancel bill")
        { Owner = Window.GetWindow(this) };
        // Anything but a confirmed dialog leaves the bill untouched.
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            await _svc.CancelAsync(_session, b.Id, dlg.Reason);
            Notify.Success("Bill " + b.BillNo + " cancelled.", "Saved");
            await ReloadListsAsync();
            NewBill(null);
        }
        catch (BusinessRuleException ex)
        {
            Notify.Error(ex.Message, "Not cancelled");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Purchase bill cancel failed");
            CalcError.Text = "Unexpected error: " + ex.Message;
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is { } b)
        {
            await PrintAsync(b);
        }
    }

    /// <summary>
    /// Print errors are logged and shown but not rethrown, so Save_Click still goes on to reset the
    /// form after a failed print.
    /// </summary>
    private async System.Threading.Tasks.Task PrintAsync(PurchaseBill b)
    {
        try
        {
            await PurchaseBillPrinter.PrintAsync(b, _session);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Purchase bill print failed");
            Notify.Error("Printing failed: " + ex.Message, "Please check");
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so Ctrl+S and Escape are caught before child controls handle them.
    /// Escape is ignored while a dropdown is open, so it closes the list instead of clearing the
    /// form.
    /// </summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Save_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && e.OriginalSource is not ComboBox { IsDropDownOpen: true })
        {
            Clear_Click(sender, e);
            e.Handled = true;
        }
    }

    #endregion

    /// <summary>
    /// Formats with up to three decimals and drops trailing zeros, so 17.50 becomes "17.5". The
    /// output is invariant, so Dec can read it back.
    /// </summary>
    private static string Num(decimal v) => v.ToString("0.###", Inv);
    /// <summary>
    /// Formats the Kg value with thousands separators and up to three decimals. For example, 1234.5
    /// becomes "1,234.5 kg".
    /// </summary>
    private static string Kg(long grams) => new Weight(grams).Kg.ToString("#,##0.###", Inv) + " kg";
}
