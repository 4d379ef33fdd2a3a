/*
 * Records cash and bank receipts and payments, lists vouchers for a date range, shows an account
 * ledger, party outstanding balances and a trial balance, and maintains the chart of accounts. The
 * service and the current session are resolved from App.Services when the page is built, and
 * permission codes decide which parts are shown or editable. On Loaded, the account list is loaded
 * first because it fills every account picker; then the voucher list loads and a blank form is
 * shown. Choosing a voucher row loads it into the form through _editing, and each save or cancel
 * refreshes the list and resets the form.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Core;

namespace WeldaNor.App.Views.Pages;

/// <summary>Cash, bank, journal vouchers, ledgers, day book and trial balance.</summary>
public partial class AccountsPage : UserControl
{
    private readonly AccountsService _svc = App.Services.GetRequiredService<AccountsService>();
    /// <summary>
    /// The session is taken once at construction, and every permission check on this page uses it.
    /// </summary>
    private readonly SessionInfo _session = App.Services.GetRequiredService<WeldaNor.Services.Core.UserSession>().Require();
    /// <summary>
    /// Starts empty, so FirstOrDefault lookups return null until LoadAccountsAsync fills it.
    /// </summary>
    private IReadOnlyList<AccountInfo> _accounts = Array.Empty<AccountInfo>();
    /// <summary>
    /// Null means the form holds a new voucher; only ShowVoucher sets it.
    /// </summary>
    private VoucherRow? _editing;
    /// <summary>
    /// Null means the account form creates a new account rather than editing one.
    /// </summary>
    private AccountInfo? _editingAccount;

    public AccountsPage()
    {
        InitializeComponent();
        // Without entry rights the form card is hidden and its column is set to zero width. Row
        // selection and keyboard shortcuts both check this visibility later.
        if (!_session.Has("ACCOUNTS.ENTRY"))
        {
            FormCard.Visibility = Visibility.Collapsed;
            FormColumn.Width = new GridLength(0);
        }
        if (!_session.Has("ACCOUNTS.SETUP"))
        {
            AccountForm.Visibility = Visibility.Collapsed;
        }
        EMode.ItemsSource = new[] { "Cash", "Cheque", "UPI", "NEFT / RTGS", "Adjustment" };
        // The PARTY kind is not offered here; the anonymous objects expose Code and Label for
        // binding.
        AKind.ItemsSource = AccountKinds.All.Where(k => k.Code != "PARTY").Select(k => new { k.Code, k.Label }).ToList();
        // The financial year starts on 1 April. In February it resolves to 1 April of the previous
        // year, and in June to 1 April of the current year.
        var fyStart = DateTime.Today.Month >= 4 ? new DateTime(DateTime.Today.Year, 4, 1) : new DateTime(DateTime.Today.Year - 1, 4, 1);
        // Goes back to the first of the month: on day 15, AddDays(-14).
        VFrom.SelectedDate = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
        LFrom.SelectedDate = fyStart;
        VTo.SelectedDate = LTo.SelectedDate = OAsOf.SelectedDate = TAsOf.SelectedDate = DateTime.Today;
        Loaded += async (_, _) =>
        {
            await InitAsync();
        };
    }

    /// <summary>
    /// Accounts must load before NewVoucher, which picks the default cash account from _accounts.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            await LoadAccountsAsync();
            await ShowVouchersAsync();
            NewVoucher();
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown, not only business-rule failures.
            Serilog.Log.Error(ex, "Accounts page init");
            Notify.Error(ex.Message);
        }
    }

    // ----- entry -----
    private async Task LoadAccountsAsync()
    {
        _accounts = await _svc.ListAccountsAsync(_session);
        var active = _accounts.Where(a => a.IsActive).ToList();
        // The current selections are kept because replacing ItemsSource can clear them. ECash
        // falls back to the system CASH account when nothing was selected.
        var cash = ECash.SelectedValue;
        var party = EParty.SelectedValue;
        ECash.ItemsSource = active.Where(a => a.IsCashOrBank).ToList();
        ECash.SelectedValue = cash ?? active.FirstOrDefault(a => a.SystemKey == "CASH")?.Id;
        // The party list holds every non-system account plus system BANK and CASH accounts, so
        // money can move between cash and bank.
        EParty.ItemsSource = active.Where(a => a.SystemKey is null || a.Kind is "BANK" or "CASH").ToList();
        EParty.SelectedValue = party;
        // The ledger picker and the account grid also include inactive accounts.
        LAccount.ItemsSource = _accounts;
        AccountGrid.ItemsSource = _accounts;
    }

    /// <summary>
    /// Anything other than a checked Receipt button counts as a payment.
    /// </summary>
    private string VoucherType => TypeReceipt.IsChecked == true ? "RECEIPT" : "PAYMENT";

    private void Type_Changed(object sender, RoutedEventArgs e)
    {
        // The radio Checked event can fire during InitializeComponent, before the named labels
        // exist.
        if (PartyLabel is null) { return; }
        var r = VoucherType == "RECEIPT";
        PartyLabel.Text = r ? "Received from (party / account) *" : "Paid to (party / account) *";
        CashLabel.Text = r ? "Received into (cash / bank) *" : "Paid from (cash / bank) *";
        // An existing voucher keeps the title with its number, which ShowVoucher sets.
        if (_editing is null) { FormTitle.Text = r ? "New receipt" : "New payment"; }
    }

    private void NewVoucher()
    {
        _editing = null;
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("ACCOUNTS.ENTRY");
        StatusPill.Visibility = CancelButton.Visibility = Visibility.Collapsed;
        TypePayment.IsEnabled = TypeReceipt.IsEnabled = true;
        ErrorText.Text = "";
        EDate.SelectedDate = DateTime.Today;
        EParty.SelectedValue = null;
        EParty.Text = "";
        PartyBalance.Text = "";
        // Unlike LoadAccountsAsync, this search also includes inactive accounts.
        ECash.SelectedValue = _accounts.FirstOrDefault(a => a.SystemKey == "CASH")?.Id;
        EAmount.Text = EReference.Text = ENarration.Text = "";
        EMode.Text = "Cash";
        // Called directly because the radio choice may not have changed, so no event would refresh
        // the labels.
        Type_Changed(this, new RoutedEventArgs());
        EParty.Focus();
    }

    private void ShowVoucher(VoucherRow v)
    {
        // Vouchers posted from purchase bills or sales invoices are left untouched here; the form
        // keeps its current contents.
        if (v.SourceDocType is not null)
        {
            Notify.Info($"{v.VoucherNo} is posted from the {(v.SourceDocType == "PURCHASE" ? "purchase bill" : "sales invoice")}. Change it there.");
            return;
        }
        _editing = v;
        var posted = v.Status == "POSTED";
        (v.Type == "RECEIPT" ? TypeReceipt : TypePayment).IsChecked = true;
        TypePayment.IsEnabled = TypeReceipt.IsEnabled = false;
        FormTitle.Text = (v.Type == "RECEIPT" ? "Receipt " : "Payment ") + v.VoucherNo;
        StatusPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        // Cancelled vouchers are shown read-only, and the status pill marks them.
        Form.IsEnabled = SaveButton.IsEnabled = posted && _session.Has("ACCOUNTS.ENTRY");
        CancelButton.Visibility = posted && _session.Has("ACCOUNTS.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = "";
        // The voucher date is held as yyyy-MM-dd text; ParseExact throws on any other form.
        EDate.SelectedDate = DateTime.ParseExact(v.Date, "yyyy-MM-dd", Inv);
        EParty.SelectedValue = v.PartyAccountId;
        ECash.SelectedValue = v.CashAccountId;
        EAmount.Text = v.Amount.ToString("0.00", Inv);
        EMode.Text = v.Mode ?? "";
        EReference.Text = v.Reference ?? "";
        ENarration.Text = v.Narration ?? "";
    }

    private async void EParty_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EParty.SelectedValue is not long id) { PartyBalance.Text = ""; return; }
        try
        {
            // Reads the ledger for today only and takes the last row's running balance as the
            // current one. A negative balance, such as -1500, is credit and reads "we have to
            // pay"; a positive one reads "to receive".
            var led = await _svc.LedgerAsync(_session, id, DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today));
            var bal = led[^1].Balance;
            PartyBalance.Text = bal == 0 ? "Balance: nil" : $"Balance: ₹ {led[^1].BalanceText}" + (bal < 0 ? "  (we have to pay)" : "  (to receive)");
        }
        catch (BusinessRuleException) { PartyBalance.Text = ""; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S calls this directly, so the button's disabled state must be checked by hand.
        if (!SaveButton.IsEnabled) { return; }
        try
        {
            ErrorText.Text = "";
            if (EParty.SelectedValue is not long party) { throw new BusinessRuleException("Select the party or account."); }
            if (ECash.SelectedValue is not long cash) { throw new BusinessRuleException("Select the cash or bank account."); }
            // Commas are stripped and invariant culture is used, so "1,250.50" parses as 1250.50.
            if (!decimal.TryParse(EAmount.Text.Trim().Replace(",", ""), NumberStyles.Number, Inv, out var amt))
            { throw new BusinessRuleException("Amount: enter a number."); }
            // Disabled while saving so a second click or Ctrl+S cannot submit twice; the finally
            // block re-enables it.
            SaveButton.IsEnabled = false;
            var creating = _editing is null;
            // A new voucher sends Id 0 and RowVersion 0; an edit sends the loaded row's values.
            await _svc.SaveCashVoucherAsync(_session, new CashVoucherInput(
                _editing?.Id ?? 0L, _editing?.RowVersion ?? 0L, VoucherType,
                DateOnly.FromDateTime(EDate.SelectedDate ?? DateTime.Today), cash, party, amt,
                EMode.Text, EReference.Text, ENarration.Text));
            Notify.Success($"{(VoucherType == "RECEIPT" ? "Receipt" : "Payment")} of ₹ {Money.FromRupees(amt)} saved.",
                creating ? "Saved" : "Updated");
            // Clearing the selection lets a later click on the same row raise SelectionChanged
            // again.
            VoucherGrid.SelectedItem = null;
            await ShowVouchersAsync();
            NewVoucher();
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
        }
        finally
        {
            // Recomputed from the final state: after a successful save _editing is null, so entry
            // rights alone decide.
            SaveButton.IsEnabled = _session.Has("ACCOUNTS.ENTRY") && (_editing is null || _editing.Status == "POSTED");
        }
    }

    private async void CancelVoucher_Click(object sender, RoutedEventArgs e)
    {
        // Captured locally because NewVoucher clears _editing after the awaits.
        var v = _editing;
        if (v is null) { return; }
        var prompt = new PromptWindow("Cancel voucher",
            $"{v.VoucherNo} (₹ {v.Amount:#,##0.00}) will be cancelled and removed from the ledgers.", "Cancel voucher")
        { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) { return; }
        try
        {
            // The reason typed in the prompt is passed on to the service.
            await _svc.CancelCashVoucherAsync(_session, v.Id, prompt.Reason);
            Notify.Success($"{v.VoucherNo} cancelled.", "Saved");
            await ShowVouchersAsync();
            NewVoucher();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { VoucherGrid.SelectedItem = null; NewVoucher(); }

    // ----- vouchers list -----
    private static DateOnly D(System.Windows.Controls.DatePicker p) =>
        DateOnly.FromDateTime(p.SelectedDate ?? DateTime.Today);

    private async Task ShowVouchersAsync()
    {
        // A date picker with no date falls back to today.
        var rows = await _svc.ListVouchersAsync(_session, D(VFrom), D(VTo));
        VoucherGrid.ItemsSource = rows.Select(v => new VoucherItem(v)).ToList();
    }

    // Named results for the read-only grids (DataGrid columns bind to properties).
    public sealed record VoucherItem(VoucherRow V)
    {
        public string DateText => Fmt.Date(V.Date);

        /// <summary>
        /// Unknown type codes are shown as they are.
        /// </summary>
        public string TypeText => V.Type switch
        {
            "PAYMENT" => "Payment", "RECEIPT" => "Receipt", "PURCHASE" => "Purchase bill", "SALES" => "Sales invoice", _ => V.Type,
        };

        /// <summary>
        /// Any status other than POSTED is shown as Cancelled; posted rows show nothing.
        /// </summary>
        public string StatusText => V.Status == "POSTED" ? "" : "Cancelled";
    }

    public sealed record LedgerItem(LedgerRow Row)
    {
        public string DateText => Fmt.Date(Row.Date);
        /// <summary>
        /// Rupees are multiplied by 100 and the cast truncates toward zero, so 12.349 becomes 1234.
        /// </summary>
        public string DebitText => Row.Debit == 0 ? "" : new Money((long)(Row.Debit * 100)).ToString();
        public string CreditText => Row.Credit == 0 ? "" : new Money((long)(Row.Credit * 100)).ToString();
    }

    private async void ShowVouchers_Click(object sender, RoutedEventArgs e) => await ShowVouchersAsync();

    private void VoucherGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rows load into the form only when the entry card is shown.
        if (VoucherGrid.SelectedItem is VoucherItem row && FormCard.Visibility == Visibility.Visible)
        {
            ShowVoucher(row.V);
        }
    }

    // ----- ledger -----
    private async void ShowLedger_Click(object sender, RoutedEventArgs e) => await ShowLedgerAsync();

    private async Task ShowLedgerAsync()
    {
        if (LAccount.SelectedValue is not long id)
        {
            Notify.Info("Select an account.");
            return;
        }
        try
        {
            var rows = await _svc.LedgerAsync(_session, id, D(LFrom), D(LTo));
            LedgerGrid.ItemsSource = rows.Select(r => new LedgerItem(r)).ToList();
            // The totals are converted the same way as LedgerItem, and the closing figure is the
            // last row's balance.
            LedgerTotal.Text = $"Debit ₹ {new Money((long)(rows.Sum(r => r.Debit) * 100))}   ·   " +
                              $"Credit ₹ {new Money((long)(rows.Sum(r => r.Credit) * 100))}   ·   " +
                              $"Closing {rows[^1].BalanceText}";
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message); }
    }

    private async void ShowOutstanding_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = await _svc.BalancesAsync(_session, D(OAsOf), partiesOnly: true);
            OutstandingGrid.ItemsSource = rows;
            // Debit sums are shown as amounts to receive and credit sums as amounts to pay.
            OutstandingTotal.Text = $"To receive ₹ {Money.FromRupees(rows.Sum(r => r.Debit))}   ·   To pay ₹ {Money.FromRupees(rows.Sum(r => r.Credit))}";
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message); }
    }

    private async void ShowTrial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = await _svc.BalancesAsync(_session, D(TAsOf), partiesOnly: false);
            TrialGrid.ItemsSource = rows;
            var debit = rows.Sum(r => r.Debit);
            var credit = rows.Sum(r => r.Credit);
            // The check is exact decimal equality, and any gap is shown as an absolute value.
            TrialTotal.Text = $"Total debit ₹ {Money.FromRupees(debit)}   ·   Total credit ₹ {Money.FromRupees(credit)}" +
                             (debit == credit ? "   ·   balanced" : $"   ·   difference ₹ {Money.FromRupees(Math.Abs(debit - credit))} (check opening balances)");
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message); }
    }

    private async void BalanceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Shared by the outstanding and trial balance grids; it acts on the sender's selected row.
        if (sender is not DataGrid g || g.SelectedItem is not BalanceRow row) { return; }
        LAccount.SelectedValue = row.AccountId;
        Tabs.SelectedItem = LedgerTab;
        // The ledger uses the current LFrom and LTo range, not the balance grid's as-of date.
        await ShowLedgerAsync();
    }

    // ----- accounts page -----
    private void NewAccount_Click(object sender, RoutedEventArgs e)
    {
        AccountGrid.SelectedItem = null;
        _editingAccount = null;
        AName.Text = AOpening.Text = "";
        AName.IsEnabled = AKind.IsEnabled = true;
        // New accounts default to the BANK kind with a debit opening balance.
        AKind.SelectedValue = "BANK";
        AOpeningDr.IsChecked = true;
        AName.Focus();
    }

    private void AccountGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AccountGrid.SelectedItem is not AccountInfo a) { return; }
        _editingAccount = a;
        AName.Text = a.Name;
        AKind.SelectedValue = a.Kind;
        // Accounts linked to a party or with a system key keep their name and kind fixed; only the
        // opening balance can be edited.
        var locked = a.PartyId is not null || a.SystemKey is not null;
        AName.IsEnabled = AKind.IsEnabled = !locked;
        // Opening carries the side in its sign: -2500 shows "2500.00" with Cr checked, and zero
        // shows blank with Dr checked.
        AOpening.Text = a.Opening == 0 ? "" : Math.Abs(a.Opening).ToString("0.00", Inv);
        (a.Opening < 0 ? AOpeningCr : AOpeningDr).IsChecked = true;
    }

    private async void SaveAccount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Blank text means a zero opening balance; any other text must parse, or the save
            // stops with a message.
            var opening = AOpening.Text.Trim().Replace(",", "").Length == 0
                ? 0m
                : decimal.TryParse(AOpening.Text.Trim().Replace(",", ""), NumberStyles.Number, Inv, out var v)
                    ? v : throw new BusinessRuleException("Opening: enter a number.");
            // A credit opening is stored as negative: 500 with Cr checked becomes -500.
            if (AOpeningCr.IsChecked == true) { opening = -opening; }
            // The record's with copy keeps the Id and other fields of an edited account and
            // changes only the name, kind and opening.
            var a = (_editingAccount ?? new AccountInfo(0, "", "BANK", null, null, null, null, 0m, true, 0L)) with
            {
                Name = AName.Text,
                Kind = AKind.SelectedValue as string ?? _editingAccount?.Kind ?? "BANK",
                Opening = opening,
            };
            await _svc.SaveAccountAsync(_session, a);
            Notify.Success($"Account '{AName.Text.Trim()}' saved.", "Saved");
            // The reload refreshes every account picker and grid, so the new account can be chosen
            // at once.
            await LoadAccountsAsync();
            NewAccount_Click(sender, e);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not saved"); }
    }

    // ----- shortcuts -----
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // IsVisible is also false while the page itself is hidden, so the shortcuts then do
        // nothing.
        if (!FormCard.IsVisible) { return; }
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Save_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Escape from an open combo drop-down is left to close the list instead of clearing the
        // form.
        if (e.Key == Key.Escape && (e.OriginalSource is not ComboBox cb || !cb.IsDropDownOpen))
        {
            Clear_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Used for all amount and date parsing and formatting on this page, so input does not depend
    /// on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
