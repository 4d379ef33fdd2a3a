/*
 * Holds the shared helpers and the sales tests for the partial test class. The helpers create
 * parties, godowns, taxed items, opening stock, two-sided weighments and one-line invoice inputs.
 * SalesSetupAsync gives a local customer and Raw rice at GST 5 % in two opening lots: 1,000 kg at
 * ₹3,000/qtl and 2,000 kg at ₹3,100/qtl. The tests check SalesCalc's paise arithmetic, and invoice
 * save, edit and cancel against stock, dispatches and vouchers. They also cover GST split by
 * state, refused inputs, role rights and a lapsed licence. Every refusal is checked as a
 * BusinessRuleException whose message contains the given text.
 */
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Cmr;
using WeldaNor.Services.Core;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Sales;
using WeldaNor.Services.Stock;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>
/// Sales invoices (F1, F3), accounts (I1–I4) and CMR (H1–H3) through the services as the program
/// joins them. This part: the shared helpers and the sales jobs; the accounts and CMR jobs are in
/// the sibling files.
/// </summary>
public partial class SalesAccountsCmrTests
{
    /// <summary>The financial year the test clock (2026-12-10) falls in, as SetupService names it.</summary>
    private const string Fy = "2026-27";

    // The company's GSTIN is 33… (Tamil Nadu), so a 33 buyer is intra-state.
    private const string LocalGstin = "33AAAPL1234C1Z5";

    /// <summary>
    /// Optional state code and GSTIN go through as null when omitted. The party gets the single
    /// role given.
    /// </summary>
    private static Task<long> PartyAsync(TestHost h, string name, string role, string? stateCode = null, string? gstin = null)
        => h.MasterAsync(MasterCatalog.Parties, ("name", name), ("roles", new[] { role }), ("state_code", stateCode), ("gstin", gstin));

    private static Task<long> GodownAsync(TestHost h, string code)
        => h.MasterAsync(MasterCatalog.Godowns, ("code", code), ("name", "Godown " + code));

    /// <summary>
    /// Single throws unless exactly one seeded item has that display name.
    /// </summary>
    private static async Task<long> ItemAsync(TestHost h, string name)
        => (await h.Get<MasterService>().LookupAsync(MasterCatalog.Items, h.Session)).Single(i => i.Display == name).Id;

    /// <summary>Gives a seeded item its GST rate and HSN code through the items master.</summary>
    private static async Task TaxItemAsync(TestHost h, long itemId, string taxName)
    {
        var masters = h.Get<MasterService>();
        // Taxes are looked up by display name, e.g. "GST 5%".
        long taxId = (await masters.LookupAsync(MasterCatalog.Taxes, h.Session)).Single(t => t.Display == taxName).Id;
        MasterDefinition def = MasterCatalog.Get(MasterCatalog.Items);
        // The full item record is loaded and saved back, so only tax_id and hsn_code change. The
        // invoice line later shows HSN 1006.
        MasterRecord item = (await masters.GetAsync(def, h.Session, itemId))!;
        item["tax_id"] = taxId;
        item["hsn_code"] = "1006";
        await masters.SaveAsync(def, h.Session, item);
    }

    /// <summary>
    /// The rate defaults to ₹3,000 per quintal. Each call creates the next opening lot, numbered
    /// OS/…/0000n.
    /// </summary>
    private static Task<long> OpeningAsync(TestHost h, long godown, long item, long? variety, int bags, decimal kg, decimal ratePerQtl = 3000m)
        => h.Get<StockService>().SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, godown, item, variety, bags, kg, ratePerQtl, ""));

    /// <summary>A vehicle gated in and weighed both sides; returns its completed visit.</summary>
    private static async Task<VisitRow> WeighAsync(TestHost h, long weighbridge, string vehicle, string purpose, long? partyId, long? agencyId,
        long itemId, int bags, WeighSide firstSide, decimal firstKg, decimal secondKg)
    {
        var gate = h.Get<GateWeighmentService>();
        // Gate-in stamps reference TS-101, which the CMR pending list later shows.
        VisitRow visit = await gate.GateInAsync(h.Session, new GateInRequest(vehicle, purpose, partyId, agencyId, itemId, null, bags, null, null, "TS-101", null));
        await gate.CaptureAsync(h.Session, new CaptureRequest(visit.GateEntryId, weighbridge, firstSide, CaptureMode.Auto, firstKg, null, null));
        // The second capture passes no side, so it takes the side not yet weighed. Its result is
        // the completed visit, with the weighment id.
        return await gate.CaptureAsync(h.Session, new CaptureRequest(visit.GateEntryId, weighbridge, null, CaptureMode.Auto, secondKg, null, null));
    }

    /// <summary>A local customer and Raw rice (GST 5 %) in two opening lots of 1,000 kg and 2,000 kg in one godown.</summary>
    private sealed record SalesSetup(long Customer, long Godown, long RawRice);

    private static async Task<SalesSetup> SalesSetupAsync(TestHost h)
    {
        // The LocalGstin starts with 33, so this customer is intra-state.
        long customer = await PartyAsync(h, "Ravi Traders", "CUSTOMER", gstin: LocalGstin);
        long godown = await GodownAsync(h, "G1");
        long rice = await ItemAsync(h, "Raw rice");
        await TaxItemAsync(h, rice, "GST 5%");
        await OpeningAsync(h, godown, rice, null, 20, 1000m, 3000m);
        await OpeningAsync(h, godown, rice, null, 40, 2000m, 3100m);
        return new SalesSetup(customer, godown, rice);
    }

    /// <summary>
    /// A customer of 0 means the setup customer. The one line is Raw rice from the setup godown at
    /// ₹3,333.33/qtl by default.
    /// </summary>
    private static SalesInvoiceInput Invoice(SalesSetup x, long? weighmentId, int bags, decimal kg, decimal rate = 3333.33m, long customer = 0)
        => new(0, 0, customer == 0 ? x.Customer : customer, weighmentId, null, null, [new SalesLineInput(x.RawRice, null, x.Godown, bags, kg, rate)]);

    /// <summary>
    /// Returns null when the account has no balance row, as after its only voucher is cancelled.
    /// </summary>
    private static async Task<decimal?> BalanceOfAsync(TestHost h, string accountName)
        => (await h.Get<AccountsService>().BalancesAsync(h.Session, h.Clock.Today)).SingleOrDefault(b => b.Name == accountName)?.Balance;

    private static async Task<T> RefusedAsync<T>(Func<Task> act, string message) where T : Exception
    {
        // ThrowsAsync needs exactly type T, not a subclass.
        T ex = await Assert.ThrowsAsync<T>(act);
        Assert.Contains(message, ex.Message);
        return ex;
    }

    /// <summary>
    /// Every refusal in these tests is a BusinessRuleException.
    /// </summary>
    private static Task RefusedAsync(Func<Task> act, string message) => RefusedAsync<BusinessRuleException>(act, message);

    [Fact]
    public void SalesCalc_SplitsGstByState_RoundsToTheRupee_AndReadsTheStateCode()
    {
        // 1,500 kg at ₹3,333.33/qtl = 15 qtl × 3,333.33 = ₹49,999.95 taxable; 5 % GST on it is ₹2,499.9975.
        // Intra: each half 2.5 % = 124,999.875 p → ₹1,250.00; raw ₹52,499.95 → ₹52,500, round-off +₹0.05.
        SalesCalcResult intra = SalesCalc.Compute([(1_500_000, 333_333, 500)], interState: false);
        // Quantities are in grams, rates in paise per quintal, GST in basis points. 1,500,000 g =
        // 15 qtl × 333,333 p = 4,999,995 p. Tax 125,000 + 125,000 gives 5,249,995 p, rounded to
        // 5,250,000 p with a round-off of 5 p.
        Assert.Equal((4_999_995L, 125_000L, 125_000L, 0L, 5L, 5_250_000L), (intra.TaxableP, intra.CgstP, intra.SgstP, intra.IgstP, intra.RoundOffP, intra.TotalP));
        // The single line carries the same figures as the totals.
        Assert.Equal([new SalesLineCalc(4_999_995, 125_000, 125_000, 0)], intra.Lines);

        // Inter-state, two lines: 1,000 kg @ ₹2,000.10 = ₹20,001.00 (IGST 5 % ₹1,000.05) and
        // 0.5 kg @ ₹3,000 = ₹15.00 (IGST 12 % ₹1.80); raw ₹21,017.85 → ₹21,018, round-off +₹0.15.
        SalesCalcResult inter = SalesCalc.Compute([(1_000_000, 200_010, 500), (500, 300_000, 1200)], interState: true);
        // Taxable 2,000,100 + 1,500 = 2,001,600 p. IGST 100,005 + 180 = 100,185 p. The raw total
        // 2,101,785 p rounds to 2,101,800 p, a round-off of 15 p.
        Assert.Equal((2_001_600L, 0L, 0L, 100_185L, 15L, 2_101_800L), (inter.TaxableP, inter.CgstP, inter.SgstP, inter.IgstP, inter.RoundOffP, inter.TotalP));
        // Tax is computed and rounded per line: 500 g is 0.005 qtl × 300,000 = 1,500 p, and 12 %
        // of that is 180 p.
        Assert.Equal([new SalesLineCalc(2_000_100, 0, 0, 100_005), new SalesLineCalc(1_500, 0, 0, 180)], inter.Lines);

        // Rounding down: 100 kg @ ₹1,000.40 = ₹1,000.40, nil-rated; total ₹1,000, round-off −₹0.40.
        SalesCalcResult down = SalesCalc.Compute([(100_000, 100_040, 0)], interState: false);
        // 100,000 g is 1 qtl × 100,040 p. At rate 0 there is no tax, so 100,040 rounds down to
        // 100,000 with a round-off of −40 p.
        Assert.Equal((100_040L, -40L, 100_000L), (down.TaxableP, down.RoundOffP, down.TotalP));

        // The state: the code given (padded to two digits) wins over the GSTIN's first two digits.
        Assert.Equal("06", SalesCalc.StateOf("6", "33AAAPL1234C1Z5"));
        // A blank state code falls back to the GSTIN's first two digits.
        Assert.Equal("36", SalesCalc.StateOf(" ", "36AAAPL1234C1Z5"));
        // With no state code and a GSTIN of "URP", no state is found.
        Assert.Null(SalesCalc.StateOf(null, "URP"));
        Assert.Null(SalesCalc.StateOf(null, null));
    }

    [Fact]
    public async Task SalesInvoice_FromPendingDispatch_QuotesSavesFifoAcrossLots_PostsBalancedVoucher_EditsAndLists()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        var sales = h.Get<SalesService>();
        long wb = await h.WeighbridgeAsync();
        // Tare 8,000 kg first, gross 9,500 kg second, gives a net of 1,500 kg in 30 bags.
        await WeighAsync(h, wb, "TN 01 AB 1234", "OUTWARD_SALES", x.Customer, null, x.RawRice, 30, WeighSide.Tare, 8000m, 9500m);

        PendingDispatch dispatch = Assert.Single(await sales.ListPendingDispatchesAsync(h.Session));
        // The pending dispatch carries the weighment's party, bags and net weight, with the
        // vehicle number normalised.
        Assert.Equal(("TN01AB1234", x.Customer, "Ravi Traders", 30, 1500m), (dispatch.VehicleNumber, dispatch.PartyId, dispatch.PartyName, dispatch.Bags, dispatch.NetKg));
        SaleableStock stock = Assert.Single(await sales.SaleableStockAsync(h.Session));
        // The two lots are summed into one row per item and godown: 20 + 40 bags, 1,000 + 2,000
        // kg.
        Assert.Equal(("Raw rice", "Godown G1", 60, 3000m), (stock.ItemName, stock.GodownName, stock.Bags, stock.Kg));

        SalesInvoiceInput input = Invoice(x, dispatch.WeighmentId, 30, dispatch.NetKg);
        (bool inter, string? pos, SalesCalcResult quote) = await sales.QuoteAsync(h.Session, x.Customer, input.Lines);
        Assert.Equal((false, "33", 4_999_995L, 125_000L, 125_000L, 0L, 5L, 5_250_000L),
            (inter, pos, quote.TaxableP, quote.CgstP, quote.SgstP, quote.IgstP, quote.RoundOffP, quote.TotalP));

        SalesInvoice saved = await sales.SaveAsync(h.Session, input);
        // The invoice takes the weighment's vehicle and slip number.
        Assert.Equal(($"SI/{Fy}/00001", "POSTED", "TN01AB1234", dispatch.SlipNo, "33", false, 5_250_000L),
            (saved.InvoiceNo, saved.Status, saved.VehicleNumber, saved.SlipNo, saved.PlaceOfSupply, saved.InterState, saved.TotalP));
        SalesLineRow line = Assert.Single(saved.Lines);
        // FIFO: all of the first lot (1,000 kg) and 500 kg of the second.
        Assert.Equal(("1006", 500, 1_500_000L, 125_000L, $"OS/{Fy}/00001, OS/{Fy}/00002"), (line.HsnCode, line.GstRateBp, line.QtyG, line.CgstP, line.Lots));
        // 2,000 − 500 = 1,500 kg is left in the second lot; the first is used up.
        Assert.Equal([($"OS/{Fy}/00002", 1500m)], (await h.Get<StockService>().BalancesAsync(h.Session, byLot: true)).Select(b => (b.BatchNo, b.Kg)));
        Assert.Empty(await sales.ListPendingDispatchesAsync(h.Session));
        // While editing, the invoice's own draw counts as free stock.
        Assert.Equal(3000m, Assert.Single(await sales.SaleableStockAsync(h.Session, saved.Id)).Kg);

        // The voucher: customer Dr ₹52,500 = Sales ₹49,999.95 + CGST ₹1,250 + SGST ₹1,250 + round-off ₹0.05.
        Assert.Equal(52_500m, await BalanceOfAsync(h, "Ravi Traders"));
        // Credits show as negative balances.
        Assert.Equal(-49_999.95m, await BalanceOfAsync(h, "Sales"));
        Assert.Equal((-1_250m, -1_250m, -0.05m), (await BalanceOfAsync(h, "Output CGST"), await BalanceOfAsync(h, "Output SGST"), await BalanceOfAsync(h, "Round off")));
        // 52,500 − 49,999.95 − 1,250 − 1,250 − 0.05 = 0, so the voucher balances.
        Assert.Equal(0m, (await h.Get<AccountsService>().BalancesAsync(h.Session, h.Clock.Today)).Sum(b => b.Balance));

        // Edit: 900 kg instead, now all from the first lot. 9 qtl × ₹3,333.33 = ₹29,999.97;
        // CGST = SGST = 74,999.925 p → ₹750.00; total ₹31,500 (+₹0.03).
        SalesInvoice edited = await sales.SaveAsync(h.Session, Invoice(x, dispatch.WeighmentId, 18, 900m) with { Id = saved.Id, RowVersion = saved.RowVersion });
        // The invoice number is kept and the row version rises by one.
        Assert.Equal(($"SI/{Fy}/00001", saved.RowVersion + 1, 2_999_997L, 75_000L, 3L, 3_150_000L, $"OS/{Fy}/00001"),
            (edited.InvoiceNo, edited.RowVersion, edited.TaxableP, edited.CgstP, edited.RoundOffP, edited.TotalP, edited.Lines.Single().Lots));
        // 3,000 − 900 = 2,100 kg remains.
        Assert.Equal(2100m, Assert.Single(await sales.SaleableStockAsync(h.Session)).Kg);
        Assert.Equal(31_500m, await BalanceOfAsync(h, "Ravi Traders"));
        // After the edit there is still only one voucher, now for ₹31,500.
        VoucherRow voucher = Assert.Single(await h.Get<AccountsService>().ListVouchersAsync(h.Session, h.Clock.Today, h.Clock.Today));
        Assert.Equal(($"SI/{Fy}/00001", "SALES", "Ravi Traders", 31_500m, "POSTED"), (voucher.VoucherNo, voucher.SourceDocType, voucher.Particulars, voucher.Amount, voucher.Status));

        SalesInvoice listed = Assert.Single(await sales.ListAsync(h.Session, h.Clock.Today, h.Clock.Today));
        Assert.Equal((edited.Id, "Ravi Traders", 3_150_000L), (listed.Id, listed.CustomerName, listed.TotalP));
    }

    [Fact]
    public async Task SalesInvoice_Cancel_ReturnsStock_KeepsItsNumber_FreesTheDispatch_AndCancelsTheVoucher()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        var sales = h.Get<SalesService>();
        long wb = await h.WeighbridgeAsync();
        await WeighAsync(h, wb, "TN01AB1234", "OUTWARD_SALES", x.Customer, null, x.RawRice, 30, WeighSide.Tare, 8000m, 9500m);
        long weighment = (await sales.ListPendingDispatchesAsync(h.Session)).Single().WeighmentId;
        SalesInvoice inv = await sales.SaveAsync(h.Session, Invoice(x, weighment, 30, 1500m));

        // "  no " is refused as a reason.
        await RefusedAsync(() => sales.CancelAsync(h.Session, inv.Id, "  no "), "Enter a reason");
        await sales.CancelAsync(h.Session, inv.Id, "Customer refused the load");

        SalesInvoice cancelled = (await sales.GetAsync(h.Session, inv.Id))!;
        Assert.Equal(($"SI/{Fy}/00001", "CANCELLED", "Customer refused the load"), (cancelled.InvoiceNo, cancelled.Status, cancelled.CancelReason));
        Assert.Equal(3000m, Assert.Single(await sales.SaleableStockAsync(h.Session)).Kg);
        // With the voucher cancelled, the customer has no balance row at all.
        Assert.Null(await BalanceOfAsync(h, "Ravi Traders"));
        Assert.Equal("CANCELLED", Assert.Single(await h.Get<AccountsService>().ListVouchersAsync(h.Session, h.Clock.Today, h.Clock.Today)).Status);
        await RefusedAsync(() => sales.CancelAsync(h.Session, inv.Id, "Second try at it"), "This invoice is already cancelled.");
        // Editing a cancelled invoice is refused even with its current row version.
        await RefusedAsync(() => sales.SaveAsync(h.Session, Invoice(x, weighment, 30, 1500m) with { Id = inv.Id, RowVersion = cancelled.RowVersion }),
            "A cancelled invoice cannot be edited.");

        // The dispatch is pending again and is invoiced afresh under the next number.
        Assert.Equal(weighment, Assert.Single(await sales.ListPendingDispatchesAsync(h.Session)).WeighmentId);
        // The fresh invoice takes 00002 while the cancelled one keeps 00001. Stock drops again,
        // from 3,000 to 1,500 kg.
        SalesInvoice again = await sales.SaveAsync(h.Session, Invoice(x, weighment, 30, 1500m));
        Assert.Equal(($"SI/{Fy}/00002", 1500m), (again.InvoiceNo, Assert.Single(await sales.SaleableStockAsync(h.Session)).Kg));
        Assert.Equal(2, (await sales.ListAsync(h.Session, h.Clock.Today, h.Clock.Today)).Count);
    }

    [Fact]
    public async Task SalesInvoice_ChargesIgstOutsideTheCompanysState_AndCgstSgstWithinIt()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        var sales = h.Get<SalesService>();
        // Karnataka is set by state code, Telangana only through its GSTIN, and the walk-in buyer
        // has neither.
        long karnataka = await PartyAsync(h, "Bangalore Foods", "CUSTOMER", stateCode: "29");
        long telangana = await PartyAsync(h, "Hyderabad Foods", "CUSTOMER", gstin: "36AAAPL1234C1Z5");
        long unknown = await PartyAsync(h, "Walk-in buyer", "CUSTOMER");
        IReadOnlyList<SalesLineInput> lines = Invoice(x, null, 30, 1500m).Lines;

        var quotes = new List<(bool, string?, long, long)>();
        foreach (long customer in new[] { karnataka, telangana, unknown })
        {
            (bool inter, string? pos, SalesCalcResult c) = await sales.QuoteAsync(h.Session, customer, lines);
            quotes.Add((inter, pos, c.CgstP, c.IgstP));
        }
        // The 29 and 36 buyers pay IGST: 5 % of 4,999,995 p = 249,999.75, which rounds to 250,000
        // p. The buyer with no state takes the company's state 33 and is charged CGST and SGST.
        Assert.Equal([(true, "29", 0L, 250_000L), (true, "36", 0L, 250_000L), (false, "33", 125_000L, 0L)], quotes);

        SalesInvoice inv = await sales.SaveAsync(h.Session, Invoice(x, null, 30, 1500m, customer: karnataka));
        Assert.Equal((true, "29", 250_000L, 0L, 5_250_000L), (inv.InterState, inv.PlaceOfSupply, inv.IgstP, inv.CgstP, inv.TotalP));
        // The IGST credit is ₹2,500, and no CGST account is touched.
        Assert.Equal(-2_500m, await BalanceOfAsync(h, "Output IGST"));
        Assert.Null(await BalanceOfAsync(h, "Output CGST"));
    }

    [Fact]
    public async Task SalesInvoice_RefusesEmptyOrOversizedInvoices_StaleEdits_AndOtherOrAlreadyInvoicedWeighments()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        var sales = h.Get<SalesService>();
        long wb = await h.WeighbridgeAsync();
        await WeighAsync(h, wb, "TN01AB1234", "OUTWARD_SALES", x.Customer, null, x.RawRice, 30, WeighSide.Tare, 8000m, 9500m);
        long weighment = (await sales.ListPendingDispatchesAsync(h.Session)).Single().WeighmentId;
        // A non-sales weighment: purpose OTHER, 0 bags, gross 9,000 kg then tare 8,000 kg.
        long publicWeighment = (await WeighAsync(h, wb, "TN09ZZ0001", "OTHER", null, null, x.RawRice, 0, WeighSide.Gross, 9000m, 8000m)).WeighmentId!.Value;

        // An invoice with no lines is refused.
        await RefusedAsync(() => sales.SaveAsync(h.Session, Invoice(x, null, 0, 0m) with { Lines = [] }), "Add at least one item to the invoice.");
        await RefusedAsync(() => sales.SaveAsync(h.Session, Invoice(x, publicWeighment, 10, 500m)), "Only 'Outward — sales / dispatch' weighments can be invoiced.");
        // Raw rice has 3,000 kg in stock, so 5,000 kg is refused. The message is prefixed with the
        // line number.
        await RefusedAsync(() => sales.SaveAsync(h.Session, Invoice(x, weighment, 100, 5000m)),
            "Line 1: only 3,000 kg of Raw rice in stock in this godown; 5,000 kg entered.");

        // The refused save took no number and no stock.
        SalesInvoice inv = await sales.SaveAsync(h.Session, Invoice(x, weighment, 30, 1500m));
        Assert.Equal($"SI/{Fy}/00001", inv.InvoiceNo);
        // A weighment already on an invoice cannot be invoiced again.
        await RefusedAsync(() => sales.SaveAsync(h.Session, Invoice(x, weighment, 10, 500m)), $"This weighment is already invoiced in SI/{Fy}/00001.");

        SalesInvoiceInput edit = Invoice(x, weighment, 24, 1200m) with { Id = inv.Id, RowVersion = inv.RowVersion };
        // This edit raises the row version, so the same input is stale on its next save.
        await sales.SaveAsync(h.Session, edit);
        await RefusedAsync(() => sales.SaveAsync(h.Session, edit), "This invoice was changed by someone else.");
        // With the row version current, removing the weighment is still refused.
        await RefusedAsync(() => sales.SaveAsync(h.Session, edit with { RowVersion = inv.RowVersion + 1, WeighmentId = null }),
            "The weighment of a saved invoice cannot be changed.");
        // The edit to 1,200 kg leaves 3,000 − 1,200 = 1,800 kg.
        Assert.Equal(1800m, Assert.Single(await sales.SaleableStockAsync(h.Session)).Kg);
    }

    [Fact]
    public async Task Operator_WithoutSalesAccountsOrCmrRights_IsRefusedTheirEntries_ButSeesInvoices()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        CmrSetup c = await CmrSetupAsync(h, x.Godown);
        SalesInvoice inv = await h.Get<SalesService>().SaveAsync(h.Session, Invoice(x, null, 30, 1500m));
        long receipt = await h.Get<CmrService>().SaveReceiptAsync(h.Session, Receipt(c, null, 100, 5_000m));
        // The built-in Operator role: gate, weighment and view rights only.
        long userId = await h.Get<UserAdminService>().SaveUserAsync(h.Session, new UserEdit(0, 0, "clerk1", "Counter clerk", "", true, [2], [h.BranchId], "Temp12345"));
        await h.Get<AuthService>().ChangePasswordAsync(userId, "Temp12345", "Clerk12345");
        SessionInfo op = await h.LoginAsync("clerk1", "Clerk12345");

        // The operator can still list invoices.
        Assert.Equal(inv.Id, Assert.Single(await h.Get<SalesService>().ListAsync(op, h.Clock.Today, h.Clock.Today)).Id);
        Func<Task>[] refused =
        [
            () => h.Get<SalesService>().SaveAsync(op, Invoice(x, null, 10, 500m)),
            () => h.Get<SalesService>().CancelAsync(op, inv.Id, "Customer refused"),
            () => h.Get<AccountsService>().ListAccountsAsync(op),
            () => h.Get<AccountsService>().SaveCashVoucherAsync(op, Voucher("RECEIPT", h.Clock.Today, 1, 2, 100m)),
            () => h.Get<AccountsService>().SaveAccountAsync(op, new AccountInfo(0, "Petty cash", "CASH", null, null, null, null, 0m, true, 0)),
            () => h.Get<CmrService>().SaveSeasonAsync(op, Season(c.Agency, "Rabi 2027")),
            () => h.Get<CmrService>().SaveReceiptAsync(op, Receipt(c, null, 10, 500m)),
            () => h.Get<CmrService>().CancelAsync(op, "RECEIPT", receipt, "Wrong truck sheet"),
        ];
        // Each entry, including listing accounts, is refused with the same permission message.
        foreach (Func<Task> act in refused)
            await RefusedAsync(act, "You do not have permission for this action.");
        // The refused cancel left the invoice posted.
        Assert.Equal("POSTED", (await h.Get<SalesService>().GetAsync(h.Session, inv.Id))!.Status);
    }

    [Fact]
    public async Task LapsedLicence_StopsNewInvoicesVouchersAndCmrEntries_ButNotCancelsOrSetup()
    {
        await using TestHost h = await TestHost.StartAsync();
        SalesSetup x = await SalesSetupAsync(h);
        CmrSetup c = await CmrSetupAsync(h, x.Godown);
        var (sales, acc, cmr) = (h.Get<SalesService>(), h.Get<AccountsService>(), h.Get<CmrService>());
        SalesInvoice inv = await sales.SaveAsync(h.Session, Invoice(x, null, 30, 1500m));
        (long cash, _, long customer) = await VoucherAccountsAsync(h, await PartyAsync(h, "Murugan Paddy Traders", "SUPPLIER"), x.Customer);
        // This ₹1,000 receipt voucher is saved while the licence is still valid, so it can be
        // cancelled later.
        long rv = await acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", h.Clock.Today, cash, customer, 1_000m));
        long receipt = await cmr.SaveReceiptAsync(h.Session, Receipt(c, null, 100, 5_000m));

        h.Clock.UtcNow = h.Clock.UtcNow.AddDays(400); // past the key's end date
        // The expected refusal text for gated actions is taken from the licence state's own
        // message.
        LicenseState state = h.Get<LicenseService>().Check();
        Assert.Equal(LicenseStatus.Expired, state.Status);
        Func<Task>[] gated =
        [
            () => sales.SaveAsync(h.Session, Invoice(x, null, 10, 500m)),
            () => sales.SaveAsync(h.Session, Invoice(x, null, 10, 500m) with { Id = inv.Id, RowVersion = inv.RowVersion }),
            () => acc.SaveCashVoucherAsync(h.Session, Voucher("RECEIPT", h.Clock.Today, cash, customer, 100m)),
            () => cmr.SaveReceiptAsync(h.Session, Receipt(c, null, 10, 500m)),
            () => cmr.SaveDeliveryAsync(h.Session, Delivery(c, c.RawRice, 10, 500m)),
        ];
        // New saves and edits of invoices, vouchers, receipts and deliveries are all refused.
        foreach (Func<Task> act in gated)
            await RefusedAsync(act, state.Message);

        // Cancels, a new bank account and a new season are still allowed after the lapse.
        await sales.CancelAsync(h.Session, inv.Id, "Customer refused the load");
        await acc.CancelCashVoucherAsync(h.Session, rv, "Cheque bounced");
        await cmr.CancelAsync(h.Session, "RECEIPT", receipt, "Wrong truck sheet");
        await NewAccountAsync(h, "State Bank of India", "BANK", 0m);
        await cmr.SaveSeasonAsync(h.Session, Season(c.Agency, "Rabi 2027"));
        Assert.Equal("CANCELLED", (await sales.GetAsync(h.Session, inv.Id))!.Status);
        // The cancel returned the invoice's 1,500 kg to stock.
        Assert.Equal(3000m, Assert.Single(await sales.SaleableStockAsync(h.Session)).Kg);
        // The season saved after the lapse makes two.
        Assert.Equal(2, (await cmr.ListSeasonsAsync(h.Session)).Count);
    }
}
