using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Milling;
using WeldaNor.Services.Purchase;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>The masters and documents the purchase, stock and milling tests start from.</summary>
public partial class PurchaseStockMillingTests
{
    private sealed record Masters(long GodownA, long GodownB, long Variety, long Supplier, long Broker, long Customer, long Machine,
        long Paddy, long RawRice, long Broken, long Bran, long Husk, long Weighbridge);

    /// <summary>Godowns, a paddy variety, a supplier and a customer made as the masters page does;
    /// the seeded items; one simulated weighbridge.</summary>
    private static async Task<Masters> MastersAsync(TestHost h)
    {
        var masters = h.Get<MasterService>();
        long godownA = await h.MasterAsync(MasterCatalog.Godowns, ("code", "GA"), ("name", "Godown A"));
        long godownB = await h.MasterAsync(MasterCatalog.Godowns, ("code", "GB"), ("name", "Godown B"));
        long variety = await h.MasterAsync(MasterCatalog.Varieties, ("kind", "PADDY"), ("code", "SONA"), ("name", "Sona"));
        long supplier = await h.MasterAsync(MasterCatalog.Parties, ("name", "Ramaiah"), ("roles", new[] { "SUPPLIER" }), ("village", "Kothapalli"));
        long broker = await h.MasterAsync(MasterCatalog.Parties, ("name", "Venkat Agencies"), ("roles", new[] { "BROKER" }));
        long customer = await h.MasterAsync(MasterCatalog.Parties, ("name", "Balaji Traders"), ("roles", new[] { "CUSTOMER" }));
        long machine = await h.MasterAsync(MasterCatalog.Machines, ("code", "HL1"), ("name", "Huller 1"), ("machine_type", "MILLING"));
        var items = (await masters.ListAsync(MasterCatalog.Get(MasterCatalog.Items), h.Session, false))
            .ToDictionary(r => (string)r["category"]!, r => r.Id);
        long wb = await h.WeighbridgeAsync();
        return new Masters(godownA, godownB, variety, supplier, broker, customer, machine, items["PADDY"], items["RAW_RICE"],
            items["BROKEN_RICE"], items["RICE_BRAN"], items["RICE_HUSK"], wb);
    }

    /// <summary>Gate-in and the two captures, as the gate does; returns the weighment id.
    /// With no tare the weighment stays half done.</summary>
    private static async Task<long> WeighAsync(TestHost h, Masters m, string vehicle, decimal grossKg, decimal? tareKg,
        int bags = 80, string purpose = "INWARD_PURCHASE")
    {
        var gate = h.Get<GateWeighmentService>();
        var visit = await gate.GateInAsync(h.Session, new GateInRequest(vehicle, purpose, m.Supplier, null, m.Paddy, m.Variety, bags,
            "Driver", null, null, null));
        visit = await gate.CaptureAsync(h.Session, new CaptureRequest(visit.GateEntryId, m.Weighbridge, WeighSide.Gross, CaptureMode.Auto, grossKg, null, null));
        if (tareKg is { } tare)
            visit = await gate.CaptureAsync(h.Session, new CaptureRequest(visit.GateEntryId, m.Weighbridge, null, CaptureMode.Auto, tare, null, null));
        return visit.WeighmentId!.Value;
    }

    /// <summary>A bill on a weighment: bags at 0.5 kg, no moisture sample, no tharugu, ₹2,000 a quintal.</summary>
    private static PurchaseBillInput Weighed(Masters m, long? weighmentId, int bags = 80) =>
        new(0, 0, weighmentId, m.Supplier, null, m.GodownA, m.Paddy, m.Variety, bags, 0m, 0.5m, null, 17m, 1m,
            TharuguBasis.PerQuintal, 0m, 0m, 2_000m, 0m, 0m, null, null);

    /// <summary>A bill without a weighbridge: 10,050 kg typed, 100 bags at 0.5 kg → 10,000 kg for ₹2,00,000.</summary>
    private static PurchaseBillInput PlainBill(Masters m) => Weighed(m, null, 100) with { GrossKg = 10_050m };

    private static Task<PurchaseBill> PlainBillAsync(TestHost h, Masters m) => h.Get<PurchaseService>().SaveAsync(h.Session, PlainBill(m));

    /// <summary>Mills <paramref name="inKg"/> of a paddy lot in godown A into raw rice (2/3), broken (1/20),
    /// bran (1/12) and husk (11/60), all in godown A.</summary>
    private static Task<MillingBatch> MillAsync(TestHost h, Masters m, long lotId, decimal inKg, int? bags = null)
    {
        MillingOutputLine Out(long item, decimal share, int outBags) => new(item, null, m.GodownA, Math.Round(inKg * share), outBags);
        return h.Get<MillingService>().SaveAsync(h.Session, new MillingInput(0, 0, MillingProcess.Raw, m.Machine, null,
            [new MillingInputLine(lotId, m.GodownA, inKg, bags ?? (int)(inKg / 100))],
            [Out(m.RawRice, 2m / 3, (int)(inKg / 150)), Out(m.Broken, 1m / 20, 0), Out(m.Bran, 1m / 12, 0), Out(m.Husk, 11m / 60, 0)]));
    }

    private static async Task<long> LotIdAsync(TestHost h, string batchNo)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.ExecuteScalarAsync<long>("SELECT id FROM stock_batches WHERE batch_no = @batchNo", new { batchNo });
    }

    /// <summary>The source document's voucher with the sums of its lines.</summary>
    private static async Task<(string Status, long AmountP, long Debit, long Credit)> VoucherAsync(TestHost h, string sourceType, long sourceId)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.QuerySingleAsync<(string, long, long, long)>(
            """
            SELECT v.status, v.amount_p, (SELECT SUM(debit_p) FROM voucher_lines WHERE voucher_id = v.id), (SELECT SUM(credit_p) FROM voucher_lines WHERE voucher_id = v.id)
            FROM vouchers v WHERE v.source_doc_type = @sourceType AND v.source_doc_id = @sourceId
            """, new { sourceType, sourceId });
    }

    private static async Task<long> PartyCreditAsync(TestHost h, long partyId)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.ExecuteScalarAsync<long>(
            "SELECT SUM(l.credit_p - l.debit_p) FROM voucher_lines l JOIN accounts a ON a.id = l.account_id WHERE a.party_id = @partyId", new { partyId });
    }

    private static async Task Refused(Func<Task> action, string message)
        => Assert.Contains(message, (await Assert.ThrowsAsync<BusinessRuleException>(action)).Message);
}
