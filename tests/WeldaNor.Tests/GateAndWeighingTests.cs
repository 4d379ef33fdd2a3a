using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Hardware.Printing;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>
/// The weighbridge jobs through the services as the program joins them: gate-in, weighments
/// (stable reading, manual, fixed tare), correction, cancellation, gate-out, the lists and the
/// slip (D1–D7); the setup jobs (weighbridges, cameras, printer) are in the .Setup file.
/// </summary>
public partial class GateAndWeighingTests
{
    private static GateWeighmentService Gate(TestHost h) => h.Get<GateWeighmentService>();

    /// <summary>
    /// Purpose defaults to INWARD_PURCHASE, which goes in here with no party or item.
    /// </summary>
    private static GateInRequest In(string vehicle, string purpose = "INWARD_PURCHASE", long? partyId = null, long? itemId = null, int? bags = null)
        => new(vehicle, purpose, partyId, null, itemId, null, bags, "Ravi", "9876500001", null, null);

    /// <summary>
    /// A null side leaves the choice to the service. Once one side is done, it takes the pending
    /// side; on a first weighment a missing side is refused. The raw text is stored with the
    /// reading exactly as built here.
    /// </summary>
    private static CaptureRequest Auto(VisitRow v, long wb, decimal kg, WeighSide? side = null)
        => new(v.GateEntryId, wb, side, CaptureMode.Auto, kg, $"\u0002 {kg:0} \u0003", null);

    /// <summary>
    /// With these bridge settings, 50 kg is below the minimum, 60001 kg is over capacity and 20000
    /// kg is accepted.
    /// </summary>
    private static WeighbridgeInfo Bridge(string code, bool active = true, long id = 0, long rv = 0)
        => new(id, code, "Bridge " + code, null, 9600, 8, "None", "One", "AUTO", 3, 10m, 100m, 60000m, Simulate: true, IsActive: active, rv);

    private static Task<long> BridgeAsync(TestHost h, string code = "WB1")
        => h.Get<WeighbridgeAdminService>().SaveAsync(h.Session, Bridge(code));

    private static async Task<MasterRecord> VehicleAsync(TestHost h, string number, decimal? fixedTareKg = null)
    {
        var r = new MasterRecord { ["number"] = number, ["vehicle_type"] = "LORRY", ["fixed_tare_g"] = fixedTareKg };
        return await h.Get<MasterService>().SaveAsync(MasterCatalog.Get(MasterCatalog.Vehicles), h.Session, r);
    }

    /// <summary>A gate operator: the built-in Operator role (gate entry and capture only).</summary>
    private static async Task<SessionInfo> OperatorAsync(TestHost h)
    {
        // The user is saved with a temporary password. The first login only supplies the user id
        // for the password change; the session the tests use is opened with the new password.
        await h.Get<UserAdminService>().SaveUserAsync(h.Session, new UserEdit(0, 0, "gate1", "Gate Operator", "", true, [2], [h.BranchId], "Temp1234"));
        var first = await h.Get<AuthService>().LoginAsync("gate1", "Temp1234", h.BranchId);
        await h.Get<AuthService>().ChangePasswordAsync(first.UserId!.Value, "Temp1234", "Gate12345");
        return await h.LoginAsync("gate1", "Gate12345");
    }

    /// <summary>
    /// Gross is captured first, then tare with no side given, so the service must pick the pending
    /// side. The defaults give a net of 25000 - 10000 = 15000 kg.
    /// </summary>
    private static async Task<VisitRow> WeighedAsync(TestHost h, long wb, string vehicle, decimal gross = 25000m, decimal tare = 10000m)
    {
        var v = await Gate(h).GateInAsync(h.Session, In(vehicle));
        await Gate(h).CaptureAsync(h.Session, Auto(v, wb, gross, WeighSide.Gross));
        return await Gate(h).CaptureAsync(h.Session, Auto(v, wb, tare));
    }

    /// <summary>
    /// Reads rows the services do not return, such as raw text, reasons, audit entries and stored
    /// grams, over a connection of its own.
    /// </summary>
    private static async Task<T> QueryOneAsync<T>(TestHost h, string sql, object? args = null)
    {
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.QuerySingleAsync<T>(sql, args);
    }

    /// <summary>
    /// Returns the message so callers can check which rule refused, not only that one did.
    /// </summary>
    private static async Task<string> Refused(Func<Task> act) => (await Assert.ThrowsAsync<BusinessRuleException>(act)).Message;

    [Fact]
    public async Task AVehicleGoesInIsWeighedLoadedThenEmptyAndGoesOut()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        var party = await h.Get<MasterService>().SaveAsync(MasterCatalog.Get(MasterCatalog.Parties), h.Session,
            new MasterRecord { ["name"] = "Ramaiah Traders", ["roles"] = new[] { "SUPPLIER" } });
        long itemId = (await h.Get<MasterService>().LookupAsync(MasterCatalog.Items, h.Session)).First().Id;
        string fy = h.Session.FinancialYearCode;

        // The number is typed in lower case with spaces and a hyphen, so the stored form shows it
        // was normalised.
        var v = await Gate(h).GateInAsync(h.Session, In("ap 12-ab 1234", partyId: party.Id, itemId: itemId, bags: 120));
        Assert.Equal($"GI/{fy}/00001", v.GateInNo);
        Assert.Equal("AP12AB1234", v.VehicleNumber);
        Assert.Null(v.VehicleId);   // not in the vehicle master: the entry stands on its own
        Assert.Equal(("Ramaiah Traders", 120), (v.PartyName, v.Bags));
        Assert.Equal("Inside — waiting for 1st weighment", Assert.Single(await Gate(h).ListInsideAsync(h.Session)).Stage);
        // Gate-out is refused before any weighment, and again between the two sides.
        Assert.Contains("has not been weighed", await Refused(() => Gate(h).GateOutAsync(h.Session, v.GateEntryId, null)));

        v = await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 25000m, WeighSide.Gross));
        Assert.Equal(($"WB/{fy}/00001", "FIRST_DONE", 25000m, "AUTO"), (v.SlipNo, v.WeighmentStatus, v.GrossKg, v.GrossMode));
        Assert.Equal("Gross done — waiting for tare", v.Stage);
        Assert.Contains("Second weighment is pending", await Refused(() => Gate(h).GateOutAsync(h.Session, v.GateEntryId, null)));

        v = await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 10000m));
        Assert.Equal(("COMPLETED", 25000m, 10000m, 15000m), (v.WeighmentStatus, v.GrossKg, v.TareKg, v.NetKg));
        // The stored reading keeps the indicator text exactly as received, not just the parsed
        // weight.
        Assert.Equal("\u0002 10000 \u0003", await QueryOneAsync<string>(h,
            "SELECT raw_text FROM weighment_readings WHERE weighment_id = @id AND side = 'TARE' AND mode = 'AUTO'", new { id = v.WeighmentId }));

        v = await Gate(h).GateOutAsync(h.Session, v.GateEntryId, "ok");
        Assert.Equal(("CLOSED", $"GO/{fy}/00001", "Gone out"), (v.Status, v.GateOutNo, v.Stage));
        Assert.Empty(await Gate(h).ListInsideAsync(h.Session));
        var day = Assert.Single(await Gate(h).ListForDateAsync(h.Session, h.Clock.Today));
        Assert.Equal((v.GateInNo, 15000m), (day.GateInNo, day.NetKg));
        // The day list goes by date, so yesterday's list is empty.
        Assert.Empty(await Gate(h).ListForDateAsync(h.Session, h.Clock.Today.AddDays(-1)));
    }

    [Fact]
    public async Task GateInFindsTheRegisteredVehicleHoweverTypedAndLetsItInOnlyOnce()
    {
        await using var h = await TestHost.StartAsync();
        var truck = await VehicleAsync(h, "TN 45-AB.1234");
        // The master and the gate keep the same form of the number, so the gate finds it.
        Assert.Equal(GateWeighmentService.NormaliseVehicle("TN 45-AB.1234"), truck["number"]);

        // Another spelling with a slash and lower case still finds the master record, because both
        // the master and the gate go through NormaliseVehicle.
        var v = await Gate(h).GateInAsync(h.Session, In("tn45/ab 1234"));
        Assert.Equal(("TN45AB1234", truck.Id), (v.VehicleNumber, v.VehicleId));
        // A further spelling with another purpose is still the same vehicle, and a vehicle inside
        // cannot take a second entry.
        Assert.Contains($"already inside (gate entry {v.GateInNo})", await Refused(() => Gate(h).GateInAsync(h.Session, In("TN-45-AB-1234", "OUTWARD_SALES"))));

        Assert.Contains("valid vehicle number", await Refused(() => Gate(h).GateInAsync(h.Session, In("A-1 2"))));
        Assert.Contains("purpose", await Refused(() => Gate(h).GateInAsync(h.Session, In("KA01XY9999", "LOADING"))));
        Assert.Contains("government agency", await Refused(() => Gate(h).GateInAsync(h.Session, In("KA01XY9999", "INWARD_CMR"))));
        Assert.Contains("Party", await Refused(() => Gate(h).GateInAsync(h.Session, In("KA01XY9999", partyId: 9999))));
        Assert.Contains("negative", await Refused(() => Gate(h).GateInAsync(h.Session, In("KA01XY9999", bags: -1))));
        // None of the refused requests left an entry behind.
        Assert.Single(await Gate(h).ListInsideAsync(h.Session));
    }

    [Fact]
    public async Task TransactionsAtTheGateNeedALicence()
    {
        await using var h = await TestHost.StartAsync(licensed: false);
        Assert.Equal("WeldaNor is not activated on this PC.", await Refused(() => Gate(h).GateInAsync(h.Session, In("AP12AB1234"))));
        Assert.Empty(await Gate(h).ListInsideAsync(h.Session));
    }

    [Fact]
    public async Task ManualWeightNeedsItsPermissionAndAReasonAndOperatorsCannotCorrectOrCancel()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        var op = await OperatorAsync(h);
        var v = await Gate(h).GateInAsync(op, In("AP12AB1234"));
        CaptureRequest Manual(string? reason) => new(v.GateEntryId, wb, WeighSide.Gross, CaptureMode.Manual, 24000m, null, reason);

        const string NoPermission = "You do not have permission for this action.";
        // Permission is checked before the reason, so the operator is refused even with a reason
        // the administrator gets accepted.
        Assert.Equal(NoPermission, await Refused(() => Gate(h).CaptureAsync(op, Manual("indicator down"))));
        // A four-letter reason is refused; "indicator down" passes.
        Assert.Contains("reason", await Refused(() => Gate(h).CaptureAsync(h.Session, Manual("down"))));
        v = await Gate(h).CaptureAsync(h.Session, Manual("indicator down"));
        Assert.Equal((24000m, "MANUAL"), (v.GrossKg, v.GrossMode));
        Assert.Equal("indicator down", await QueryOneAsync<string>(h, "SELECT reason FROM weighment_readings WHERE weighment_id = @id", new { id = v.WeighmentId }));

        // The operator may still capture from the indicator. Net is 24000 - 9000 = 15000 kg.
        v = await Gate(h).CaptureAsync(op, Auto(v, wb, 9000m));   // the operator weighs with the indicator
        Assert.Equal(15000m, v.NetKg);
        Assert.Equal(NoPermission, await Refused(() => Gate(h).CorrectAsync(op, v.GateEntryId, WeighSide.Tare, 9100m, "wrong tare")));
        Assert.Equal(NoPermission, await Refused(() => Gate(h).CancelWeighmentAsync(op, v.GateEntryId, "wrong slip")));
        Assert.Equal(NoPermission, await Refused(() => Gate(h).CancelGateEntryAsync(op, v.GateEntryId, "wrong entry")));
    }

    [Fact]
    public async Task CaptureKeepsWithinTheBridgeAndThePendingSideAndGrossAboveTare()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        // An inactive bridge, so captures on it can be shown to be refused.
        long off = await h.Get<WeighbridgeAdminService>().SaveAsync(h.Session, Bridge("WB2", active: false));
        var v = await Gate(h).GateInAsync(h.Session, In("AP12AB1234"));

        Assert.Contains("below the minimum", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 50m, WeighSide.Gross))));
        Assert.Contains("above the weighbridge capacity", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 60001m, WeighSide.Gross))));
        Assert.Contains("active weighbridge", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, off, 20000m, WeighSide.Gross))));
        // With nothing weighed yet, the side must be given.
        Assert.Contains("gross (loaded) or tare", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 20000m))));

        await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 20000m, WeighSide.Gross));
        // Once gross is in, only tare may follow.
        Assert.Contains("tare weight is the one still pending", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 9000m, WeighSide.Gross))));
        // A tare equal to the gross is refused, because gross must be strictly more.
        Assert.Contains("must be more than tare", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 20000m))));
        v = await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 8000m, WeighSide.Tare));
        Assert.Equal(12000m, v.NetKg);
        // A completed weighment takes no further capture.
        Assert.Contains("already fully weighed", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 8000m))));
    }

    [Fact]
    public async Task FixedTareComesFromTheVehicleMasterWithTheTimeItWasTaken()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        DateTime taken = h.Clock.UtcNow;
        var truck = await VehicleAsync(h, "AP12AB1234", fixedTareKg: 9500m);
        await VehicleAsync(h, "AP12CD5678");

        // A week and a day later the stamp shows the tare's age (the weighing screen asks before using it).
        h.Clock.UtcNow = taken.AddDays(8);
        // Gate-in copies the vehicle's fixed tare and the time it was stamped, so the visit shows
        // its age eight days on.
        var v = await Gate(h).GateInAsync(h.Session, In("AP12AB1234"));
        Assert.Equal((truck.Id, 9500m), (v.VehicleId, v.VehicleFixedTareKg));
        // Parsed round-trip so the stored stamp is compared as UTC rather than shifted to local
        // time.
        Assert.Equal(taken, DateTime.Parse(v.VehicleFixedTareAtUtc!, null, System.Globalization.DateTimeStyles.RoundtripKind));
        // PreTare sends no weight; the weight comes from the vehicle master.
        CaptureRequest PreTare(VisitRow x, WeighSide side) => new(x.GateEntryId, wb, side, CaptureMode.PreTare, null, null, null);
        Assert.Contains("only be used for the tare", await Refused(() => Gate(h).CaptureAsync(h.Session, PreTare(v, WeighSide.Gross))));

        // Taking tare first makes FirstSide TARE. A gross of 31250 then gives net 31250 - 9500 =
        // 21750 kg.
        v = await Gate(h).CaptureAsync(h.Session, PreTare(v, WeighSide.Tare));
        Assert.Equal(("TARE", 9500m, "PRETARE"), (v.FirstSide, v.TareKg, v.TareMode));
        Assert.Equal("Tare done — waiting for gross", v.Stage);
        v = await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 31250m));
        Assert.Equal(("COMPLETED", 21750m), (v.WeighmentStatus, v.NetKg));

        var other = await Gate(h).GateInAsync(h.Session, In("AP12CD5678"));
        Assert.Contains("has no fixed tare", await Refused(() => Gate(h).CaptureAsync(h.Session, PreTare(other, WeighSide.Tare))));

        // Re-taking the tare in the master stamps the new time.
        truck["fixed_tare_g"] = 9600m;
        // Saving a changed fixed tare restamps it with the current clock, here the original time
        // plus eight days.
        truck = await h.Get<MasterService>().SaveAsync(MasterCatalog.Get(MasterCatalog.Vehicles), h.Session, truck);
        Assert.Equal(DbFormat.Utc(h.Clock.UtcNow), await QueryOneAsync<string>(h, "SELECT fixed_tare_at_utc FROM vehicles WHERE id = @id", new { id = truck.Id }));
    }

    [Fact]
    public async Task CorrectingATareRecomputesNetAndKeepsTheOldWeightInTheAudit()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        var v = await WeighedAsync(h, wb, "AP12AB1234");

        // Net is recomputed from the unchanged gross: 25000 - 10250 = 14750 kg. The corrected
        // side's mode becomes MANUAL.
        v = await Gate(h).CorrectAsync(h.Session, v.GateEntryId, WeighSide.Tare, 10250m, "tare read with driver on board");
        Assert.Equal((10250m, "MANUAL", 14750m, "COMPLETED"), (v.TareKg, v.TareMode, v.NetKg, v.WeighmentStatus));
        var audit = await QueryOneAsync<(string Old, string New, string Reason)>(h,
            "SELECT old_json, new_json, reason FROM audit_log WHERE table_name = 'weighments' AND record_id = @id AND action = 'CORRECT_TARE'", new { id = v.WeighmentId });
        Assert.Contains("10000", audit.Old);
        Assert.Contains("10250", audit.New);
        Assert.Equal("tare read with driver on board", audit.Reason);
        // The correction is kept as a reading of its own, in grams: 10250 kg is 10,250,000 g.
        Assert.Equal(10250_000L, await QueryOneAsync<long>(h,
            "SELECT weight_g FROM weighment_readings WHERE weighment_id = @id AND mode = 'CORRECTION'", new { id = v.WeighmentId }));

        // A corrected gross equal to the corrected tare is refused, as a capture would be.
        Assert.Contains("Gross must be more than tare", await Refused(() => Gate(h).CorrectAsync(h.Session, v.GateEntryId, WeighSide.Gross, 10250m, "wrong gross value")));
        // "typo" is refused as too short a reason.
        Assert.Contains("reason", await Refused(() => Gate(h).CorrectAsync(h.Session, v.GateEntryId, WeighSide.Gross, 26000m, "typo")));
        var bare = await Gate(h).GateInAsync(h.Session, In("KA01XY9999"));
        Assert.Contains("No weighment to correct", await Refused(() => Gate(h).CorrectAsync(h.Session, bare.GateEntryId, WeighSide.Gross, 26000m, "wrong gross value")));
    }

    [Fact]
    public async Task CancellingAWeighmentOrAGateEntryFollowsTheVisit()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        string fy = h.Session.FinancialYearCode;
        var v = await WeighedAsync(h, wb, "AP12AB1234");

        // An entry cannot be cancelled while its weighment stands.
        Assert.Contains("Cancel the weighment first", await Refused(() => Gate(h).CancelGateEntryAsync(h.Session, v.GateEntryId, "came by mistake")));
        await Gate(h).CancelWeighmentAsync(h.Session, v.GateEntryId, "weighed with load shifting");
        // The visit is read again after the cancellation; it is back to waiting for a first
        // weighment.
        v = (await Gate(h).GetVisitAsync(h.Session, v.GateEntryId))!;
        Assert.Equal(("OPEN", null, "Inside — waiting for 1st weighment"), (v.Status, v.WeighmentId, v.Stage));

        // Re-weighed on a new slip; a first-side weighment is cancelled together with its entry.
        v = await Gate(h).CaptureAsync(h.Session, Auto(v, wb, 24900m, WeighSide.Gross));
        // Slip numbers are not reused: the cancelled slip keeps 00001 and the new one is 00002.
        Assert.Equal($"WB/{fy}/00002", v.SlipNo);
        await Gate(h).CancelGateEntryAsync(h.Session, v.GateEntryId, "party refused the load");
        Assert.Empty(await Gate(h).ListInsideAsync(h.Session));
        Assert.Equal("Cancelled", Assert.Single(await Gate(h).ListForDateAsync(h.Session, h.Clock.Today)).Stage);
        // Both the cancelled completed weighment and the first-side one cancelled with its entry
        // count as cancelled.
        Assert.Equal(0L, await QueryOneAsync<long>(h, "SELECT COUNT(*) FROM weighments WHERE status <> 'CANCELLED'"));
        // A cancelled entry can neither be cancelled again nor weighed.
        Assert.Contains("still inside", await Refused(() => Gate(h).CancelGateEntryAsync(h.Session, v.GateEntryId, "party refused the load")));
        Assert.Contains("not inside the mill", await Refused(() => Gate(h).CaptureAsync(h.Session, Auto(v, wb, 9000m))));

        // The same vehicle may come in again; a public (OTHER) visit goes out without weighing.
        var again = await Gate(h).GateInAsync(h.Session, In("AP12AB1234", "OTHER"));
        Assert.Equal("CLOSED", (await Gate(h).GateOutAsync(h.Session, again.GateEntryId, null)).Status);
        // An unweighed visit has nothing to cancel, and a closed one cannot go out twice.
        Assert.Contains("No weighment to cancel", await Refused(() => Gate(h).CancelWeighmentAsync(h.Session, again.GateEntryId, "nothing to cancel")));
        Assert.Contains("already gone out", await Refused(() => Gate(h).GateOutAsync(h.Session, again.GateEntryId, null)));

        var gone = await WeighedAsync(h, wb, "KA01XY9999");
        await Gate(h).GateOutAsync(h.Session, gone.GateEntryId, null);
        // After gate-out, the weighment can no longer be cancelled.
        Assert.Contains("already gone out", await Refused(() => Gate(h).CancelWeighmentAsync(h.Session, gone.GateEntryId, "too late now")));
    }

    [Fact]
    public async Task ACompletedWeighmentPrintsAsATextSlipInEscPos()
    {
        await using var h = await TestHost.StartAsync();
        long wb = await BridgeAsync(h);
        // 27768 - 9768 = 18000 kg, which the slip shows both in figures and in words.
        var v = await WeighedAsync(h, wb, "AP12AB1234", 27768m, 9768m);
        var company = await h.Get<CompanyService>().GetCompanyAsync(h.Session.CompanyId);
        var printers = h.Get<PrintProfileService>();
        await printers.SaveAsync(h.Session, "GATE-PC", PrintProfile.Default(PrintProfileService.WeighmentSlip) with
            { PrinterName = "TM-T82", Output = "TEXT_THERMAL", Copies = 2, CharsPerLine = 48, ShowDialog = false });
        var p = await printers.GetAsync(h.BranchId, "GATE-PC", PrintProfileService.WeighmentSlip);

        // A fixed print time keeps the slip text the same on every run.
        var lines = TextSlip.Build(v, company, p.CharsPerLine, "Bridge WB1", h.Session.FullName, "10-12-2026 12:00 PM");
        // The first line is the company name centred in 48 columns. The test company's
        // 21-character name gets 13 spaces before it and 14 after.
        Assert.Equal(new TextSlip.Line(company.Name.PadLeft(34).PadRight(48), Bold: true, Center: true, Large: true), lines[0]);
        string text = string.Join("\n", lines.Select(l => l.Text));
        foreach (string part in new[] { "WEIGHMENT SLIP", v.SlipNo!, v.GateInNo, "AP12AB1234", "27,768 kg", "9,768 kg", "NET WEIGHT : 18,000 kg", "(Eighteen Thousand Kilograms only)", "Operator: Administrator" })
            Assert.Contains(part, text);
        // No line may be wider than the profile's 48 characters.
        Assert.All(lines, l => Assert.True(l.Text.Length <= 48, l.Text));

        var escLines = lines.Select(l => new EscPos.TextLine(l.Text, l.Bold, l.Center, l.Large)).ToList();
        byte[] thermal = EscPos.Encode(escLines, p.Output == "TEXT_THERMAL", p.CutOrFeed, p.Copies);
        // The encoded output must open with this fixed sequence, followed by the first line's
        // ASCII text and a line feed.
        byte[] header = [0x1B, 0x40, 0x1B, 0x45, 1, 0x1B, 0x61, 1, 0x1D, 0x21, 0x11, .. System.Text.Encoding.ASCII.GetBytes(lines[0].Text), 0x0A];
        Assert.Equal(header, thermal[..header.Length]);
        byte[] cut = [0x1B, 0x64, 4, 0x1D, 0x56, 1];
        // Two copies give two cut sequences and two of the opening two-byte sequence, one per
        // copy. The output ends on a cut.
        Assert.Equal(2, Count(thermal, cut));
        Assert.Equal(cut, thermal[^cut.Length..]);
        Assert.Equal(2, Count(thermal, [0x1B, 0x40]));

        // For dot-matrix output there is no cut; a single 0x0C byte comes at the very end instead.
        byte[] dotMatrix = EscPos.Encode(escLines, thermal: false, cutOrFeed: true, copies: 1);
        Assert.Equal((0, 1, (byte)0x0C), (Count(dotMatrix, cut), dotMatrix.Count(b => b == 0x0C), dotMatrix[^1]));
        // Without cut or feed, a thermal slip ends on the last line's line feed.
        Assert.Equal((byte)0x0A, EscPos.Encode(escLines, thermal: true, cutOrFeed: false, copies: 1)[^1]);
    }

    /// <summary>
    /// Counts every position where the pattern starts, overlaps included. A pattern longer than the
    /// data counts 0.
    /// </summary>
    private static int Count(byte[] data, byte[] pattern)
    {
        int n = 0;
        for (int i = 0; i + pattern.Length <= data.Length; i++)
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) n++;
        return n;
    }
}
