/*
 * Code-behind for the sales invoice page, where an invoice is started from a pending dispatch
 * weighment or typed in freely, then saved, printed or cancelled. After the page loads it fills
 * the customer list, the pending-dispatch grid and the invoice list for the chosen dates, then
 * opens a blank form. The form's mode is held in _editing (a saved invoice) and _dispatch (the
 * weighment it started from). Lines live in an observable collection, and every change to it asks
 * SalesService for a fresh tax quote. Saving, cancelling and clearing each reload the lists and
 * reset the form to a new invoice.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Sales;
using Serilog;

namespace WeldaNor.App.Views.Pages;

/// <summary>
/// Sales invoices: weighment-linked (pending dispatches) or a standalone invoice (type
/// the vehicle, pick the lines from stock). A saved invoice is only ever undone by
/// cancelling, and its number stays used.
/// </summary>
public partial class SalesPage
{
    /// <summary>
    /// Numbers are parsed and formatted with the invariant culture, so the decimal point is always
    /// '.' whatever the user's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SalesService _svc = App.Services.GetRequiredService<SalesService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    /// <summary>
    /// The session is taken once, when the page is built, and is passed to every service call and
    /// permission check.
    /// </summary>
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// This is the line grid's source, and the constructor hooks its CollectionChanged to Requote,
    /// so any add, remove or clear refreshes the totals.
    /// </summary>
    private readonly ObservableCollection<LineRow> _lines = [];

    /// <summary>
    /// Non-null while a saved invoice is shown; its Id and RowVersion go to SaveAsync, and its Id
    /// goes to SaleableStockAsync. Null means a new invoice.
    /// </summary>
    private SalesInvoice? _editing;
    /// <summary>
    /// The dispatch a new invoice was started from; only its WeighmentId is used, when saving.
    /// </summary>
    private PendingDispatch? _dispatch;
    /// <summary>
    /// Raised on every Requote call; an awaited quote is applied only if no newer call has started
    /// since.
    /// </summary>
    private int _quoteVersion;

    /// <summary>
    /// Kg is in kilograms and Rate is per quintal. Bags is 0 when the bags box was left blank.
    /// </summary>
    public sealed record LineRow(SaleableStock Stock, int Bags, decimal Kg, decimal Rate)
    {
        /// <summary>
        /// With a variety this gives "Item · Variety"; without one it is just the item name.
        /// </summary>
        public string ItemText => Stock.ItemName + (Stock.VarietyName is null ? "" : " · " + Stock.VarietyName);
    }

    public sealed record PendingItem(PendingDispatch D)
    {
        public string SlipNo => D.SlipNo;
        public string DateText => Fmt.Date(D.BusinessDate);
        public string VehicleNumber => D.VehicleNumber;
        public string PartyName => D.PartyName;
        public int? Bags => D.Bags;
        /// <summary>
        /// Whole kilograms with thousands separators, so 12345.6 is shown as "12,346".
        /// </summary>
        public string NetText => D.NetKg.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    public sealed record InvoiceItem(SalesInvoice I)
    {
        public string DateText => Fmt.Date(I.InvoiceDate);
        /// <summary>
        /// QtyG holds grams (ShowInvoice divides it by 1000 to get kg), and the summed lines are
        /// shown in quintals to two decimals.
        /// </summary>
        public string QtlText => new Weight(I.Lines.Sum(l => l.QtyG)).Quintals.ToString("#,##0.00", CultureInfo.InvariantCulture);
        public string TaxableText => new Money(I.TaxableP).ToString();
        public string TaxText => new Money(I.CgstP + I.SgstP + I.IgstP).ToString();
        public string TotalText => new Money(I.TotalP).ToString();
        /// <summary>
        /// Only POSTED shows blank; any other status is shown as "Cancelled".
        /// </summary>
        public string StatusText => I.Status == "POSTED" ? "" : "Cancelled";
    }

    public SalesPage()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = _lines;
        _lines.CollectionChanged += (_, _) => Requote();
        // First day of the current month: on the 17th, Day - 1 = 16, so sixteen days are
        // subtracted.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;

        // The first callback reloads customers after a quick-add and selects the new record. The
        // second builds the prefill: the typed text becomes the name only when no existing
        // customer is selected, and the role is always CUSTOMER.
        MasterQuickAdd.Attach(ECustomer, "parties", async saved =>
        {
            await LoadCustomersAsync();
            ECustomer.SelectedValue = saved.Id;
        }, () =>
        {
            var prefill = new MasterRecord();
            if (ECustomer.SelectedValue is not long && ECustomer.Text?.Trim() is { Length: > 0 } typed) { prefill["name"] = typed; }
            prefill["roles"] = new[] { "CUSTOMER" };
            return prefill;
        });
        // Setup runs on each Loaded event, so coming back to the page reloads the lists and resets
        // the form.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // Customers are loaded first so the combo has items before any selection is set. A failure
        // anywhere is logged and shown instead of being thrown.
        try { await LoadCustomersAsync(); await ReloadAsync(); NewInvoice(null); }
        catch (Exception ex) { Log.Error(ex, "Sales page init"); Notify.Error(ex.Message); }
    }

    private async Task LoadCustomersAsync()
    {
        var items = await _masters.LookupAsync("parties", _session);
        // Inactive parties are left out, so they cannot be chosen for an invoice.
        ECustomer.ItemsSource = items.Where(p => p.IsActive).ToList();
    }

    private async Task ReloadAsync()
    {
        var pend = (await _svc.ListPendingDispatchesAsync(_session)).Select(d => new PendingItem(d)).ToList();
        PendingGrid.ItemsSource = pend;
        // The tab header shows how many dispatches are waiting, for example "Pending dispatches
        // (3)".
        PendingTab.Header = $"Pending dispatches ({pend.Count})";

        // An empty date picker falls back to today.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var list = (await _svc.ListAsync(_session, from, to)).Select(i => new InvoiceItem(i)).ToList();
        InvoiceGrid.ItemsSource = list;
        // Cancelled invoices still appear in the grid, but the footer totals count POSTED ones
        // only.
        var posted = list.Where(i => i.I.Status == "POSTED").ToList();
        InvoiceTotal.Text = $"{posted.Count} invoice(s)   ·   " +
                            $"{new Weight(posted.Sum(i => i.I.Lines.Sum(l => l.QtyG))).Quintals:#,##0.00} qtl   ·   " +
                            $"taxable ₹ {new Money(posted.Sum(i => i.I.TaxableP))}   ·   GST ₹ {new Money(posted.Sum(i => i.I.CgstP + i.I.SgstP + i.I.IgstP))}   ·   total ₹ {new Money(posted.Sum(i => i.I.TotalP))}";
    }

    private async Task ReloadStockAsync()
    {
        // The open invoice's Id is passed, or 0 when none is open.
        EStock.ItemsSource = await _svc.SaleableStockAsync(_session, _editing?.Id ?? 0);
    }

    private async void Show_Click(object sender, System.Windows.RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Resets the form to a new invoice, prefilled from d when one is given. It is async void, so
    /// callers carry on before the stock list has loaded.
    /// </summary>
    private async void NewInvoice(PendingDispatch? d)
    {
        _editing = null;
        _dispatch = d;
        FormTitle.Text = "New sales invoice";
        StatusPill.Visibility = CancelButton.Visibility = PrintButton.Visibility = System.Windows.Visibility.Collapsed;
        // Without SALES.CREATE the form and the Save button stay disabled.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("SALES.CREATE");
        SaveButton.Content = "Save invoice (Ctrl+S)";
        ErrorText.Text = "";
        WeighmentText.Text = d is null
            ? "No dispatch weighment — pick one from the right, or just type the vehicle."
            : $"Slip {d.SlipNo}  ·  {d.VehicleNumber}  ·  {Fmt.Date(d.BusinessDate)}  ·  net {d.NetKg:#,##0} kg";
        ECustomer.SelectedValue = d?.PartyId;
        // Setting SelectedValue to null does not clear typed text, so the text is cleared
        // explicitly.
        if (d?.PartyId == null) { ECustomer.Text = ""; }
        EVehicle.Text = d?.VehicleNumber ?? "";
        // A weighment-linked invoice keeps the weighed vehicle, and only a standalone one lets the
        // user type it.
        EVehicle.IsReadOnly = d != null;
        // Clearing the lines triggers Requote, which resets the summary to dashes.
        _lines.Clear();
        ERemarks.Text = EBags.Text = EKg.Text = ERate.Text = "";
        FormScroll.ScrollToTop();

        // The stock list must be loaded before the dispatch's item can be selected from it.
        await ReloadStockAsync();
        if (d != null)
        {
            // pre-load the weighment's item (and variety, if it has one) as the stock row to sell
            EStock.SelectedItem = (EStock.ItemsSource as IEnumerable<SaleableStock>)?
                .Where(s => s.ItemId == d.ItemId && (d.VarietyId is null || s.VarietyId == d.VarietyId))
                .OrderByDescending(s => s.Kg).FirstOrDefault();
            // Selecting stock above auto-fills EKg with the stock quantity because EKg was just
            // cleared; this line then replaces it with the weighed net kg.
            EKg.Text = d.NetKg.ToString("0.###", Inv);
            EBags.Text = d.Bags?.ToString(Inv) ?? "";
        }
        // Focus is queued at Input priority so it runs after the pending UI updates. It goes to
        // the rate when the customer is already known, otherwise to the customer.
        _ = Dispatcher.BeginInvoke(() => (d?.PartyId != null ? (System.Windows.UIElement)ERate : ECustomer).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void ShowInvoice(SalesInvoice inv)
    {
        _editing = inv;
        _dispatch = null;
        FormTitle.Text = $"Sales invoice {inv.InvoiceNo}";
        StatusPill.Visibility = PrintButton.Visibility = System.Windows.Visibility.Visible;
        CancelButton.Visibility = inv.Status == "POSTED" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Editing needs SALES.CREATE and a POSTED invoice, so a cancelled invoice opens read-only.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("SALES.CREATE") && inv.Status == "POSTED";
        SaveButton.Content = "Save changes (Ctrl+S)";
        ErrorText.Text = "";
        WeighmentText.Text = inv.WeighmentId is { } w ? $"Linked to weighment #{w}." : "Standalone invoice.";
        ECustomer.SelectedValue = inv.CustomerId;
        EVehicle.Text = inv.VehicleNumber ?? "";
        EVehicle.IsReadOnly = true;
        ERemarks.Text = inv.Remarks ?? "";
        _lines.Clear();
        foreach (var l in inv.Lines)
        {
            // Each saved line is rebuilt as a stock row whose available kg equals the line's own
            // kg. RateP is in hundredths, so 245050 becomes a rate of 2450.50.
            _lines.Add(new LineRow(new SaleableStock(l.ItemId, l.ItemName, l.VarietyId, l.VarietyName,
                l.GodownId, l.GodownName, l.Bags, l.QtyG / 1000m), l.Bags, l.QtyG / 1000m, (decimal)l.RateP / 100));
        }
        await ReloadStockAsync();
        FormScroll.ScrollToTop();
    }

    // ---------------------------------------------------------------- lines editor

    private void ECustomer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Requote();

    private void EStock_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Kg is auto-filled with the full available quantity only when the kg box is empty, so a
        // typed amount is never overwritten.
        if (EStock.SelectedItem is SaleableStock s && EKg.Text.Trim().Length == 0)
        {
            EKg.Text = s.Kg.ToString("0.###", Inv);
        }
    }

    /// <summary>
    /// Spaces and thousands commas are removed first, so "1,250.5" gives 1250.5. An empty box gives
    /// 0, and any other text throws with the field label.
    /// </summary>
    private static decimal Dec(Wpf.Ui.Controls.TextBox box, string label)
    {
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) { return 0; }
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var d)) { throw new BusinessRuleException($"{label}: enter a number."); }
        return d;
    }

    private void AddLine_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            if (EStock.SelectedItem is not SaleableStock s) { throw new BusinessRuleException("Select the item from stock."); }
            var kg = Dec(EKg, "Kg");
            var rate = Dec(ERate, "Rate");
            if (kg <= 0) { throw new BusinessRuleException("Enter the kg."); }
            if (rate <= 0) { throw new BusinessRuleException("Enter the rate per quintal."); }
            // Kg already on the form from the same item, variety and godown. With 1000 kg in stock
            // and 600 kg already added, a further 500 kg makes 1100 and is refused.
            var already = _lines.Where(l => l.Stock.ItemId == s.ItemId && l.Stock.VarietyId == s.VarietyId && l.Stock.GodownId == s.GodownId).Sum(l => l.Kg);
            if (kg + already > s.Kg) { throw new BusinessRuleException($"Only {s.Kg:#,##0.###} kg of {s.ItemName} in {s.GodownName}."); }
            var bags = EBags.Text.Trim();
            var bagCount = 0;
            // A blank bags box means 0 bags; only text that is not a whole number is rejected.
            if (bags.Length > 0 && !int.TryParse(bags, NumberStyles.Integer, Inv, out bagCount))
            {
                throw new BusinessRuleException("Bags: enter a whole number.");
            }
            _lines.Add(new LineRow(s, bagCount, kg, rate));
            // Stock, kg and bags are cleared after adding, but the rate is kept for the next line.
            EStock.SelectedItem = null;
            EBags.Text = EKg.Text = "";
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private void RemoveLine_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The row comes from the button's Tag, and nothing is removed while the form is disabled.
        if (sender is System.Windows.FrameworkElement { Tag: LineRow row } && Form.IsEnabled)
        {
            _lines.Remove(row);
        }
    }

    /// <summary>
    /// Both the quote and the save build their line inputs through this one mapping.
    /// </summary>
    private List<SalesLineInput> Lines() => _lines
        .Select(l => new SalesLineInput(l.Stock.ItemId, l.Stock.VarietyId, l.Stock.GodownId, l.Bags, l.Kg, l.Rate)).ToList();

    private async void Requote()
    {
        // Say quotes 5 and 6 start in quick succession: if 5 returns after 6, the version check
        // drops it.
        var version = ++_quoteVersion;
        try
        {
            // With no lines the service is not called. Because the version was already raised, any
            // quote still in flight is ignored.
            if (_lines.Count == 0)
            {
                foreach (var t in new[] { STaxable, SCgst, SSgst, SIgst, SRound, STotal }) { t.Text = "—"; }
                GstText.Text = "";
                return;
            }
            // With no customer selected, 0 is sent as the customer id.
            var customer = (ECustomer.SelectedValue as long?) ?? 0L;
            var (interState, state, c) = await _svc.QuoteAsync(_session, customer, Lines());
            if (version != _quoteVersion) { return; }
            STaxable.Text = new Money(c.TaxableP).ToString();
            SCgst.Text = new Money(c.CgstP).ToString();
            SSgst.Text = new Money(c.SgstP).ToString();
            SIgst.Text = new Money(c.IgstP).ToString();
            SRound.Text = new Money(c.RoundOffP).ToString();
            STotal.Text = "₹ " + new Money(c.TotalP);
            GstText.Text = customer == 0
                ? ""
                : interState
                    ? $"Other state ({state}) — IGST"
                    : "Within the state — CGST + SGST" + (state is null ? " (customer has no GSTIN / state)" : "");
        }
        catch (BusinessRuleException ex)
        {
            // Only the latest quote's error is shown, so a stale failure cannot overwrite the
            // message.
            if (version == _quoteVersion) { ErrorText.Text = ex.Message; }
        }
    }

    // ---------------------------------------------------------------- actions

    private void PendingGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PendingGrid.SelectedItem is PendingItem p)
        {
            // Clearing the other grid raises its SelectionChanged, but with a null item it does
            // nothing.
            InvoiceGrid.SelectedItem = null;
            NewInvoice(p.D);
        }
    }

    private void InvoiceGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (InvoiceGrid.SelectedItem is InvoiceItem i)
        {
            PendingGrid.SelectedItem = null;
            ShowInvoice(i.I);
        }
    }

    private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        PendingGrid.SelectedItem = InvoiceGrid.SelectedItem = null;
        NewInvoice(null);
    }

    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ctrl+S calls this handler directly, so a disabled button must still block the save.
        if (!SaveButton.IsEnabled) { return; }
        ErrorText.Text = "";
        try
        {
            // A customer must be picked from the list; typed text alone is not an id.
            if (ECustomer.SelectedValue is not long customer) { throw new BusinessRuleException("Select the customer (F2 to add a new one)."); }
            if (_lines.Count == 0) { throw new BusinessRuleException("Add at least one item (select from stock, enter kg and rate, press Add)."); }
            // The button is re-enabled by the finally block from the permission and the open
            // invoice's status.
            SaveButton.IsEnabled = false;
            var isNew = _editing is null;
            // An existing invoice keeps its own weighment link, while a new one takes the
            // dispatch's. Id and RowVersion are 0 for a new invoice.
            var saved = await _svc.SaveAsync(_session, new SalesInvoiceInput(
                _editing?.Id ?? 0, _editing?.RowVersion ?? 0, customer, _editing?.WeighmentId ?? _dispatch?.WeighmentId,
                EVehicle.Text, ERemarks.Text, Lines()));
            Notify.Success($"{saved.InvoiceNo}: {saved.CustomerName} — ₹ {new Money(saved.TotalP)}.",
                isNew ? "Invoice saved" : "Invoice updated");
            await ReloadAsync();
            // Printing is offered only for a newly created invoice, not after an update.
            if (isNew && await Notify.ConfirmAsync("Print invoice", $"Print invoice {saved.InvoiceNo} now?", "Print"))
            {
                await PrintAsync(saved);
            }
            PendingGrid.SelectedItem = InvoiceGrid.SelectedItem = null;
            // Once saved, the form always returns to a blank new invoice.
            NewInvoice(null);
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; Notify.Error(ex.Message, "Not saved"); ErrorText.BringIntoView(); }
        catch (Exception ex) { Log.Error(ex, "Sales invoice save failed"); ErrorText.Text = "Unexpected error: " + ex.Message; }
        finally { SaveButton.IsEnabled = _session.Has("SALES.CREATE") && (_editing is null || _editing.Status == "POSTED"); }
    }

    private async void CancelInvoice_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var inv = _editing;
        if (inv is null) { return; }
        // The warning names the invoice and customer, and the reason typed in the dialog goes to
        // CancelAsync.
        var dlg = new PromptWindow("Cancel invoice",
            $"Invoice {inv.InvoiceNo} of {inv.CustomerName} will be cancelled and its stock returned. The number stays used (GST rules).",
            "Cancel invoice", false) { Owner = System.Windows.Window.GetWindow(this) };
        // Closing or dismissing the dialog leaves the invoice untouched.
        if (dlg.ShowDialog() != true) { return; }
        try
        {
            await _svc.CancelAsync(_session, inv.Id, dlg.Reason);
            Notify.Success("Invoice " + inv.InvoiceNo + " cancelled.", "Saved");
            await ReloadAsync();
            // Only BusinessRuleException is caught here and shown as "Not cancelled".
            NewInvoice(null);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
    }

    private async void Print_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Printing needs a saved invoice that is open on the form.
        if (_editing is not null) { await PrintAsync(_editing); }
    }

    private async Task PrintAsync(SalesInvoice inv)
    {
        // Print errors are logged and shown, and never reach the caller, so a failed print after
        // saving does not stop the form reset.
        try { await InvoicePrinter.PrintAsync(inv, _session); }
        catch (Exception ex) { Log.Error(ex, "Invoice print failed"); Notify.Error("Printing failed: " + ex.Message); }
    }

    // ---------------------------------------------------------------- keys

    private void Page_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The modifiers must be exactly Control, so Ctrl+Shift+S is not treated as save.
        if (e.Key == System.Windows.Input.Key.S
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            // Marking the key handled keeps the text box that has focus from also receiving the S.
            Save_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // an open dropdown closes first instead of clearing the form
            if (e.OriginalSource is System.Windows.Controls.ComboBox box && box.IsDropDownOpen) { return; }
            // Escape clears both grid selections and starts a new blank invoice.
            Clear_Click(sender, e);
            e.Handled = true;
        }
    }
}
