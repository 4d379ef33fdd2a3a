/*
 * Drives the CMR service end to end on a freshly started test host, so document numbers such as
 * CR/…/00001 restart in every test. CmrSetupAsync creates the agency, an open season, a godown, a
 * paddy variety, and looks up the paddy and raw-rice items. Receipt and Delivery then build inputs
 * whose reference text is fixed, so only the season, weighment, item, bags and kg vary. Each test
 * saves or cancels receipts and deliveries and checks the season lists, the stock lots and the
 * season summary. Weighed receipts rely on WeighAsync and the pending-weighment list, and refusals
 * are matched by message text through RefusedAsync.
 */
using WeldaNor.Services.Cmr;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Milling;
using WeldaNor.Services.Sales;
using WeldaNor.Services.Stock;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>CMR: seasons and cancels (H1), receipts (H2), deliveries (H3).</summary>
public partial class SalesAccountsCmrTests
{
    /// <summary>An FCI season (raw, 67 %, 1,00,000 kg allotted), a godown, paddy with a variety, and raw rice.</summary>
    private sealed record CmrSetup(long Agency, long Season, long Godown, long Paddy, long Variety, long RawRice);

    /// <summary>
    /// Builds an unsaved raw-rice season at 67 % outturn with 100,000 kg allotted, open and due
    /// 2027-03-31. Tests change one field with `with` to trip each season rule.
    /// </summary>
    private static CmrSeason Season(long agency, string name)
        => new(0, agency, "", name, "RAW", 67m, 100_000m, "2027-03-31", "OPEN", null, 0);

    /// <summary>
    /// The godown is optional so a test that already has a sales godown can reuse it for CMR;
    /// otherwise a G1 godown is created. Paddy and Raw rice come from the seeded items by display
    /// name.
    /// </summary>
    private static async Task<CmrSetup> CmrSetupAsync(TestHost h, long? godown = null)
    {
        // Agency type FCI is what the season display and the pending weighments later show as "FCI
        // Tamil Nadu".
        long agency = await h.MasterAsync(MasterCatalog.Agencies, ("code", "FCI-TN"), ("name", "FCI Tamil Nadu"), ("agency_type", "FCI"));
        long season = await h.Get<CmrService>().SaveSeasonAsync(h.Session, Season(agency, "Kharif 2026-27"));
        long variety = await h.MasterAsync(MasterCatalog.Varieties, ("kind", "PADDY"), ("code", "BPT"), ("name", "BPT 5204"));
        return new CmrSetup(agency, season, godown ?? await GodownAsync(h, "G1"), await ItemAsync(h, "Paddy"), variety, await ItemAsync(h, "Raw rice"));
    }

    /// <summary>
    /// For a weighed receipt the tests pass 0 kg and no vehicle, because the weighment supplies
    /// both. An unweighed receipt uses the typed kg and vehicle.
    /// </summary>
    private static CmrReceiptInput Receipt(CmrSetup x, long? weighmentId, int bags, decimal kg, string? vehicle = null)
        => new(0, 0, x.Season, weighmentId, vehicle, "TS-101", "PPC Thanjavur", x.Godown, x.Paddy, x.Variety, bags, kg, null);

    /// <summary>
    /// The item is a parameter so one test can offer broken rice and have it refused.
    /// </summary>
    private static CmrDeliveryInput Delivery(CmrSetup x, long item, int bags, decimal kg)
        => new(0, 0, x.Season, "ACK-7781", "FCI Depot Salem", "TN 03 EF 9012", x.Godown, item, null, bags, kg, null);

    [Fact]
    public async Task CmrSeason_IsSavedListedAndEdited_WithItsRulesHeld()
    {
        await using TestHost h = await TestHost.StartAsync();
        CmrSetup x = await CmrSetupAsync(h);
        var cmr = h.Get<CmrService>();

        // Display joins agency, season name, lower-cased rice type and outturn.
        CmrSeason season = Assert.Single(await cmr.ListSeasonsAsync(h.Session));
        Assert.Equal(("FCI Tamil Nadu — Kharif 2026-27 (raw 67 %)", 67m, 100_000m, "2027-03-31", "OPEN"),
            (season.Display, season.OutturnPercent, season.AllottedKg, season.DueDate, season.Status));
        // Nothing has been received yet, so the whole 100,000 kg allotment is pending and no rice
        // is due.
        CmrSummary empty = await cmr.SummaryAsync(h.Session, x.Season);
        Assert.Equal((0, 0m, 0m, 100_000m), (empty.Trucks, empty.PaddyKg, empty.RiceDueKg, empty.PaddyPendingKg));

        // An edit goes through SaveSeasonAsync with the listed record, including its row version.
        await cmr.SaveSeasonAsync(h.Session, season with { RiceType = "BOILED", OutturnPercent = 68.5m });
        CmrSeason edited = Assert.Single(await cmr.ListSeasonsAsync(h.Session));
        // The edit raises RowVersion from 0 to 1.
        Assert.Equal(("BOILED", 68.5m, 1L), (edited.RiceType, edited.OutturnPercent, edited.RowVersion));

        // The stale copy still carries row version 0, so saving it again is refused as a
        // concurrent change.
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, season), "This season was changed by someone else.");
        // " KHARIF 2026-27 " is refused as a duplicate of "Kharif 2026-27", so the name check
        // ignores surrounding spaces and letter case.
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, Season(x.Agency, " KHARIF 2026-27 ")), "This season already exists for the agency.");
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, Season(x.Agency, "Rabi") with { OutturnPercent = 0m }), "Outturn must be between 0 and 100 %");
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, Season(x.Agency, "Rabi") with { RiceType = "PARBOILED" }), "Choose raw or boiled rice.");
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, Season(x.Agency, "Rabi") with { AllottedKg = 0m }), "Allotted paddy must be more than zero");
        await RefusedAsync(() => cmr.SaveSeasonAsync(h.Session, Season(x.Agency, " ")), "Enter the season name");
        // None of the refused saves added a season.
        Assert.Single(await cmr.ListSeasonsAsync(h.Session));
    }

    [Fact]
    public async Task CmrReceipt_FromAPendingWeighmentAndWithoutOne_StocksThePaddyAndFillsTheSummary()
    {
        await using TestHost h = await TestHost.StartAsync();
        CmrSetup x = await CmrSetupAsync(h);
        var cmr = h.Get<CmrService>();
        // Gross 25,000 kg then tare 10,000 kg gives a net of 15,000 kg. The INWARD_CMR purpose
        // with the agency set is what places it on the pending list.
        await WeighAsync(h, await h.WeighbridgeAsync(), "TN 02 CD 5678", "INWARD_CMR", null, x.Agency, x.Paddy, 250, WeighSide.Gross, 25_000m, 10_000m);

        PendingCmrWeighment pending = Assert.Single(await cmr.ListPendingWeighmentsAsync(h.Session));
        // The vehicle number comes back upper-cased with its spaces removed. TS-101 is the
        // reference WeighAsync gives at gate-in.
        Assert.Equal(("TN02CD5678", "FCI Tamil Nadu", 250, "TS-101", 15_000m), (pending.VehicleNumber, pending.AgencyName, pending.Bags, pending.ReferenceNo, pending.NetKg));

        // The weighbridge's net weight stands, whatever kg is typed.
        await cmr.SaveReceiptAsync(h.Session, Receipt(x, pending.WeighmentId, 250, 0m));
        // The unweighed receipt keeps its typed 5,000 kg, and "tn 05 gh 4321" is normalised to
        // TN05GH4321.
        await cmr.SaveReceiptAsync(h.Session, Receipt(x, null, 100, 5_000m, vehicle: "tn 05 gh 4321"));
        // Receiving the weighment takes it off the pending list.
        Assert.Empty(await cmr.ListPendingWeighmentsAsync(h.Session));

        // Receipts list newest first. Only the weighed one carries the slip number.
        Assert.Equal([($"CR/{Fy}/00002", "TN05GH4321", null, 100, 5_000m, "BPT 5204"), ($"CR/{Fy}/00001", "TN02CD5678", pending.SlipNo, 250, 15_000m, "BPT 5204")],
            (await cmr.ListReceiptsAsync(h.Session, x.Season)).Select(r => (r.No, r.VehicleNumber, r.SlipNo, r.Bags, r.Kg, r.VarietyName)));
        // Each receipt becomes its own stock lot, named by its receipt number.
        Assert.Equal([($"CR/{Fy}/00001", 15_000m), ($"CR/{Fy}/00002", 5_000m)],
            (await h.Get<StockService>().BalancesAsync(h.Session, byLot: true)).Select(b => (b.BatchNo, b.Kg)));

        // Paddy due as rice at 67 %: 20,000 kg → 13,400 kg; 80,000 kg of the allotment still to come.
        CmrSummary summary = await cmr.SummaryAsync(h.Session, x.Season);
        // 15,000 + 5,000 = 20,000 kg in 250 + 100 = 350 bags. 20,000 × 67 % = 13,400 kg of rice is
        // due, and 100,000 − 20,000 = 80,000 kg of paddy is pending.
        Assert.Equal((2, 20_000m, 350, 13_400m, 80_000m), (summary.Trucks, summary.PaddyKg, summary.PaddyBags, summary.RiceDueKg, summary.PaddyPendingKg));
    }

    [Fact]
    public async Task CmrReceipt_RefusesAReceivedWeighment_ANonPaddyItem_NoWeight_AndAClosedSeason()
    {
        await using TestHost h = await TestHost.StartAsync();
        CmrSetup x = await CmrSetupAsync(h);
        var cmr = h.Get<CmrService>();
        await WeighAsync(h, await h.WeighbridgeAsync(), "TN02CD5678", "INWARD_CMR", null, x.Agency, x.Paddy, 250, WeighSide.Gross, 25_000m, 10_000m);
        long weighment = (await cmr.ListPendingWeighmentsAsync(h.Session)).Single().WeighmentId;
        await cmr.SaveReceiptAsync(h.Session, Receipt(x, weighment, 250, 0m));

        // The same weighment cannot back a second receipt; the refusal names the receipt that
        // holds it.
        await RefusedAsync(() => cmr.SaveReceiptAsync(h.Session, Receipt(x, weighment, 250, 0m)), $"This weighment is already received in CR/{Fy}/00001.");
        // The item check refuses raw rice even though weight and bags are valid.
        await RefusedAsync(() => cmr.SaveReceiptAsync(h.Session, Receipt(x, null, 10, 500m) with { ItemId = x.RawRice }), "CMR receipts are for paddy. Select a paddy item.");
        await RefusedAsync(() => cmr.SaveReceiptAsync(h.Session, Receipt(x, null, 10, 0m)), "Enter the paddy weight in kg.");

        CmrSeason season = (await cmr.ListSeasonsAsync(h.Session)).Single();
        // A season is closed by saving it with Status CLOSED.
        await cmr.SaveSeasonAsync(h.Session, season with { Status = "CLOSED" });
        await RefusedAsync(() => cmr.SaveReceiptAsync(h.Session, Receipt(x, null, 10, 500m)), "This CMR season is closed.");
        // A closed season refuses deliveries as well as receipts.
        await RefusedAsync(() => cmr.SaveDeliveryAsync(h.Session, Delivery(x, x.RawRice, 10, 500m)), "This CMR season is closed.");
        // Only the receipt saved before the refusals is counted.
        Assert.Equal(1, (await cmr.SummaryAsync(h.Session, x.Season)).Trucks);
    }

    [Fact]
    public async Task CmrDelivery_IssuesRiceFifoFromStock_AndRefusesANonRiceItem()
    {
        await using TestHost h = await TestHost.StartAsync();
        CmrSetup x = await CmrSetupAsync(h);
        var cmr = h.Get<CmrService>();
        long broken = await ItemAsync(h, "Broken rice");
        // These two raw-rice lots become OS/…/00001 (1,000 kg) and OS/…/00002 (2,000 kg), in that
        // order.
        await OpeningAsync(h, x.Godown, x.RawRice, null, 20, 1_000m);
        await OpeningAsync(h, x.Godown, x.RawRice, null, 40, 2_000m);
        await OpeningAsync(h, x.Godown, broken, null, 10, 500m);
        // The page's picker offers every stock, broken rice included.
        Assert.Equal([("Broken rice", 500m), ("Raw rice", 3_000m)], (await h.Get<SalesService>().SaleableStockAsync(h.Session)).Select(s => (s.ItemName, s.Kg)));

        // Broken rice is refused before any stock is drawn.
        await RefusedAsync(() => cmr.SaveDeliveryAsync(h.Session, Delivery(x, broken, 10, 500m)), "CMR deliveries are rice. Select the raw or boiled rice item.");
        // 1,500 kg uses all 1,000 kg of the first lot and 500 kg of the second.
        await cmr.SaveDeliveryAsync(h.Session, Delivery(x, x.RawRice, 30, 1_500m));

        CmrDocRow delivery = Assert.Single(await cmr.ListDeliveriesAsync(h.Session, x.Season));
        Assert.Equal(($"CD/{Fy}/00001", "ACK-7781", "FCI Depot Salem", "TN03EF9012", 30, 1_500m, "POSTED"),
            (delivery.No, delivery.Reference, delivery.Place, delivery.VehicleNumber, delivery.Bags, delivery.Kg, delivery.Status));
        // FIFO: the first lot is used up, 500 kg taken from the second.
        Assert.Equal([($"OS/{Fy}/00002", 1_500m, 30)],
            (await h.Get<StockService>().BalancesAsync(h.Session, byLot: true)).Where(b => b.ItemId == x.RawRice).Select(b => (b.BatchNo, b.Kg, b.Bags)));
        // Only 2,000 − 500 = 1,500 kg remains in the godown, so 2,000 kg is refused with both
        // figures in the message.
        await RefusedAsync(() => cmr.SaveDeliveryAsync(h.Session, Delivery(x, x.RawRice, 40, 2_000m)), "only 1,500 kg of Raw rice in stock in this godown; 2,000 kg entered.");

        CmrSummary summary = await cmr.SummaryAsync(h.Session, x.Season);
        // One acknowledgement covers the 1,500 kg in 30 bags.
        Assert.Equal((1, 1_500m, 30), (summary.Acks, summary.RiceDeliveredKg, summary.RiceBags));
    }

    [Fact]
    public async Task CmrCancel_RefusesAReceiptWhoseLotWasMilled_ReturnsADeliverysRice_AndFreesAWeighment()
    {
        await using TestHost h = await TestHost.StartAsync();
        CmrSetup x = await CmrSetupAsync(h);
        var cmr = h.Get<CmrService>();
        // The 10,000 kg receipt becomes the only millable lot, CR/…/00001.
        long milled = await cmr.SaveReceiptAsync(h.Session, Receipt(x, null, 200, 10_000m, vehicle: "TN05GH4321"));
        AvailableLot lot = Assert.Single(await h.Get<MillingService>().AvailableLotsAsync(h.Session));
        // Milling draws 4,000 kg (80 bags) from that lot and yields 2,600 kg (52 bags) of raw rice
        // in the same godown.
        await h.Get<MillingService>().SaveAsync(h.Session, new MillingInput(0, 0, "RAW", null, null,
            [new MillingInputLine(lot.BatchId, x.Godown, 4_000m, 80)], [new MillingOutputLine(x.RawRice, null, x.Godown, 2_600m, 52)]));

        // The receipt's lot has been drawn on, so its cancel is refused and the receipt stays
        // posted.
        await RefusedAsync(() => cmr.CancelAsync(h.Session, "RECEIPT", milled, "Wrong truck sheet"), $"Lot CR/{Fy}/00001 in Godown G1 has already been used");
        Assert.Equal("POSTED", Assert.Single(await cmr.ListReceiptsAsync(h.Session, x.Season)).Status);

        // The delivery takes 1,000 kg of the 2,600 kg milled rice.
        long delivery = await cmr.SaveDeliveryAsync(h.Session, Delivery(x, x.RawRice, 20, 1_000m));
        // A reason of just "bad" is refused.
        await RefusedAsync(() => cmr.CancelAsync(h.Session, "DELIVERY", delivery, "bad"), "Enter a reason");
        await cmr.CancelAsync(h.Session, "DELIVERY", delivery, "Depot rejected the lot");
        CmrDocRow cancelled = Assert.Single(await cmr.ListDeliveriesAsync(h.Session, x.Season));
        Assert.Equal(($"CD/{Fy}/00001", "CANCELLED", "Depot rejected the lot"), (cancelled.No, cancelled.Status, cancelled.CancelReason));
        // Cancelling returns the 1,000 kg, so raw rice is back to 2,600 kg.
        Assert.Equal(2_600m, (await h.Get<StockService>().BalancesAsync(h.Session, byLot: false)).Single(b => b.ItemId == x.RawRice).Kg);
        // A cancelled delivery drops out of the ack count and the delivered kg.
        Assert.Equal((0, 0m), ((await cmr.SummaryAsync(h.Session, x.Season)).Acks, (await cmr.SummaryAsync(h.Session, x.Season)).RiceDeliveredKg));
        // A second cancel of the same delivery is refused.
        await RefusedAsync(() => cmr.CancelAsync(h.Session, "DELIVERY", delivery, "Depot rejected the lot"), "This entry is already cancelled.");

        // A weighed receipt nothing has drawn on cancels, and its weighment is pending again.
        await WeighAsync(h, await h.WeighbridgeAsync(), "TN02CD5678", "INWARD_CMR", null, x.Agency, x.Paddy, 250, WeighSide.Gross, 25_000m, 10_000m);
        long weighment = (await cmr.ListPendingWeighmentsAsync(h.Session)).Single().WeighmentId;
        // Weighed at a net of 15,000 kg, this receipt has no draws against it, so it can be
        // cancelled.
        long weighed = await cmr.SaveReceiptAsync(h.Session, Receipt(x, weighment, 250, 0m));
        await cmr.CancelAsync(h.Session, "RECEIPT", weighed, "Sent to the wrong mill");
        Assert.Equal(weighment, Assert.Single(await cmr.ListPendingWeighmentsAsync(h.Session)).WeighmentId);
        // Only the milled 10,000 kg receipt is still counted.
        Assert.Equal((1, 10_000m), ((await cmr.SummaryAsync(h.Session, x.Season)).Trucks, (await cmr.SummaryAsync(h.Session, x.Season)).PaddyKg));
    }
}
