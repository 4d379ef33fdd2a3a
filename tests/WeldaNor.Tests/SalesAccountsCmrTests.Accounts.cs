/*
 * Tests the accounts service end to end on a fresh host: cash and bank vouchers from entry to
 * cancellation, the chart of accounts with opening balances, ledgers and balance lists as of a
 * date, and the start-up sync that rebuilds missing postings. The helpers look up the cash and
 * party account ids from the account list, and build new vouchers and accounts with zero id and
 * row version. Balances read debit as positive and credit as negative, and each edit or cancel
 * must carry the row version last read.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Sales;

namespace WeldaNor.Tests;

/// <summary>Accounts: cash/bank vouchers (I1), chart of accounts (I2), ledger/outstanding/trial balance (I3), sync (I4).</summary>
public partial class SalesAccountsCmrTests
{
    /// <summary>
    /// Each party has exactly one account, so Single fails if a party has none or more than one.
    /// </summary>
    private static async Task<(long Cash, long Supplier, long Customer)> VoucherAccountsAsync(TestHost h, long supplierId, long customerId)
    {
        IReadOnlyList<AccountInfo> accounts = await h.Get<AccountsService>().ListAccountsAsync(h.Session);
        return (accounts.Single(a => a.SystemKey == "CASH").Id, accounts.Single(a => a.PartyId == supplierId).Id, accounts.Single(a => a.PartyId == customerId).Id);
    }

    /// <summary>
    /// Id and row version 0 make this a new voucher; the mode is always CASH.
    /// </summary>
    private static CashVoucherInput Voucher(string type, DateOnly date, long cashOrBank, long other, decimal amount, string? narration = null)
        => new(0, 0, type, date, cashOrBank, other, amount, "CASH", null, narration);

    /// <summary>
    /// An account with no party and a signed opening: positive for a debit, negative for a credit.
    /// </summary>
    private static Task<long> NewAccountAsync(TestHost h, string name, string kind, decimal opening)
        => h.Get<AccountsService>().SaveAccountAsync(h.Session, new AccountInfo(0, name, kind, null, null, null, null, opening, true, 0));

    [Fact]
    public async Task CashVouchers_PaymentAndReceipt_AreNumberedListedEditedAndCancelled_AndMoveTheCashLedger()
    {
        await using TestHost h = await TestHost.StartAsync();
        var acc = h.Get<AccountsService>();
        (long cash, long supplier, long customer) = await VoucherAccountsAsync(h,
            await PartyAsync(h, "Murugan Paddy Traders", "SUPPLIER"), await PartyAsync(h, "Ravi Traders", "CUSTOMER"));
        DateOnly today = h.Clock.Today;

        long pv = await acc.SaveCashVoucherAsync(h.Session, Voucher("PAYMENT", today, cash, supplier, 25_000m, "Advance for paddy"));
        await acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, cash, customer, 10_000m));
        IReadOnlyList<VoucherRow> list = await acc.ListVouchersAsync(h.Session, today, today);
        // Payments and receipts have separate number series, each starting at 00001. The receipt
        // is listed first, so list[1] is the payment.
        Assert.Equal([($"RV/{Fy}/00001", "RECEIPT", "Ravi Traders", 10_000m), ($"PV/{Fy}/00001", "PAYMENT", "Murugan Paddy Traders", 25_000m)],
            list.Select(v => (v.VoucherNo, v.Type, v.Particulars, v.Amount)));

        // Edit the payment down to ₹20,000.
        await acc.SaveCashVoucherAsync(h.Session, Voucher("PAYMENT", today, cash, supplier, 20_000m, "Advance for paddy") with { Id = pv, RowVersion = list[1].RowVersion });
        IReadOnlyList<LedgerRow> ledger = await acc.LedgerAsync(h.Session, cash, today, today);
        // The cash ledger runs from the opening: the ₹20,000 payment credits it to −20,000 and the
        // ₹10,000 receipt brings it to −10,000.
        Assert.Equal([("Opening balance", 0m, 0m, 0m), ("Murugan Paddy Traders", 0m, 20_000m, -20_000m), ("Ravi Traders", 10_000m, 0m, -10_000m)],
            ledger.Select(l => (l.Particulars, l.Debit, l.Credit, l.Balance)));
        // The supplier's account shows the ₹20,000 paid as a debit.
        Assert.Equal(20_000m, await BalanceOfAsync(h, "Murugan Paddy Traders"));

        await acc.CancelCashVoucherAsync(h.Session, pv, "Entered twice by mistake");
        VoucherRow cancelled = (await acc.ListVouchersAsync(h.Session, today, today)).Single(v => v.Id == pv);
        // A cancelled voucher stays listed with its amount; only its status changes.
        Assert.Equal(("CANCELLED", 20_000m), (cancelled.Status, cancelled.Amount));
        // With the payment gone, only the ₹10,000 receipt is left in cash.
        Assert.Equal(10_000m, (await acc.LedgerAsync(h.Session, cash, today, today))[^1].Balance);
        // The supplier had no other entries, so the helper finds no balance at all.
        Assert.Null(await BalanceOfAsync(h, "Murugan Paddy Traders"));
    }

    [Fact]
    public async Task CashVouchers_RefuseBadEntries_StaleOrTypeChangingEdits_AndAnInvoicesOwnVoucher()
    {
        await using TestHost h = await TestHost.StartAsync();
        var acc = h.Get<AccountsService>();
        SalesSetup x = await SalesSetupAsync(h);
        // Saving the invoice also posts its own voucher, with SourceDocType SALES.
        await h.Get<SalesService>().SaveAsync(h.Session, Invoice(x, null, 30, 1500m));
        (long cash, long supplier, long customer) = await VoucherAccountsAsync(h, await PartyAsync(h, "Murugan Paddy Traders", "SUPPLIER"), x.Customer);
        DateOnly today = h.Clock.Today;

        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, Voucher("JOURNAL", today, cash, customer, 100m)), "Choose payment or receipt.");
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, cash, customer, 0m)), "Enter the amount.");
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today.AddDays(1), cash, customer, 100m)), "The date cannot be in the future.");
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, cash, cash, 100m)), "Choose two different accounts.");
        // A party account cannot stand in as the cash or bank side.
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, supplier, customer, 100m)), "Select the cash or bank account.");

        long rv = await acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, cash, customer, 5_000m));
        CashVoucherInput edit = Voucher("RECEIPT", today, cash, customer, 6_000m) with { Id = rv };
        // The first edit carries RowVersion 0, which matches the new voucher. Repeating the same
        // input is stale because that save moved the version on.
        await acc.SaveCashVoucherAsync(h.Session, edit);
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, edit), "This voucher was changed by someone else.");
        // RowVersion 1 is current after one edit, so the stale check passes and the type-change
        // rule is what refuses it.
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, edit with { Type = "PAYMENT", RowVersion = 1 }), "A payment cannot be changed into a receipt.");

        long invoiceVoucher = (await acc.ListVouchersAsync(h.Session, today, today)).Single(v => v.SourceDocType == "SALES").Id;
        // The invoice's voucher can only be changed or cancelled through the invoice itself.
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, edit with { Id = invoiceVoucher }), "This voucher belongs to a bill / invoice. Change the bill or invoice instead.");
        await RefusedAsync(() => acc.CancelCashVoucherAsync(h.Session, invoiceVoucher, "Not wanted any more"), "This voucher belongs to a bill / invoice. Cancel the bill or invoice instead.");

        await acc.CancelCashVoucherAsync(h.Session, rv, "Cheque bounced");
        await RefusedAsync(() => acc.CancelCashVoucherAsync(h.Session, rv, "Cheque bounced"), "This voucher is already cancelled.");
        // Cancelling moved the version to 2, so this edit passes the stale check and meets the
        // cancelled rule.
        await RefusedAsync(() => acc.SaveCashVoucherAsync(h.Session, edit with { RowVersion = 2 }), "A cancelled voucher cannot be edited.");
        // The receipt is cancelled, so only the ₹52,500 invoice remains on the customer.
        Assert.Equal(52_500m, await BalanceOfAsync(h, "Ravi Traders"));
    }

    [Fact]
    public async Task ChartOfAccounts_ListsSystemAndPartyAccounts_AndKeepsOpeningBalances()
    {
        await using TestHost h = await TestHost.StartAsync();
        var acc = h.Get<AccountsService>();
        long supplier = await h.MasterAsync("parties", ("name", "Murugan Paddy Traders"), ("roles", new[] { "SUPPLIER" }), ("village", "Kumbakonam"));

        // The name is trimmed when saved, as the listing below shows.
        long bank = await NewAccountAsync(h, " State Bank of India ", "BANK", 50_000m);
        await NewAccountAsync(h, "Owner's capital", "CAPITAL", -50_000m);
        IReadOnlyList<AccountInfo> accounts = await acc.ListAccountsAsync(h.Session);
        // Nine system accounts exist from the start, each with its own key.
        Assert.Equal(["CASH", "CGST_OUT", "CHARGES_RECOVERED", "HAMALI_RECOVERED", "IGST_OUT", "PURCHASE", "ROUND_OFF", "SALES", "SGST_OUT"],
            accounts.Where(a => a.SystemKey is not null).Select(a => a.SystemKey!).Order());
        // Cash is listed first and the new bank second; the party account is last.
        Assert.Equal(("Cash", "State Bank of India"), (accounts[0].Name, accounts[1].Name));
        AccountInfo party = accounts[^1];
        Assert.Equal((supplier, "PARTY", "Murugan Paddy Traders — Kumbakonam"), (party.PartyId!.Value, party.Kind, party.Display));
        Assert.Equal((50_000m, "BANK"), (accounts[1].Opening, accounts[1].Kind));

        // A party account keeps the party's name; only its opening balance changes.
        await acc.SaveAccountAsync(h.Session, party with { Name = "Someone else", Opening = -1_200.50m });
        AccountInfo edited = (await acc.ListAccountsAsync(h.Session)).Single(a => a.Id == party.Id);
        Assert.Equal(("Murugan Paddy Traders", -1_200.50m, party.RowVersion + 1), (edited.Name, edited.Opening, edited.RowVersion));
        Assert.Equal(-1_200.50m, await BalanceOfAsync(h, "Murugan Paddy Traders"));

        // party still carries the row version from before the edit, so this save is stale.
        await RefusedAsync(() => acc.SaveAccountAsync(h.Session, party with { Opening = 0m }), "This account was changed by someone else.");
        // Names are compared without regard to case, so the lower-case copy is refused.
        await RefusedAsync(() => NewAccountAsync(h, "state bank of india", "BANK", 0m), "An account named 'state bank of india' already exists.");
        await RefusedAsync(() => NewAccountAsync(h, "New customer", "PARTY", 0m), "Party accounts are created automatically from Masters → Parties.");
        await RefusedAsync(() => NewAccountAsync(h, "Misc", "SUSPENSE", 0m), "Select the account type.");
        await RefusedAsync(() => NewAccountAsync(h, "  ", "OTHER", 0m), "Enter the account name.");
        // None of the refused saves created a second bank account.
        Assert.Equal(bank, (await acc.ListAccountsAsync(h.Session)).Single(a => a.Name == "State Bank of India").Id);
    }

    [Fact]
    public async Task Ledger_RunsOnFromTheOpeningBalance_AndOutstandingAndTrialBalanceAgree()
    {
        await using TestHost h = await TestHost.StartAsync();
        var acc = h.Get<AccountsService>();
        (long cash, long supplier, long customer) = await VoucherAccountsAsync(h,
            await PartyAsync(h, "Murugan Paddy Traders", "SUPPLIER"), await PartyAsync(h, "Ravi Traders", "CUSTOMER"));
        IReadOnlyList<AccountInfo> accounts = await acc.ListAccountsAsync(h.Session);
        // The openings 5,000 − 3,000 + 40,000 − 42,000 sum to zero, so the trial balance can
        // agree.
        await acc.SaveAccountAsync(h.Session, accounts.Single(a => a.Id == customer) with { Opening = 5_000m });
        await acc.SaveAccountAsync(h.Session, accounts.Single(a => a.Id == supplier) with { Opening = -3_000m });
        long bank = await NewAccountAsync(h, "State Bank of India", "BANK", 40_000m);
        await NewAccountAsync(h, "Owner's capital", "CAPITAL", -42_000m);
        // Vouchers fall 9 and 5 days back and today, so a ledger started 7 days back begins after
        // the first of them.
        DateOnly today = h.Clock.Today, dec1 = today.AddDays(-9), dec5 = today.AddDays(-5);

        await acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", dec1, bank, customer, 2_000m));
        await acc.SaveCashVoucherAsync(h.Session, Voucher("PAYMENT", dec5, bank, supplier, 1_000m));
        await acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", today, cash, customer, 500m, "Part payment"));

        // From 3 December the customer's ledger opens at 5,000 − 2,000.
        Assert.Equal([("", "Opening balance", 0m, 3_000m), ($"RV/{Fy}/00002", "Cash", 500m, 2_500m)],
            (await acc.LedgerAsync(h.Session, customer, today.AddDays(-7), today)).Select(l => (l.VoucherNo, l.Particulars, l.Credit, l.Balance)));
        // Starting on dec1 includes that day: the 40,000 opening, +2,000 received, then −1,000
        // paid.
        Assert.Equal([40_000m, 42_000m, 41_000m], (await acc.LedgerAsync(h.Session, bank, dec1, today)).Select(l => l.Balance));

        // As of today: supplier −3,000 + 1,000 = −2,000; customer 5,000 − 2,000 − 500 = 2,500.
        Assert.Equal([("Murugan Paddy Traders", -2_000m), ("Ravi Traders", 2_500m)],
            (await acc.BalancesAsync(h.Session, today, partiesOnly: true)).Select(b => (b.Name, b.Balance)));
        // Six days back is before the dec5 payment but after the dec1 receipt.
        Assert.Equal([("Murugan Paddy Traders", -3_000m), ("Ravi Traders", 3_000m)],
            (await acc.BalancesAsync(h.Session, today.AddDays(-6), partiesOnly: true)).Select(b => (b.Name, b.Balance)));

        IReadOnlyList<BalanceRow> trial = await acc.BalancesAsync(h.Session, today);
        Assert.Equal((41_000m, 500m, 42_000m), (trial.Single(b => b.AccountId == bank).Debit, trial.Single(b => b.AccountId == cash).Debit,
            trial.Single(b => b.Name == "Owner's capital").Credit));
        // Debits and credits of the full balance list must be equal.
        Assert.Equal(trial.Sum(b => b.Debit), trial.Sum(b => b.Credit));
    }

    [Fact]
    public async Task Sync_AsTheServerStartRunsIt_PostsUnpostedInvoicesAndNewPartiesOnce()
    {
        await using TestHost h = await TestHost.StartAsync();
        var acc = h.Get<AccountsService>();
        SalesSetup x = await SalesSetupAsync(h);
        await h.Get<SalesService>().SaveAsync(h.Session, Invoice(x, null, 30, 1500m));
        // A database from before the accounts were kept: the invoice has no voucher, the new party no account.
        await using (SqliteConnection c = await h.Get<SqliteConnectionFactory>().OpenAsync())
            await c.ExecuteAsync("DELETE FROM voucher_lines; DELETE FROM vouchers;");
        // The party is added after the voucher tables were emptied.
        await PartyAsync(h, "Late Customer", "CUSTOMER");

        async Task<(long Accounts, long Vouchers, long Lines)> CountsAsync()
        {
            await using SqliteConnection c = await h.Get<SqliteConnectionFactory>().OpenAsync();
            return await c.QuerySingleAsync<(long, long, long)>(
                "SELECT (SELECT COUNT(*) FROM accounts), (SELECT COUNT(*) FROM vouchers), (SELECT COUNT(*) FROM voucher_lines)");
        }

        // Running sync twice must leave the same counts, so a second run posts nothing again.
        await acc.SyncAsync();
        var first = await CountsAsync();
        await acc.SyncAsync();
        Assert.Equal(first, await CountsAsync());

        VoucherRow voucher = Assert.Single(await acc.ListVouchersAsync(h.Session, h.Clock.Today, h.Clock.Today));
        // The rebuilt voucher takes the invoice's number and the ₹52,500 total.
        Assert.Equal(($"SI/{Fy}/00001", "SALES", 52_500m), (voucher.VoucherNo, voucher.SourceDocType, voucher.Amount));
        Assert.Equal(52_500m, await BalanceOfAsync(h, "Ravi Traders"));
        Assert.Single(await acc.ListAccountsAsync(h.Session), a => a.Name == "Late Customer");
        // All account balances together net to zero after the sync.
        Assert.Equal(0m, (await acc.BalancesAsync(h.Session, h.Clock.Today)).Sum(b => b.Balance));
    }
}
