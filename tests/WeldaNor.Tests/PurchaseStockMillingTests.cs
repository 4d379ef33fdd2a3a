/*
 * Drives the purchase, milling and stock services end to end against a fresh TestHost in each
 * async test, with masters and starting documents built by the shared helpers. Results are checked
 * in the units the services return: grams and paise on bills, and kilograms and rupees on stock
 * rows. Voucher sums and lot ids are read straight from SQLite with Dapper, so posting and lot
 * numbering can be checked apart from the services. Refusals go through the helper that expects a
 * BusinessRuleException whose message contains a given fragment. Some tests move the host's clock
 * to spread documents over days or to let a licence expire.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Milling;
using WeldaNor.Services.Purchase;
using WeldaNor.Services.Sales;
using WeldaNor.Services.Stock;

namespace WeldaNor.Tests;

/// <summary>
/// Jobs E1/E3 (paddy purchase bills), G1 (milling batches), G2/G3 (stock position, ledger and
/// opening stock), through the services as the program joins them (TestHost).
/// Shared masters and documents are made by the helpers in PurchaseStockMillingTests.Helpers.cs.
/// </summary>
public partial class PurchaseStockMillingTests
{
    // ---------------------------------------------------------------- E1

    [Fact]
    public async Task E1_APaddyBillFromAWeighbridgeSlipIsNumberedStockedAndPostedBalanced()
    {
        // await using disposes the host when the test ends, so nothing carries over between tests,
        // and every document series here starts again at 00001.
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var purchase = h.Get<PurchaseService>();
        // 15,000 kg gross less 5,000 kg tare gives the 10,000 kg net that the pending list
        // reports.
        long weighmentId = await WeighAsync(h, m, "AP 12 AB 1234", grossKg: 15_000m, tareKg: 5_000m, bags: 200);

        var pending = Assert.Single(await purchase.ListPendingWeighmentsAsync(h.Session));
        // The vehicle was typed with spaces and comes back without them.
        Assert.Equal((weighmentId, "AP12AB1234", m.Supplier, 200, 10_000m),
            (pending.WeighmentId, pending.VehicleNumber, pending.PartyId, pending.Bags, pending.NetKg));

        var d = await purchase.GetDefaultsAsync(h.Session);
        // The defaults are in user units (percent, kg, kg per bag) plus the basis code, and they
        // are passed straight into the bill below.
        Assert.Equal((17m, 1m, 0.6m, "PER_QTL"), (d.StdMoisturePercent, d.MoistureFactorKg, d.BagTareKg, d.TharuguBasis));
        // The typed gross (1 kg) is ignored: the weighment's net is the bill's gross.
        var bill = await purchase.SaveAsync(h.Session, new PurchaseBillInput(0, 0, weighmentId, m.Supplier, m.Broker, m.GodownA, m.Paddy, m.Variety,
            200, 1m, d.BagTareKg, 19m, d.StdMoisturePercent, d.MoistureFactorKg, d.TharuguBasis, 0.5m, 10m,
            2150.50m, 3m, 150.25m, "Lorry unloading", null));

        // By hand: 10,000 kg − 200 bags × 0.6 kg = 9,880 kg;
        //   moisture (19 − 17) % × 1 kg per 100 kg of 9,880 kg = 197.6 → 198 kg;
        //   tharugu 0.5 kg per quintal of 9,880 kg = 49.4 → 49 kg; other 10 kg → net 9,623 kg.
        //   96.23 qtl × ₹2,150.50 = ₹2,06,942.615 → ₹2,06,942.62; hamali 200 × ₹3 = ₹600; charges ₹150.25
        //   → ₹2,06,192.37, rounded to ₹2,06,192 (round-off −₹0.37).
        Assert.Equal("PB/2026-27/00001", bill.BillNo);
        // GrossG is in grams: 10,000,000 g is the weighment's 10,000 kg net, not the 1 kg that was
        // typed.
        Assert.Equal(("POSTED", "Ramaiah", "Venkat Agencies", "GI/2026-27/00001", "WB/2026-27/00001", "AP12AB1234", 10_000_000L),
            (bill.Status, bill.SupplierName, bill.BrokerName, bill.GateInNo, bill.SlipNo, bill.VehicleNumber, bill.GrossG));
        // In grams, as worked by hand: 200 bags × 600 g, 198 kg moisture, 49 kg tharugu and 10 kg
        // other, leaving 9,623,000 g.
        Assert.Equal((120_000L, 198_000L, 49_000L, 10_000L, 9_623_000L),
            (bill.BagDeductionG, bill.MoistureDeductionG, bill.TharuguDeductionG, bill.OtherDeductionG, bill.NetG));
        // In paise: 20,694,262 is the rounded ₹2,06,942.62, and payable is 20,694,262 − 60,000
        // hamali − 15,025 charges − 37 round-off = 20,619,200.
        Assert.Equal((20_694_262L, 60_000L, 15_025L, -37L, 20_619_200L),
            (bill.AmountP, bill.HamaliP, bill.OtherChargesP, bill.RoundOffP, bill.PayableP));
        // Billing uses up the weighment, so it leaves the pending list.
        Assert.Empty(await purchase.ListPendingWeighmentsAsync(h.Session));

        // The lot is the bill, in its godown, valued at the amount before charges.
        var lot = Assert.Single(await h.Get<StockService>().BalancesAsync(h.Session, byLot: true));
        // Kg and Value on stock rows are decimals in kg and rupees, not the bill's grams and
        // paise.
        Assert.Equal(("PB/2026-27/00001", "Godown A", "Paddy", "Sona", 200, 9_623m, 206_942.62m),
            (lot.BatchNo, lot.GodownName, lot.ItemName, lot.VarietyName, lot.Bags, lot.Kg, lot.Value));

        // The voucher is found by source type and bill id; QuerySingleAsync throws unless exactly
        // one row matches.
        var v = await VoucherAsync(h, "PURCHASE", bill.Id);
        Assert.Equal(("POSTED", 20_619_200L), (v.Status, v.AmountP));
        // The books balance: the 75,062 paise between the debit total and the supplier's credit
        // are the ₹600 hamali, the ₹150.25 charges and the 37-paise round-off.
        Assert.Equal(v.Debit, v.Credit);
        // The debit side totals the amount before charges, not the payable.
        Assert.Equal(20_694_262L, v.Debit);
        // The supplier's accounts net to a credit of exactly the payable, because no other voucher
        // touches that party in this test.
        Assert.Equal(20_619_200L, await PartyCreditAsync(h, m.Supplier));
    }

    /// <summary>
    /// A pure calculation check: PurchaseCalc.Compute takes integer grams, paise and hundredths of
    /// a percent, and needs no host or database.
    /// </summary>
    [Fact]
    public void PurchaseCalcWorksPerBagTharuguAndRefusesImpossibleBills()
    {
        // Defaults are 5,000 kg gross, 100 bags with 500 g tare each and no moisture sample. The
        // standard is 1,700 (17.00%) with a 1,000 g factor, tharugu is 1 kg a bag, and the rate is
        // 200,101 paise a quintal.
        static PurchaseCalcInput In(long gross = 5_000_000, int bags = 100, long tare = 500, int? moisture = null,
            string basis = "PER_BAG", long tharugu = 1_000, long other = 0, long rate = 200_101, long hamali = 0, long charges = 0)
            => new(gross, bags, tare, moisture, 1_700, 1_000, basis, tharugu, other, rate, hamali, charges);

        // 5,000 kg − 100 × 0.5 kg = 4,950 kg; no sample, no moisture cut; tharugu 100 bags × 1 kg → 4,850 kg.
        // 48.5 qtl × ₹2,001.01 = ₹97,048.985 → ₹97,048.99, rounded up to ₹97,049 (round-off +₹0.01).
        var r = PurchaseCalc.Compute(In());
        // Round-off goes to the nearest rupee in either direction: +1 paisa here, −37 paise in E1.
        Assert.Equal((50_000L, 0L, 100_000L, 4_850_000L, 9_704_899L, 1L, 9_704_900L),
            (r.BagDeductionG, r.MoistureDeductionG, r.TharuguDeductionG, r.NetG, r.AmountP, r.RoundOffP, r.PayableP));
        // Moisture at or below the standard takes nothing off.
        Assert.Equal(0L, PurchaseCalc.Compute(In(moisture: 1_650)).MoistureDeductionG);

        // This local Refused checks the synchronous Compute on a PurchaseCalcInput, unlike the
        // class's async helper.
        void Refused(PurchaseCalcInput i, string message)
            => Assert.Contains(message, Assert.Throws<BusinessRuleException>(() => PurchaseCalc.Compute(i)).Message);
        // Each case changes one input from the valid defaults, so the message shows which single
        // check fires.
        Refused(In(gross: 0), "Weight must be more than zero.");
        Refused(In(rate: 0), "Enter the rate per quintal.");
        // 10,000 bags × 500 g equals the whole 5,000,000 g gross, and even that is refused.
        Refused(In(bags: 10_000), "Bag weight is more than the total weight.");
        // 4,850 kg of other deductions equals what is left after bags and tharugu, which would
        // leave a net of zero.
        Refused(In(other: 4_850_000), "Deductions are more than the weight.");
        Refused(In(hamali: 100_000), "Charges are more than the bill amount.");
        // Only known basis codes are accepted, and "PER_KG" is not one of them.
        Refused(In(basis: "PER_KG"), "Choose how tharugu is deducted");
    }

    /// <summary>
    /// Checks which weighments a bill may link to, and how edits and cancellations keep that link
    /// consistent.
    /// </summary>
    [Fact]
    public async Task ABillIsLinkedOnlyToOneCompletedPurchaseWeighmentAndIsEditedByRowVersion()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var purchase = h.Get<PurchaseService>();

        // With no tare, this weighment stays half done and is not offered for billing.
        long halfWeighed = await WeighAsync(h, m, "TN01AA0001", 12_000m, tareKg: null);
        // Purpose "OTHER" gives a completed weighment that is still not a purchase weighment.
        long publicWeighment = await WeighAsync(h, m, "TN01AA0002", 12_000m, 4_000m, purpose: "OTHER");
        long weighed = await WeighAsync(h, m, "TN01AA0003", 12_000m, 4_000m);
        // Of the three weighments, only the completed purchase one is pending.
        Assert.Equal(weighed, Assert.Single(await purchase.ListPendingWeighmentsAsync(h.Session)).WeighmentId);

        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, halfWeighed)), "The weighment is not completed");
        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, publicWeighment)), "Only 'Inward — paddy / purchase' weighments can be billed.");
        var bill = await purchase.SaveAsync(h.Session, Weighed(m, weighed));
        // A weighment that is already billed is refused, and the message names the bill that holds
        // it.
        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, weighed)), "This weighment is already billed in PB/2026-27/00001.");

        // Edit: the screen's row_version must be current, and the weighment stays as it was.
        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, weighed) with { Id = bill.Id, RowVersion = 5 }), "changed by someone else");
        // Sending no weighment for a saved bill counts as changing its weighment.
        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, null) with { Id = bill.Id, GrossKg = 8_000m }),
            "The weighment of a saved bill cannot be changed.");
        // An edit with the current RowVersion succeeds, keeps the bill number and raises
        // RowVersion by one.
        var edited = await purchase.SaveAsync(h.Session, Weighed(m, weighed) with { Id = bill.Id, RowVersion = bill.RowVersion, RatePerQtl = 2_500m });
        // 8,000 kg − 80 × 0.5 kg = 7,960 kg at ₹2,500 = ₹1,99,000; same number, one re-posted voucher.
        Assert.Equal(("PB/2026-27/00001", bill.RowVersion + 1, 19_900_000L), (edited.BillNo, edited.RowVersion, edited.PayableP));
        // The bill still has a single voucher, re-posted at the new amount; with no hamali,
        // charges or round-off, all three sums are ₹1,99,000.
        var v = await VoucherAsync(h, "PURCHASE", bill.Id);
        Assert.Equal((19_900_000L, 19_900_000L, 19_900_000L), (v.AmountP, v.Debit, v.Credit));
        // The lot follows the edited bill down to 7,960 kg.
        Assert.Equal(7_960m, Assert.Single(await h.Get<StockService>().BalancesAsync(h.Session, byLot: true)).Kg);

        // "no" has two characters, fewer than the five required.
        await Refused(() => purchase.CancelAsync(h.Session, bill.Id, "no"), "Enter a reason (at least 5 characters).");
        await purchase.CancelAsync(h.Session, bill.Id, "Wrong supplier");
        // A second cancel is refused, not ignored.
        await Refused(() => purchase.CancelAsync(h.Session, bill.Id, "Wrong supplier"), "This bill is already cancelled.");
        await Refused(() => purchase.SaveAsync(h.Session, Weighed(m, weighed) with { Id = bill.Id, RowVersion = edited.RowVersion + 1 }),
            "A cancelled bill cannot be edited.");
        // The freed weighment is billed again under the next number.
        Assert.Equal("PB/2026-27/00002", (await purchase.SaveAsync(h.Session, Weighed(m, weighed))).BillNo);
    }

    // ---------------------------------------------------------------- E3

    [Fact]
    public async Task E3_CancellingABillTakesOutItsStockCancelsItsVoucherAndFreesTheWeighment()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var purchase = h.Get<PurchaseService>();
        // 18,000 − 8,000 = 10,000 kg net over 100 bags.
        long weighmentId = await WeighAsync(h, m, "KA05MN4321", 18_000m, 8_000m, bags: 100);
        var weighed = await purchase.SaveAsync(h.Session, Weighed(m, weighmentId, bags: 100));
        var plain = await PlainBillAsync(h, m);

        // ListAsync takes a date range, and both bills fall on today.
        var list = await purchase.ListAsync(h.Session, h.Clock.Today, h.Clock.Today);
        // The list is newest first: the plain bill, saved second, comes first.
        Assert.Equal(["PB/2026-27/00002", "PB/2026-27/00001"], list.Select(b => b.BillNo));
        // 10,000 kg − 50 kg of bags = 9,950 kg at ₹2,000 = ₹1,99,000; the plain bill is 10,000 kg for ₹2,00,000.
        Assert.Equal((199.50m, 399_000m), (list.Sum(b => new Weight(b.NetG).Quintals), list.Sum(b => new Money(b.PayableP).Rupees)));

        await purchase.CancelAsync(h.Session, weighed.Id, "Bill made twice");

        var cancelled = (await purchase.GetAsync(h.Session, weighed.Id))!;
        Assert.Equal(("CANCELLED", "Bill made twice"), (cancelled.Status, cancelled.CancelReason));
        // A cancelled bill stays in the list and shows its status.
        Assert.Equal(["PB/2026-27/00001"], (await purchase.ListAsync(h.Session, h.Clock.Today, h.Clock.Today))
            .Where(b => b.Status == "CANCELLED").Select(b => b.BillNo));
        // Only the plain bill's lot is left in stock.
        Assert.Equal(plain.BillNo, Assert.Single(await h.Get<StockService>().BalancesAsync(h.Session, byLot: true)).BatchNo);
        // The bill's voucher still exists but is marked cancelled.
        Assert.Equal("CANCELLED", (await VoucherAsync(h, "PURCHASE", weighed.Id)).Status);
        // The freed weighment is pending again.
        Assert.Equal(weighmentId, Assert.Single(await purchase.ListPendingWeighmentsAsync(h.Session)).WeighmentId);
    }

    [Fact]
    public async Task ABillWhoseLotWasPartlyMilledCannotBeCancelledOrCutBelowWhatWasMilled()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var purchase = h.Get<PurchaseService>();
        // A 10,000 kg lot, from which MillAsync draws 6,000 kg.
        var bill = await PlainBillAsync(h, m);
        var batch = await MillAsync(h, m, await LotIdAsync(h, bill.BillNo), 6_000m);

        // Cancelling would take the full 10,000 kg out of the 4,000 kg left: 4,000 − 10,000 =
        // −6,000.
        await Refused(() => purchase.CancelAsync(h.Session, bill.Id, "Wrong supplier"),
            "Lot PB/2026-27/00001 in Godown A has already been used (milled, sold or moved). This change would make its stock -6,000 kg.");
        // A gross of 5,050 kg less 100 × 0.5 kg makes a 5,000 kg bill, and 5,000 − 6,000 already
        // milled gives −1,000 kg.
        await Refused(() => purchase.SaveAsync(h.Session, PlainBill(m) with { Id = bill.Id, GrossKg = 5_050m }),
            "This change would make its stock -1,000 kg.");
        // Both refusals leave the bill's voucher posted.
        Assert.Equal("POSTED", (await VoucherAsync(h, "PURCHASE", bill.Id)).Status);

        // The order matters: cancelling the batch first returns its draw, and only then can the
        // bill be cancelled and the stock emptied.
        await h.Get<MillingService>().CancelAsync(h.Session, batch.Id, "Milled the wrong lot");
        await purchase.CancelAsync(h.Session, bill.Id, "Wrong supplier");
        Assert.Empty(await h.Get<StockService>().BalancesAsync(h.Session, byLot: true));
    }

    // ---------------------------------------------------------------- G1

    [Fact]
    public async Task G1_AMillingBatchTurnsPartOfAPaddyLotIntoCostedOutputLotsAndIsCancelled()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var milling = h.Get<MillingService>();
        var stock = h.Get<StockService>();
        var bill = await PlainBillAsync(h, m);

        // The plain bill's 100-bag, 10,000 kg lot is the only lot offered for milling.
        var available = Assert.Single(await milling.AvailableLotsAsync(h.Session));
        Assert.Equal(("PB/2026-27/00001", "Godown A", 100, 10_000m), (available.BatchNo, available.GodownName, available.Bags, available.Kg));
        var outputs = (await milling.OutputItemsAsync(h.Session)).Select(o => o.Name).ToList();
        Assert.Contains("Raw rice", outputs);
        Assert.Contains("Rice husk", outputs);
        Assert.DoesNotContain("Paddy", outputs);

        // 6,000 kg in gives 4,000 kg raw rice, 300 kg broken, 500 kg bran and 1,100 kg husk, and
        // draws 6,000 / 100 = 60 bags.
        var batch = await MillAsync(h, m, available.BatchId, 6_000m);

        Assert.Equal(("MB/2026-27/00001", "RAW", "Huller 1", "POSTED"), (batch.BatchNo, batch.Process, batch.MachineName, batch.Status));
        // OutputKg is the sum of the four outputs, and LossKg is 6,000 − 5,900.
        Assert.Equal((6_000m, 5_900m, 100m), (batch.InputKg, batch.OutputKg, batch.LossKg));
        // Outturn in basis points: 4,000,000 g of raw rice over 6,000,000 g in is 0.66667, which
        // rounds to 6,667.
        Assert.Equal(6_667, MillingCalc.OutturnBp(Weight.FromKg(batch.Outputs[0].Kg).Grams, Weight.FromKg(batch.InputKg).Grams));
        // Output lots take the batch number with a 1-based suffix in output order.
        Assert.Equal(["MB/2026-27/00001-1", "MB/2026-27/00001-2", "MB/2026-27/00001-3", "MB/2026-27/00001-4"], batch.Outputs.Select(o => o.LotNo));
        Assert.Equal(batch.BatchNo, Assert.Single(await milling.ListAsync(h.Session, h.Clock.Today, h.Clock.Today)).BatchNo);

        // The paddy taken (6,000 of 10,000 kg worth ₹2,00,000 = ₹1,20,000) is spread over the outputs
        // by weight: 4,000/300/500 of 5,900 kg round to ₹81,355.93, ₹6,101.69, ₹10,169.49; husk takes the rest.
        var lots = (await stock.BalancesAsync(h.Session, byLot: true)).ToDictionary(b => b.BatchNo!);
        // 100 − 60 = 40 bags and 4,000 kg remain, valued at 4/10 of ₹2,00,000 = ₹80,000.
        Assert.Equal((40, 4_000m, 80_000m), (lots["PB/2026-27/00001"].Bags, lots["PB/2026-27/00001"].Kg, lots["PB/2026-27/00001"].Value));
        // Husk's ₹22,372.89 is ₹1,20,000 less ₹97,627.11, the sum of the three rounded shares.
        Assert.Equal([81_355.93m, 6_101.69m, 10_169.49m, 22_372.89m],
            Enumerable.Range(1, 4).Select(i => lots[$"MB/2026-27/00001-{i}"].Value));
        Assert.Equal(("Raw rice", 4_000m), (lots["MB/2026-27/00001-1"].ItemName, lots["MB/2026-27/00001-1"].Kg));
        // Each of the four output lots has a lineage row back to the paddy lot, and every row
        // carries the full 6,000,000 g drawn, not a share of it.
        await using (var c = await h.Get<SqliteConnectionFactory>().OpenAsync())
            Assert.Equal(4, await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM batch_lineage WHERE parent_batch_id = @p AND parent_qty_g = 6000000", new { p = available.BatchId }));

        // Cancelling is allowed while no output lot has been used.
        await milling.CancelAsync(h.Session, batch.Id, "Entered twice");

        Assert.Equal("CANCELLED", (await milling.GetAsync(h.Session, batch.Id))!.Status);
        // The draw comes back in full: 100 bags and 10,000 kg.
        var back = Assert.Single(await milling.AvailableLotsAsync(h.Session));
        Assert.Equal((100, 10_000m), (back.Bags, back.Kg));
        // The output lots leave the balances, and only the bill's lot remains.
        Assert.Equal(bill.BillNo, Assert.Single(await stock.BalancesAsync(h.Session, byLot: true)).BatchNo);
    }

    [Fact]
    public async Task MillingRefusesImpossibleBatchesEditsByRowVersionAndKeepsSoldOutputs()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var milling = h.Get<MillingService>();
        var bill = await PlainBillAsync(h, m);
        // Batch builds a batch with one input and one output on this lot, no machine and no bags,
        // so each refusal below tests a single rule.
        long lot = await LotIdAsync(h, bill.BillNo);

        MillingInput Batch(decimal inKg, decimal riceKg, long? riceItem = null, string process = "RAW", long? inputLot = null)
            => new(0, 0, process, null, null, [new MillingInputLine(inputLot ?? lot, m.GodownA, inKg, 0)],
                [new MillingOutputLine(riceItem ?? m.RawRice, null, m.GodownA, riceKg, 0)]);
        // "BOILED" is not an accepted process code.
        await Refused(() => milling.SaveAsync(h.Session, Batch(6_000m, 4_000m, process: "BOILED")), "Choose raw or steam (boiled) milling.");
        // Output above input is refused even though the lot holds enough paddy.
        await Refused(() => milling.SaveAsync(h.Session, Batch(6_000m, 6_100m)), "Output (6,100 kg) is more than the paddy milled (6,000 kg).");
        // The draw is checked against the lot's balance in that godown: 10,001 kg is more than
        // 10,000 kg.
        await Refused(() => milling.SaveAsync(h.Session, Batch(10_001m, 6_000m)), "Lot PB/2026-27/00001 has only 10,000 kg in this godown; 10,001 kg entered.");
        await Refused(() => milling.SaveAsync(h.Session, Batch(6_000m, 4_000m, riceItem: m.Paddy)), "Paddy cannot be an output of milling.");
        // Two lines on the same lot are refused even though 3,000 + 3,000 would fit in it.
        await Refused(() => milling.SaveAsync(h.Session, Batch(6_000m, 4_000m) with
            { Inputs = [new MillingInputLine(lot, m.GodownA, 3_000m, 0), new MillingInputLine(lot, m.GodownA, 3_000m, 0)] }),
            "The same lot is added twice.");

        var batch = await milling.SaveAsync(h.Session, Batch(6_000m, 4_000m));
        long riceLot = await LotIdAsync(h, "MB/2026-27/00001-1");
        // An output lot cannot be fed back in as input.
        await Refused(() => milling.SaveAsync(h.Session, Batch(1_000m, 600m, inputLot: riceLot)), "Lot MB/2026-27/00001-1 is not paddy.");

        // While the batch is edited its own draw counts as free again.
        Assert.Equal(4_000m, Assert.Single(await milling.AvailableLotsAsync(h.Session)).Kg);
        // editingId counts the batch's own 6,000 kg draw as free, so an edit can redraw up to the
        // full 10,000 kg.
        Assert.Equal(10_000m, Assert.Single(await milling.AvailableLotsAsync(h.Session, editingId: batch.Id)).Kg);
        // RowVersion 3 is not the batch's current version.
        await Refused(() => milling.SaveAsync(h.Session, Batch(8_000m, 5_000m) with { Id = batch.Id, RowVersion = 3 }), "This batch was changed by someone else.");
        var edited = await milling.SaveAsync(h.Session, Batch(8_000m, 5_000m) with { Id = batch.Id, RowVersion = batch.RowVersion });
        // The edit keeps the batch number and reuses the output lot's -1 number.
        Assert.Equal(("MB/2026-27/00001", 8_000m, "MB/2026-27/00001-1"), (edited.BatchNo, edited.InputKg, Assert.Single(edited.Outputs).LotNo));
        // 10,000 − 8,000 = 2,000 kg is now free.
        Assert.Equal(2_000m, Assert.Single(await milling.AvailableLotsAsync(h.Session)).Kg);

        // Once rice from the output lot is sold, the batch can neither be rebuilt nor cancelled.
        var invoice = await h.Get<SalesService>().SaveAsync(h.Session, new SalesInvoiceInput(0, 0, m.Customer, null, "TS09XY1111", null,
            [new SalesLineInput(m.RawRice, null, m.GodownA, 20, 1_000m, 4_000m)]));
        // Both the cancel and the rebuild are refused with a message that names the invoice that
        // drew from the output lot.
        string used = $"Output lot MB/2026-27/00001-1 has already been used in {invoice.InvoiceNo}.";
        await Refused(() => milling.CancelAsync(h.Session, batch.Id, "Entered twice"), used);
        await Refused(() => milling.SaveAsync(h.Session, Batch(7_000m, 5_000m) with { Id = batch.Id, RowVersion = edited.RowVersion }), used);
        // Both refusals leave the batch posted.
        Assert.Equal("POSTED", (await milling.GetAsync(h.Session, batch.Id))!.Status);
    }

    [Fact]
    public void MillingCalcSplitsByWeightWithTheRemainderOnTheLastPartAndGivesOutturnInBasisPoints()
    {
        // 100 over three equal weights gives 33 and 33, and the last part takes the remaining 34.
        Assert.Equal([33L, 33L, 34L], MillingCalc.SplitByWeight(100, [1, 1, 1]));
        // 1 over two equal weights: the first part's half rounds up to 1, which leaves 0 for the
        // last.
        Assert.Equal([1L, 0L], MillingCalc.SplitByWeight(1, [1, 1]));
        // All-zero weights give zero parts rather than dividing by zero.
        Assert.Equal([0L, 0L], MillingCalc.SplitByWeight(500, [0, 0]));
        // 67,000 out of 100,000 is 67.00%, or 6,700 basis points.
        Assert.Equal(6_700, MillingCalc.OutturnBp(67_000, 100_000));
        // An input of zero gives an outturn of 0.
        Assert.Equal(0, MillingCalc.OutturnBp(67_000, 0));
    }

    // ---------------------------------------------------------------- G2

    [Fact]
    public async Task G2_StockIsShownByGodownItemAndVarietyOrByLotAndTheLedgerRunsItsBalance()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var stock = h.Get<StockService>();
        var day1 = h.Clock.Today;
        // 40 bags and 2,000 kg of opening paddy on day 1; the bill follows on day 2 and the
        // milling on day 3.
        await stock.SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, m.Variety, 40, 2_000m, 1_800m, "Old stock"));
        // Moving the clock puts each document on its own day.
        h.Clock.UtcNow = h.Clock.UtcNow.AddDays(1);
        await PlainBillAsync(h, m);
        h.Clock.UtcNow = h.Clock.UtcNow.AddDays(1);
        // Milling all 2,000 kg and 40 bags empties the opening lot.
        await MillAsync(h, m, await LotIdAsync(h, "OS/2026-27/00001"), 2_000m, bags: 40);

        // Both paddy lots merge into one row; the emptied opening lot only shows with includeZero.
        var merged = (await stock.BalancesAsync(h.Session, byLot: false)).Single(b => b.ItemName == "Paddy");
        // Grouped rows have no BatchNo, and 10,000 kg shows as 100 quintals.
        Assert.Equal(("Godown A", "Sona", null, 100, 10_000m, 100m), (merged.GodownName, merged.VarietyName, merged.BatchNo, merged.Bags, merged.Kg, merged.Quintals));
        // By default a lot at zero is left out.
        Assert.Equal(["PB/2026-27/00001"], (await stock.BalancesAsync(h.Session, byLot: true)).Where(b => b.ItemName == "Paddy").Select(b => b.BatchNo));
        var withZero = (await stock.BalancesAsync(h.Session, byLot: true, includeZero: true)).Where(b => b.ItemName == "Paddy").ToList();
        Assert.Equal([("OS/2026-27/00001", 0m), ("PB/2026-27/00001", 10_000m)], withZero.Select(b => (b.BatchNo!, b.Kg)));

        // Starting on day 2, the ledger first brings forward day 1's 2,000 kg and 40 bags. It then
        // runs the balance through each movement: +10,000 to 12,000, then −2,000 to 10,000.
        var ledger = await stock.LedgerAsync(h.Session, m.Paddy, m.Variety, m.GodownA, null, day1.AddDays(1), day1.AddDays(2));
        Assert.Equal(
            [("BALANCE", "Balance b/f", 0m, 0m, 2_000m, 40), ("PURCHASE", "PB/2026-27/00001", 10_000m, 0m, 12_000m, 140), ("MILLING", "MB/2026-27/00001", 0m, 2_000m, 10_000m, 100)],
            ledger.Select(r => (r.DocType, r.DocNo, r.InKg, r.OutKg, r.BalanceKg, r.BalanceBags)));
        // One lot only, from the first day.
        var lotLedger = await stock.LedgerAsync(h.Session, m.Paddy, null, null, await LotIdAsync(h, "OS/2026-27/00001"), day1, day1.AddDays(2));
        // Starting on day 1, the brought-forward balance is 0, then the opening makes 2,000, and
        // the milling draw takes it back to 0.
        Assert.Equal([0m, 2_000m, 0m], lotLedger.Select(r => r.BalanceKg));
        // The opening entry's remarks appear on its ledger row.
        Assert.Equal("Old stock", lotLedger[1].Remarks);
    }

    // ---------------------------------------------------------------- G3

    [Fact]
    public async Task G3_OpeningStockIsEnteredEditedAndCancelled()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var stock = h.Get<StockService>();

        // Id 0 and RowVersion 0 create a new entry, and the returned id is used for the edit and
        // cancel below.
        long id = await stock.SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, m.Variety, 50, 2_500m, 2_000m, "Carried over"));
        var row = Assert.Single(await stock.ListOpeningAsync(h.Session));
        Assert.Equal(("OS/2026-27/00001", "POSTED", "Godown A", "Paddy", "Sona", 50, 2_500m, 2_000m),
            (row.EntryNo, row.Status, row.GodownName, row.ItemName, row.VarietyName, row.Bags, row.Kg, row.RatePerQtl));
        // 25 qtl × ₹2,000 = ₹50,000.
        Assert.Equal(50_000m, Assert.Single(await stock.BalancesAsync(h.Session, byLot: true)).Value);

        // An edit can move the entry to another godown and change its quantity, while the lot
        // keeps its number.
        await stock.SaveOpeningAsync(h.Session, new OpeningStockInput(id, row.RowVersion, m.GodownB, m.Paddy, m.Variety, 60, 3_000m, 2_000m, "Recounted"));
        // The edit above used up row.RowVersion, so sending it again is refused.
        await Refused(() => stock.SaveOpeningAsync(h.Session, new OpeningStockInput(id, row.RowVersion, m.GodownA, m.Paddy, m.Variety, 60, 3_000m, 2_000m, "")),
            "This entry was changed by someone else.");
        var moved = Assert.Single(await stock.BalancesAsync(h.Session, byLot: true));
        // 30 quintals × ₹2,000 = ₹60,000.
        Assert.Equal(("OS/2026-27/00001", "Godown B", 60, 3_000m, 60_000m), (moved.BatchNo, moved.GodownName, moved.Bags, moved.Kg, moved.Value));

        await stock.CancelOpeningAsync(h.Session, id, "Counted twice");
        Assert.Equal("CANCELLED", Assert.Single(await stock.ListOpeningAsync(h.Session)).Status);
        // A cancelled opening entry leaves nothing in stock.
        Assert.Empty(await stock.BalancesAsync(h.Session, byLot: false));
        await Refused(() => stock.CancelOpeningAsync(h.Session, id, "Counted twice"), "This entry is already cancelled.");
    }

    [Fact]
    public async Task OpeningStockRefusesNoQuantityAndCannotBeCancelledOrCutOnceItsLotWasMilled()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var stock = h.Get<StockService>();
        await Refused(() => stock.SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, null, 0, 0m, 0m, "")), "Enter the quantity in kg.");

        // An opening entry may have no variety.
        long id = await stock.SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, null, 50, 2_500m, 2_000m, ""));
        // MillAsync draws 2,000 of the 2,500 kg.
        await MillAsync(h, m, await LotIdAsync(h, "OS/2026-27/00001"), 2_000m);

        // Cancelling would remove 2,500 kg from the 500 kg left: 500 − 2,500 = −2,000.
        await Refused(() => stock.CancelOpeningAsync(h.Session, id, "Counted twice"),
            "Lot OS/2026-27/00001 in Godown A has already been used (milled, sold or moved). This change would make its stock -2,000 kg.");
        // Cutting the entry to 1,500 kg against 2,000 kg already milled leaves −500 kg.
        await Refused(() => stock.SaveOpeningAsync(h.Session, new OpeningStockInput(id, 0, m.GodownA, m.Paddy, null, 50, 1_500m, 2_000m, "")),
            "This change would make its stock -500 kg.");
        // The refusals leave the entry posted.
        Assert.Equal("POSTED", Assert.Single(await stock.ListOpeningAsync(h.Session)).Status);
    }

    // ---------------------------------------------------------------- gates

    [Fact]
    public async Task AnExpiredLicenceStopsNewBillsBatchesAndOpeningStockButNotTheirCancellation()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var bill = await PlainBillAsync(h, m);
        long openingId = await h.Get<StockService>().SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, null, 10, 500m, 2_000m, ""));
        long lot = await LotIdAsync(h, bill.BillNo);
        // The batch is milled before the licence runs out, so there is something to cancel
        // afterwards.
        var batch = await MillAsync(h, m, lot, 1_000m);

        // The key is valid for one day, and the clock then moves two days past that point.
        Assert.Equal(WeldaNor.Services.Licensing.LicenseStatus.Valid, h.Get<WeldaNor.Services.Licensing.LicenseService>().Activate(h.SignKey(validDays: 1)).Status);
        h.Clock.UtcNow = h.Clock.UtcNow.AddDays(2);

        // Once the licence has expired, new bills, opening entries and batches are all refused.
        await Refused(() => h.Get<PurchaseService>().SaveAsync(h.Session, PlainBill(m)), "License expired");
        await Refused(() => h.Get<StockService>().SaveOpeningAsync(h.Session, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, null, 10, 500m, 2_000m, "")), "License expired");
        await Refused(() => MillAsync(h, m, lot, 1_000m), "License expired");

        // Cancellations still work; the batch goes first so the bill's lot is whole again before
        // the bill is cancelled.
        await h.Get<MillingService>().CancelAsync(h.Session, batch.Id, "Licence test");
        await h.Get<PurchaseService>().CancelAsync(h.Session, bill.Id, "Licence test");
        await h.Get<StockService>().CancelOpeningAsync(h.Session, openingId, "Licence test");
        // With all three documents cancelled, no stock is left.
        Assert.Empty(await h.Get<StockService>().BalancesAsync(h.Session, byLot: true));
    }

    [Fact]
    public async Task AViewOnlyUserSeesBillsStockAndBatchesButCannotEnterOrCancelThem()
    {
        await using var h = await TestHost.StartAsync();
        var m = await MastersAsync(h);
        var bill = await PlainBillAsync(h, m);
        long lot = await LotIdAsync(h, bill.BillNo);
        var batch = await MillAsync(h, m, lot, 1_000m);
        // The viewer is the same session holding only the three view permissions.
        var viewer = h.Session with { Permissions = new HashSet<string> { PurchaseService.ViewPermission, StockService.ViewPermission, MillingService.ViewPermission } };

        // Listing bills and batches and reading balances need only the view permission.
        Assert.Single(await h.Get<PurchaseService>().ListAsync(viewer, h.Clock.Today, h.Clock.Today));
        Assert.NotEmpty(await h.Get<StockService>().BalancesAsync(viewer, byLot: true));
        Assert.Single(await h.Get<MillingService>().ListAsync(viewer, h.Clock.Today, h.Clock.Today));

        const string denied = "You do not have permission for this action.";
        await Refused(() => h.Get<PurchaseService>().SaveAsync(viewer, PlainBill(m)), denied);
        await Refused(() => h.Get<PurchaseService>().CancelAsync(viewer, bill.Id, "Not allowed"), denied);
        await Refused(() => h.Get<StockService>().SaveOpeningAsync(viewer, new OpeningStockInput(0, 0, m.GodownA, m.Paddy, null, 1, 50m, 0m, "")), denied);
        await Refused(() => h.Get<MillingService>().SaveAsync(viewer, new MillingInput(0, 0, "RAW", null, null,
            [new MillingInputLine(lot, m.GodownA, 100m, 0)], [new MillingOutputLine(m.RawRice, null, m.GodownA, 60m, 0)])), denied);
        await Refused(() => h.Get<MillingService>().CancelAsync(viewer, batch.Id, "Not allowed"), denied);
        // With no permissions at all, even reading balances is refused.
        await Refused(() => h.Get<StockService>().BalancesAsync(h.Session with { Permissions = new HashSet<string>() }, byLot: false), denied);
    }
}
