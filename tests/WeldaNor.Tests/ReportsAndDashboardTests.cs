/*
 * Runs every catalogue report and the home dashboard against one seeded set of posted documents,
 * then checks exact rows, totals and dashboard figures. SeedAsync calls the real master, stock,
 * gate, purchase, milling, sales, accounts and CMR services in order, because each later step
 * reads what an earlier one posted. Milling picks the lot the purchase bill created, and the
 * payment needs the supplier's ledger account. RestrictedUserAsync builds a second session with a
 * narrow role, so the tests can check what a missing permission hides or refuses. Rows and R keep
 * the expectations short by comparing only the leading cells each expected row lists.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Cmr;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Milling;
using WeldaNor.Services.Purchase;
using WeldaNor.Services.Reports;
using WeldaNor.Services.Sales;
using WeldaNor.Services.Stock;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>
/// Reports (J1) and the home dashboard (J2) over documents made by the other jobs' services:
/// opening stock on the 10th, then on the 11th a weighed paddy purchase, a milling batch, a GST
/// sale, a cash payment and a CMR receipt.
/// </summary>
public class ReportsAndDashboardTests
{
    /// <summary>
    /// SeedAsync moves the clock on a day after the opening stock, so every other seeded document
    /// lands on Day. Day is also the date range of every report request; D is the same date as the
    /// reports print it.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 12, 11);
    private const string D = "2026-12-11";

    /// <summary>What the seed made, for the expectations.</summary>
    private sealed record Seeded(long Supplier, long SupplierAccount, long Season, long Weighbridge, long Godown, long Paddy, string Slip, string GateIn);

    /// <summary>
    /// Opens its own connection and reads one long, used to find seeded rows such as the quintal
    /// unit, the 5 % tax and the built-in paddy, bran and husk items.
    /// </summary>
    private static async Task<long> IdAsync(TestHost h, string sql)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.ExecuteScalarAsync<long>(sql);
    }

    /// <summary>Gate in, gross then tare at the weighbridge; the visit with its completed weighment.</summary>
    private static async Task<VisitRow> WeighAsync(TestHost h, long weighbridge, string vehicle, string purpose, long? party, long? item, decimal gross, decimal tare)
    {
        // The second capture passes no side, so the service settles which side it is; the visit it
        // returns holds the weighment id and slip number. Net is gross minus tare, for example
        // 20,000 − 10,000 = 10,000 kg.
        var gate = h.Get<GateWeighmentService>();
        VisitRow v = await gate.GateInAsync(h.Session, new GateInRequest(vehicle, purpose, party, null, item, null, 100, null, null, null, null));
        await gate.CaptureAsync(h.Session, new CaptureRequest(v.GateEntryId, weighbridge, WeighSide.Gross, CaptureMode.Auto, gross, null, null));
        return await gate.CaptureAsync(h.Session, new CaptureRequest(v.GateEntryId, weighbridge, null, CaptureMode.Auto, tare, null, null));
    }

    /// <summary>
    /// 10th: 5,000 kg paddy opening stock at ₹2,000/qtl. 11th: 10,000 kg paddy weighed and billed at
    /// ₹2,200/qtl; that lot milled into 6,600 kg rice, 1,100 kg bran, 1,100 kg husk; 5,000 kg rice
    /// sold at ₹3,000/qtl + 5 % GST; ₹50,000 paid to the supplier in cash; 10,000 kg CMR paddy received
    /// for a 67 % season.
    /// </summary>
    private static async Task<Seeded> SeedAsync(TestHost h)
    {
        long supplier = await h.MasterAsync(MasterCatalog.Parties, ("name", "Ramaiah"), ("roles", new[] { "SUPPLIER" }), ("village", "Kota"));
        long customer = await h.MasterAsync(MasterCatalog.Parties, ("name", "Balaji Traders"), ("roles", new[] { "CUSTOMER" }), ("state_code", "33"));
        long agency = await h.MasterAsync(MasterCatalog.Agencies, ("code", "FCI"), ("name", "FCI Telangana"), ("agency_type", "FCI"));
        long godown = await h.MasterAsync(MasterCatalog.Godowns, ("code", "G1"), ("name", "Main godown"));
        long rice = await h.MasterAsync(MasterCatalog.Items, ("name", "Sona rice"), ("category", "RAW_RICE"), ("hsn_code", "1006"), ("track_batches", true),
            ("base_uom_id", await IdAsync(h, "SELECT id FROM uoms WHERE code = 'QTL'")), ("tax_id", await IdAsync(h, "SELECT id FROM taxes WHERE gst_rate_bp = 500")));
        long paddy = await IdAsync(h, "SELECT id FROM items WHERE name = 'Paddy'");
        long bran = await IdAsync(h, "SELECT id FROM items WHERE name = 'Rice bran'");
        long husk = await IdAsync(h, "SELECT id FROM items WHERE name = 'Rice husk'");
        long wb = await h.WeighbridgeAsync();

        // 50 bags, 5,000 kg at ₹2,000/qtl: 50 qtl × 2,000 = ₹100,000, which is the opening stock
        // the P&L expects.
        await h.Get<StockService>().SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, godown, paddy, null, 50, 5000m, 2000m, ""));
        // Moving the clock on after the opening puts the opening on the day before Day, so it
        // shows as opening and not as a movement on Day.
        h.Clock.UtcNow = h.Clock.UtcNow.AddDays(1);

        VisitRow visit = await WeighAsync(h, wb, "AP 12 AB 1234", "INWARD_PURCHASE", supplier, paddy, 20000m, 10000m);
        // Gating out before billing leaves the visit CLOSED with a GO number, as the gate report
        // expects.
        await h.Get<GateWeighmentService>().GateOutAsync(h.Session, visit.GateEntryId, null);
        // 10,000 kg net is 100 qtl; at ₹2,200/qtl that is ₹220,000, the bill total the purchase,
        // daybook and ledger reports expect.
        PurchaseBill bill = await h.Get<PurchaseService>().SaveAsync(h.Session, new PurchaseBillInput(0, 0, visit.WeighmentId, supplier, null, godown, paddy, null,
            100, 0m, 0m, null, 17m, 1m, TharuguBasis.PerQuintal, 0m, 0m, 2200m, 0m, 0m, null, null));

        var milling = h.Get<MillingService>();
        // The purchase puts its paddy in a batch numbered after the bill, so the lot is found by
        // matching BatchNo to BillNo.
        AvailableLot lot = (await milling.AvailableLotsAsync(h.Session)).Single(l => l.BatchNo == bill.BillNo);
        // 6,600 + 1,100 + 1,100 = 8,800 kg come out of 10,000, leaving 12 qtl as loss. The
        // ₹220,000 cost spread over 88 qtl gives ₹2,500/qtl, so 16 qtl of rice is ₹40,000 and 11
        // qtl of bran is ₹27,500. The whole numbers are bag counts.
        await milling.SaveAsync(h.Session, new MillingInput(0, 0, MillingProcess.Raw, null, null,
            [new MillingInputLine(lot.BatchId, godown, 10000m, 100)],
            [new MillingOutputLine(rice, null, godown, 6600m, 66), new MillingOutputLine(bran, null, godown, 1100m, 22), new MillingOutputLine(husk, null, godown, 1100m, 22)]));

        // 50 qtl × ₹3,000 = ₹150,000; 5 % GST is ₹7,500, split into ₹3,750 CGST and ₹3,750 SGST,
        // so the invoice total is ₹157,500.
        await h.Get<SalesService>().SaveAsync(h.Session, new SalesInvoiceInput(0, 0, customer, null, "TN01X1234", null,
            [new SalesLineInput(rice, null, godown, 50, 5000m, 3000m)]));

        var accounts = h.Get<AccountsService>();
        IReadOnlyList<AccountInfo> list = await accounts.ListAccountsAsync(h.Session);
        // Each party has exactly one ledger account, so Single finds the supplier's.
        long supplierAccount = list.Single(a => a.PartyId == supplier).Id;
        // Paying ₹50,000 out of cash to the supplier leaves the supplier at 220,000 − 50,000 =
        // ₹170,000 credit.
        await accounts.SaveCashVoucherAsync(h.Session, new CashVoucherInput(0, 0, "PAYMENT", Day, list.Single(a => a.SystemKey == "CASH").Id, supplierAccount,
            50000m, "CASH", null, "Part payment"));

        var cmr = h.Get<CmrService>();
        // At 67 % a 100 qtl paddy receipt makes 67 qtl of rice due, none yet delivered.
        long season = await cmr.SaveSeasonAsync(h.Session, new CmrSeason(0, agency, "", "Kharif 2026-27", "RAW", 67m, null, null, "OPEN", null, 0));
        await cmr.SaveReceiptAsync(h.Session, new CmrReceiptInput(0, 0, season, null, "TN45AB1111", "TS-1", "Kota PPC", godown, paddy, null, 100, 10000m, null));
        // SlipNo is set because WeighAsync completed the weighment.
        return new Seeded(supplier, supplierAccount, season, wb, godown, paddy, visit.SlipNo!, visit.GateInNo);
    }

    /// <summary>A user whose role holds only these permissions, signed in after the forced password change.</summary>
    private static async Task<SessionInfo> RestrictedUserAsync(TestHost h, params string[] permissions)
    {
        var admin = h.Get<UserAdminService>();
        // The role holds only the given permissions; the user is created with a temporary
        // password.
        long role = await admin.SaveRoleAsync(h.Session, 0, "Gate clerk", null, permissions);
        await admin.SaveUserAsync(h.Session, new UserEdit(0, 0, "gate1", "Gate Clerk", "", true, [role], [h.BranchId], "Temp1234"));
        var auth = h.Get<AuthService>();
        LoginResult first = await auth.LoginAsync("gate1", "Temp1234", h.BranchId);
        // The first login with the temporary password must ask for a change, so the session comes
        // from a second login.
        Assert.Equal(LoginOutcome.MustChangePassword, first.Outcome);
        await auth.ChangePasswordAsync(first.UserId!.Value, "Temp1234", "Gate5678x");
        return await h.LoginAsync("gate1", "Gate5678x");
    }

    /// <summary>Each expected row against the same row of the report, over the cells the expectation gives.</summary>
    private static void Rows(ReportResult r, params object?[][] expected)
    {
        // The count is checked first, so an extra report row fails. Each row is compared only on
        // as many leading cells as its expectation gives.
        Assert.Equal(expected.Length, r.Rows.Count);
        for (int i = 0; i < expected.Length; i++)
            Assert.Equal(expected[i], r.Rows[i].Take(expected[i].Length).ToArray());
    }

    private static object?[] R(params object?[] cells) => cells;

    [Fact]
    public async Task EveryCatalogueReportShowsTheRowsAndTotalsOfThePostedDocuments()
    {
        await using TestHost h = await TestHost.StartAsync();
        Seeded s = await SeedAsync(h);
        string fy = h.Session.FinancialYearCode;
        // Each document type is posted once, so each number is its prefix, the financial year code
        // and serial 00001.
        string No(string prefix) => $"{prefix}/{fy}/00001";
        string pb = No("PB"), si = No("SI"), pv = No("PV");

        var checks = new Dictionary<string, Action<ReportResult>>
        {
            ["weighments"] = r =>
            {
                // The vehicle entered as "AP 12 AB 1234" is expected without spaces. Net 10,000 kg
                // is the only column totalled.
                Rows(r, R(s.Slip, D, "AP12AB1234", "INWARD_PURCHASE", "Ramaiah", "Paddy", 20000m, 10000m, 10000m, ""));
                Assert.Equal(R("Total", null, null, null, null, null, null, null, 10000m, null), r.Totals);
            },
            ["gate"] = r =>
            {
                object?[] row = Assert.Single(r.Rows);
                Assert.Equal(R(s.GateIn, D, "AP12AB1234", "INWARD_PURCHASE", "Ramaiah"), row[..5]);
                // Cell 6 holds the gate-out number and cell 8 the status, closed because the lorry
                // left before billing.
                Assert.Equal((No("GO"), "CLOSED"), (row[6], row[8]));
                Assert.Null(r.Totals);
            },
            ["purchase"] = r =>
            {
                Rows(r, R(pb, D, "Ramaiah", "Kota", "AP12AB1234", "Paddy", 100m, 10000m, 0m, 100m, 2200m, 220000m, 0m, 220000m));
                Assert.Equal(R("Total", null, null, null, null, null, 100m, 10000m, 0m, 100m, null, 220000m, 0m, 220000m), r.Totals);
            },
            ["purchase_party"] = r =>
            {
                // One bill of 100 qtl for ₹220,000, so the average rate in the last cell is
                // ₹2,200.
                Rows(r, R("Ramaiah", "Kota", 1m, 100m, 100m, 220000m, 220000m, 2200m));
                Assert.Equal(R("Total", null, 1m, 100m, 100m, 220000m, 220000m, null), r.Totals);
            },
            ["sales"] = r =>
            {
                Rows(r, R(si, D, "Balaji Traders", null, "33", "TN01X1234", 50m, 150000m, 3750m, 3750m, 0m, 157500m));
                Assert.Equal(R("Total", null, null, null, null, null, 50m, 150000m, 3750m, 3750m, 0m, 157500m), r.Totals);
            },
            ["hsn"] = r =>
            {
                // Rice is grouped under HSN 1006 at the 5 % rate with the same taxable value,
                // taxes and total as the sales register.
                Rows(r, R("1006", "Sona rice", 5m, 50m, 150000m, 3750m, 3750m, 0m, 157500m));
                Assert.Equal(R("Total", null, null, 50m, 150000m, 3750m, 3750m, 0m, 157500m), r.Totals);
            },
            ["stock"] = r =>
            {
                // Cells are bags, kg, qtl and value. Paddy is 50 opening + 100 bought + 100 CMR −
                // 100 milled = 150 qtl, valued at ₹100,000: the opening lot at ₹2,000/qtl, with no
                // value added for the CMR paddy.
                Rows(r,
                    R("Paddy", null, "Main godown", 150m, 15000m, 150m, 100000m),
                    R("Rice bran", null, "Main godown", 22m, 1100m, 11m, 27500m),
                    R("Rice husk", null, "Main godown", 22m, 1100m, 11m, 27500m),
                    R("Sona rice", null, "Main godown", 16m, 1600m, 16m, 40000m));
                Assert.Equal(R("Total", null, null, 210m, 18800m, 188m, 195000m), r.Totals);
            },
            ["stock_movement"] = r =>
            {
                // Per item in quintals: paddy opens at 50, takes in 200 (purchase and CMR), sends
                // 100 to milling and closes at 150; rice gets 66 from milling, sells 50 and closes
                // at 16.
                Rows(r,
                    R("Paddy", 50m, 200m, 0m, 100m, 0m, 150m),
                    R("Rice bran", 0m, 0m, 11m, 0m, 0m, 11m),
                    R("Rice husk", 0m, 0m, 11m, 0m, 0m, 11m),
                    R("Sona rice", 0m, 0m, 66m, 0m, 50m, 16m));
                Assert.Null(r.Totals);
            },
            ["milling"] = r =>
            {
                // 100 − 66 − 11 − 11 = 12 qtl loss; the last cell is the 66 % outturn, which is
                // not totalled.
                Rows(r, R(No("MB"), D, "RAW", 100m, 66m, 0m, 11m, 11m, 12m, 66m));
                Assert.Equal(R("Total", null, null, 100m, 66m, 0m, 11m, 11m, 12m, null), r.Totals);
            },
            ["cmr"] = r =>
            {
                Assert.Equal("CMR season statement — FCI Telangana, Kharif 2026-27", r.Title);
                // The 100 qtl receipt at the season's 67 % makes 67 qtl due, 0 delivered and 67
                // still owed.
                Rows(r, R(D, No("CR"), "Paddy in", "TS-1", "Kota PPC", "TN45AB1111", 100m, 100m, 67m, 0m, 67m));
                Assert.Equal(R("Total", null, null, null, null, null, null, 100m, 67m, 0m, 67m), r.Totals);
            },
            ["daybook"] = r =>
            {
                Rows(r,
                    R(D, pb, "PURCHASE", "Paddy purchase", 220000m, 0m),
                    R(D, pb, "PURCHASE", "Ramaiah", 0m, 220000m),
                    R(D, si, "SALES", "Balaji Traders", 157500m, 0m),
                    R(D, si, "SALES", "Output CGST", 0m, 3750m),
                    R(D, si, "SALES", "Output SGST", 0m, 3750m),
                    R(D, si, "SALES", "Sales", 0m, 150000m),
                    R(D, pv, "PAYMENT", "Ramaiah", 50000m, 0m, "Part payment"),
                    R(D, pv, "PAYMENT", "Cash", 0m, 50000m, "Part payment"));
                // Each side is 220,000 + 157,500 + 50,000 = ₹427,500.
                Assert.Equal(R("Total", null, null, null, 427500m, 427500m, null), r.Totals);
            },
            ["ledger"] = r =>
            {
                Assert.Equal("Ledger / cash book — Ramaiah", r.Title);
                // Money is built from one hundred times the rupee figure: 17,000,000 prints
                // ₹170,000 and 220,000 prints the ₹2,200 rate.
                string closing = $"{new Money(17_000_000)} Cr";
                Rows(r,
                    R(null, "", "Opening balance", null, 0m, 0m, "0.00"),
                    R(D, pb, "Paddy purchase", $"Paddy bill {pb} · AP12AB1234 · {100m:0.00} qtl @ {new Money(220_000)}", 0m, 220000m, $"{new Money(22_000_000)} Cr"),
                    R(D, pv, "Cash", "Part payment", 50000m, 0m, closing));
                Assert.Equal(R("Total", null, null, null, 50000m, 220000m, closing), r.Totals);
            },
            ["outstanding"] = r =>
            {
                // The customer owes the whole ₹157,500 invoice; the supplier is owed 220,000 −
                // 50,000 = ₹170,000.
                Rows(r, R("Balaji Traders", null, null, 157500m, 0m), R("Ramaiah", "Kota", null, 0m, 170000m));
                Assert.Equal(R("Total", null, null, 157500m, 170000m), r.Totals);
            },
            ["trial"] = r =>
            {
                Rows(r,
                    R("Cash", "CASH", 0m, 50000m),
                    R("Output CGST", "DUTIES_TAXES", 0m, 3750m),
                    R("Output SGST", "DUTIES_TAXES", 0m, 3750m),
                    R("Balaji Traders", "PARTY", 157500m, 0m),
                    R("Ramaiah", "PARTY", 0m, 170000m),
                    R("Paddy purchase", "PURCHASE", 220000m, 0m),
                    R("Sales", "SALES", 0m, 150000m));
                // Debits 157,500 + 220,000 = 377,500 equal credits 50,000 + 3,750 + 3,750 +
                // 170,000 + 150,000.
                Assert.Equal(R("Total", null, 377500m, 377500m), r.Totals);
            },
            ["pl"] = r =>
            {
                // Opening stock is the 10th's; closing is what is left at cost after milling and the sale.
                Rows(r,
                    R("TRADING ACCOUNT", null, null),
                    R("Opening stock", 100000m, 0m),
                    R("  Paddy purchase", 220000m, 0m),
                    R("  Sales", 0m, 150000m),
                    R("Closing stock", 0m, 195000m),
                    R("Gross profit", 0m, 25000m),
                    R("PROFIT & LOSS ACCOUNT", null, null),
                    R("NET PROFIT", 0m, 25000m));
                // Debits 100,000 + 220,000 = 320,000 against credits 150,000 + 195,000 = 345,000
                // leave the ₹25,000 gross and net profit. This statement has no totals row.
                Assert.Null(r.Totals);
            },
        };

        // The catalogue and the check table must have the same keys, so a new report without a
        // check fails here before any report runs.
        Assert.Equal(ReportService.Catalog.Select(c => c.Key).Order(), checks.Keys.Order());
        var reports = h.Get<ReportService>();
        // The request carries the supplier's account for the ledger and the season for the CMR
        // statement.
        var request = new ReportRequest(Day, Day, Day, s.SupplierAccount, s.Season);
        foreach (ReportDefinition def in ReportService.Catalog)
        {
            ReportResult result = await reports.RunAsync(h.Session, def.Key, request);
            checks[def.Key](result);
        }
    }

    [Fact]
    public async Task ReportsRefuseAMissingPermissionAndIncompleteRequests()
    {
        await using TestHost h = await TestHost.StartAsync();
        SessionInfo clerk = await RestrictedUserAsync(h, "GATE.ENTRY");
        var reports = h.Get<ReportService>();
        DateOnly today = h.Clock.Today;
        var request = new ReportRequest(today, today, today);

        // The clerk may run the gate report; it is empty because this host has no gate entries.
        Assert.Empty((await reports.RunAsync(clerk, "gate", request)).Rows);
        async Task Refused(SessionInfo s, string key, ReportRequest r, string message)
            => Assert.Equal(message, (await Assert.ThrowsAsync<BusinessRuleException>(() => reports.RunAsync(s, key, r))).Message);

        await Refused(clerk, "trial", request, "You do not have permission for this action.");
        await Refused(clerk, "purchase", request, "You do not have permission for this action.");
        await Refused(h.Session, "no_such_report", request, "Unknown report.");
        // From is set a day after To, so the dates are refused before any rows are read.
        await Refused(h.Session, "sales", request with { From = today.AddDays(1) }, "'From' date is after the 'To' date.");
        await Refused(h.Session, "ledger", request, "Select the account.");
        // An id no account row has, to reach the not-found check.
        await Refused(h.Session, "ledger", request with { AccountId = 999_999 }, "Account not found.");
        await Refused(h.Session, "cmr", request, "Select the CMR season.");
        await Refused(h.Session, "cmr", request with { SeasonId = 999_999 }, "Season not found.");
    }

    [Fact]
    public async Task TheDashboardSumsTodayPendingMoneyStockCmrAndTheMonthForWhatTheUserMaySee()
    {
        await using TestHost h = await TestHost.StartAsync();
        Seeded s = await SeedAsync(h);
        // Still inside: a weighed paddy lorry not yet billed, and a lorry only gated in.
        await WeighAsync(h, s.Weighbridge, "AP12CD5678", "INWARD_PURCHASE", s.Supplier, s.Paddy, 15000m, 5000m);
        await h.Get<GateWeighmentService>().GateInAsync(h.Session, new GateInRequest("AP12EF9012", "OTHER", null, null, null, null, null, null, null, null, null));

        Dashboard d = await h.Get<DashboardService>().GetAsync(h.Session);
        // Yard figures: two lorries still inside, two completed weighments and 200 qtl net, from
        // 10,000 kg each. Then one bill of 100 qtl for ₹220,000, one invoice of 50 qtl for
        // ₹157,500, and 100 qtl milled into 66.
        Assert.Equal(new DashToday(2, 2, 200m, 1, 100m, 220000m, 1, 50m, 157500m, 100m, 66m), d.Today);
        Assert.Equal(new DashMonth(100m, 220000m, 50m, 157500m, 100m, 66m), d.Month);
        Assert.Equal([new DashStock("Paddy", 150m, 150), new DashStock("Raw rice", 16m, 16), new DashStock("Bran", 11m, 22), new DashStock("Husk", 11m, 22)], d.Stock);
        // Cash stands at −50,000 after the payment; the 157,500 and 170,000 match the outstanding
        // report.
        Assert.Equal(new DashMoney(-50000m, 0m, 157500m, 170000m), d.Money);
        Assert.Equal(new DashPending(1, 0, 0), d.Pending);
        // The season's 67 qtl due, none delivered and 67 owed, as in the CMR statement.
        Assert.Equal([new DashCmr("FCI Telangana — Kharif 2026-27", 67m, 0m, 67m, 0m)], d.Cmr);
        // The chart covers seven days ending on Day; only Day itself has purchase and sales.
        Assert.Equal(Enumerable.Range(0, 7).Select(i => Day.AddDays(i - 6)), d.Days.Select(x => x.Date));
        Assert.Equal(new DashDay(Day, 100m, 50m), d.Days[^1]);
        Assert.All(d.Days.SkipLast(1), x => Assert.Equal((0m, 0m), (x.PurchaseQtl, x.SalesQtl)));

        // A gate clerk sees the yard; purchase, sales, milling, stock, money, CMR and the chart stay hidden.
        Dashboard clerk = await h.Get<DashboardService>().GetAsync(await RestrictedUserAsync(h, "GATE.ENTRY"));
        // The yard figures match the admin's, while every purchase, sales and milling figure is
        // zero.
        Assert.Equal(new DashToday(2, 2, 200m, 0, 0m, 0m, 0, 0m, 0m, 0m, 0m), clerk.Today);
        Assert.Null(clerk.Month);
        Assert.Null(clerk.Money);
        Assert.Empty(clerk.Stock);
        Assert.Empty(clerk.Cmr);
        Assert.Empty(clerk.Days);
        Assert.Equal(new DashPending(0, 0, 0), clerk.Pending);
    }
}
