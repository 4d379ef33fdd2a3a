/*
 * Runs a mill's gate-and-weighbridge workflow on SQLite through Dapper, scoped to the session's
 * branch. A vehicle is first recorded at the gate (GateInAsync), which opens a gate entry. It then
 * gets one weighment, filled in by two CaptureAsync calls, one per side, and gate-out
 * (GateOutAsync) is allowed only once that weighment is completed, unless the purpose is OTHER.
 * Corrections, cancellations and images act on the one non-cancelled weighment. Every write runs
 * inside a UnitOfWork transaction together with its audit entry. Methods that return a visit
 * re-read it through GetVisitAsync after the commit.
 */
using System.Text.RegularExpressions;
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Weighing;

/// <summary>Gate entry + weighment capture — manual weighbridge workflow.</summary>
public class GateWeighmentService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit, ILicenseGuard license, IClock clock)
{
    /// <summary>
    /// Permission codes checked against the session by Require. Manual capture needs
    /// CapturePermission plus ManualPermission. CancelPermission covers cancelling both a gate
    /// entry and a weighment.
    /// </summary>
    public const string GatePermission = "GATE.ENTRY";
    public const string CapturePermission = "WEIGHMENT.CAPTURE";
    public const string ManualPermission = "WEIGHMENT.MANUAL";
    public const string CorrectPermission = "WEIGHMENT.CORRECT";
    public const string CancelPermission = "WEIGHMENT.CANCEL";

    /// <summary>
    /// Raw row shape for VisitSelect, bound by column alias. Weights stay in whole grams and bags
    /// in a 64-bit integer here, as read from SQLite; Map converts them for callers.
    /// </summary>
    private sealed record VisitDb(long GateEntryId, string GateInNo, string VehicleNumber, long? VehicleId, string Purpose, string Status, long? PartyId, string? PartyName, long? ItemId, string? ItemName, long? Bags,
        string? DriverName, string? ReferenceNo, string InAtUtc, long? WeighmentId, string? SlipNo, string? WeighmentStatus, string? FirstSide, long? GrossG, string? GrossAtUtc, string? GrossMode, long? TareG, string? TareAtUtc,
        string? TareMode, long? NetG, long? FixedTareG, string? FixedTareAtUtc, string? GateOutNo, string? OutAtUtc);

    /// <summary>
    /// Base query that callers extend with WHERE and ORDER BY. The weighments join skips CANCELLED
    /// rows, so each gate entry pairs with its live weighment or with nulls if none exists.
    /// CaptureAsync only inserts a weighment when no live one exists, which keeps this join at one
    /// row per entry, as QuerySingleOrDefault in GetVisitAsync needs.
    /// </summary>
    private const string VisitSelect = """
        SELECT g.id AS GateEntryId, g.gate_in_no AS GateInNo, g.vehicle_number AS VehicleNumber, g.vehicle_id AS VehicleId,
               g.purpose AS Purpose, g.status AS Status, g.party_id AS PartyId, p.name AS PartyName, g.item_id AS ItemId, i.name AS ItemName,
               g.bags AS Bags, g.driver_name AS DriverName, g.reference_no AS ReferenceNo, g.in_at_utc AS InAtUtc,
               w.id AS WeighmentId, w.slip_no AS SlipNo, w.status AS WeighmentStatus, w.first_side AS FirstSide,
               w.gross_g AS GrossG, w.gross_at_utc AS GrossAtUtc, w.gross_mode AS GrossMode,
               w.tare_g AS TareG, w.tare_at_utc AS TareAtUtc, w.tare_mode AS TareMode, w.net_g AS NetG,
               v.fixed_tare_g AS FixedTareG, v.fixed_tare_at_utc AS FixedTareAtUtc, g.gate_out_no AS GateOutNo, g.out_at_utc AS OutAtUtc
        FROM gate_entries g
        LEFT JOIN weighments w ON w.gate_entry_id = g.id AND w.status <> 'CANCELLED'
        LEFT JOIN parties p ON p.id = g.party_id
        LEFT JOIN items i ON i.id = g.item_id
        LEFT JOIN vehicles v ON v.id = g.vehicle_id
        """;

    /// <summary>
    /// Null stays null (nothing captured yet); otherwise the stored grams are turned into kilograms
    /// through Weight.
    /// </summary>
    private static decimal? Kg(long? g) => g is { } ? new Weight(g.Value).Kg : null;

    /// <summary>
    /// Turns a database row into the public VisitRow. Gross, tare, net and fixed tare become
    /// kilograms, and bags are narrowed to int.
    /// </summary>
    private static VisitRow Map(VisitDb d) =>
        new(d.GateEntryId, d.GateInNo, d.VehicleNumber, d.VehicleId, d.Purpose, d.Status, d.PartyId, d.PartyName, d.ItemId, d.ItemName, d.Bags is { } b ? (int)b : null,
            d.DriverName, d.ReferenceNo, d.InAtUtc, d.WeighmentId, d.SlipNo, d.WeighmentStatus, d.FirstSide, Kg(d.GrossG), d.GrossAtUtc, d.GrossMode, Kg(d.TareG), d.TareAtUtc, d.TareMode, Kg(d.NetG), Kg(d.FixedTareG), d.FixedTareAtUtc, d.GateOutNo, d.OutAtUtc);

    /// <summary>Vehicles currently inside the mill (gate entry open).</summary>
    public virtual async Task<IReadOnlyList<VisitRow>> ListInsideAsync(SessionInfo s)
    {
        // Open entries for the session's branch, oldest first by id, i.e. the vehicles that have
        // not gone out or been cancelled.
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<VisitDb>($"{VisitSelect} WHERE g.branch_id = @b AND g.status = 'OPEN' ORDER BY g.id", new { b = s.BranchId });
        return rows.Select(Map).ToList();
    }

    /// <summary>All gate entries for a business date — open and closed — for the truck register.</summary>
    public virtual async Task<IReadOnlyList<VisitRow>> ListForDateAsync(SessionInfo s, DateOnly date)
    {
        // Filters on business_date, which GateInAsync stamps from clock.Today at gate-in. A truck
        // that entered yesterday and left today therefore appears only under yesterday, newest
        // first.
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<VisitDb>(
            $"{VisitSelect} WHERE g.branch_id = @b AND g.business_date = @d ORDER BY g.id DESC",
            new { b = s.BranchId, d = DbFormat.Date(date) });
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Branch-scoped, so an id from another branch returns null. The write methods call this after
    /// CommitAsync on a fresh connection to hand back the updated visit.
    /// </summary>
    public virtual async Task<VisitRow?> GetVisitAsync(SessionInfo s, long gateEntryId)
    {
        await using var conn = await db.OpenAsync();
        var d = await conn.QuerySingleOrDefaultAsync<VisitDb>($"{VisitSelect} WHERE g.id = @id AND g.branch_id = @b", new { id = gateEntryId, b = s.BranchId });
        return d is null ? null : Map(d);
    }

    /// <summary>Uppercase, remove spaces/dashes — keep letters and digits only.</summary>
    public static string NormaliseVehicle(string number) =>
        new string(number.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Record a vehicle coming in. It becomes a visit; weights follow at the weighbridge.</summary>
    public virtual async Task<VisitRow> GateInAsync(SessionInfo s, GateInRequest r)
    {
        // Permission and licence are checked before any input validation or database work.
        Require(s, GatePermission);
        license.EnsureTransactionsAllowed();
        // A null number becomes empty and then fails the length check. For example, "ap 12-ab
        // 1234" normalises to "AP12AB1234", which is 10 characters, inside the 4–15 range.
        var vehicle = NormaliseVehicle(r.VehicleNumber ?? "");
        if (vehicle.Length is < 4 or > 15)
            throw new BusinessRuleException("Enter a valid vehicle number (e.g. AP12AB1234).");
        // The purpose must equal one of the codes in GatePurposes.All.
        if (GatePurposes.All.All(p => p.Code != r.Purpose))
            throw new BusinessRuleException("Select the purpose of the visit.");
        // CMR paddy visits must name an agency; other purposes may leave it empty.
        if (r.Purpose == "INWARD_CMR" && r.AgencyId is null)
            throw new BusinessRuleException("Select the government agency for CMR paddy.");
        // Null bags pass; only an explicit negative count is rejected.
        if (r.Bags is < 0) throw new BusinessRuleException("Bags cannot be negative.");

        // The duplicate check, reference checks, number allocation, insert and audit entry all
        // share this transaction and are committed together by CommitAsync.
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        // A vehicle cannot be inside twice at once.
        var open = await c.QuerySingleOrDefaultAsync<string>(
            "SELECT gate_in_no FROM gate_entries WHERE branch_id = @b AND vehicle_number = @vehicle AND status = 'OPEN'",
            new { b = s.BranchId, vehicle }, tx);
        // Matching uses the normalised number, so "AP 12 AB 1234" and "ap12ab1234" count as the
        // same vehicle.
        if (open is not null)
            throw new BusinessRuleException($"Vehicle {vehicle} is already inside (gate entry {open}). Complete or cancel that visit first.");

        // Link to the vehicle master if this vehicle is registered — gives us its fixed tare.
        var vehicleId = await c.ExecuteScalarAsync<long?>(
            "SELECT id FROM vehicles WHERE company_id = @cid AND number = @vehicle AND is_active = 1",
            new { cid = s.CompanyId, vehicle }, tx);

        // Each supplied reference must belong to the session's company and have is_active = 1.
        if (r.PartyId is not null)
            await CheckRefAsync(c, tx, "parties", r.PartyId, s.CompanyId, "Party");
        if (r.AgencyId is not null)
            await CheckRefAsync(c, tx, "agencies", r.AgencyId, s.CompanyId, "Agency");
        if (r.ItemId is not null)
            await CheckRefAsync(c, tx, "items", r.ItemId, s.CompanyId, "Item");
        if (r.VarietyId is not null)
            await CheckRefAsync(c, tx, "varieties", r.VarietyId, s.CompanyId, "Variety");

        // The financial year is the one covering today; it throws if none does or if that year is
        // closed.
        var (fyId, fyCode) = await CurrentFyAsync(c, tx, s);
        // The GATE_IN series for this branch and year must exist before NextAsync draws from it,
        // so both calls run in this order inside the same unit of work.
        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, "GATE_IN", $"GI/{fyCode}/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, "GATE_IN");
        // One timestamp is used for both in_at_utc and created_at_utc.
        var now = DbFormat.Utc(clock.UtcNow);

        // business_date comes from clock.Today, not from the request. Blank turns whitespace-only
        // driver, phone, reference and remarks into NULL.
        var id = await c.ExecuteScalarAsync<long>("""
            INSERT INTO gate_entries (branch_id, fy_id, gate_in_no, business_date, in_at_utc, vehicle_number, vehicle_id, purpose, party_id, agency_id,
                item_id, variety_id, bags, driver_name, driver_phone, reference_no, remarks, created_by, created_at_utc)
            VALUES (@b, @fyId, @no, @date, @now, @vehicle, @vehicleId, @Purpose, @PartyId, @AgencyId, @ItemId, @VarietyId, @Bags,
                @driver, @phone, @ref, @remarks, @user, @now) RETURNING id
            """, new
        {
            b = s.BranchId, fyId, no, date = DbFormat.Date(clock.Today), now, vehicle, vehicleId, r.Purpose, r.PartyId, r.AgencyId,
            r.ItemId, r.VarietyId, r.Bags, driver = Blank(r.DriverName), phone = Blank(r.DriverPhone), @ref = Blank(r.ReferenceNo),
            remarks = Blank(r.Remarks), user = s.UserId,
        }, tx);

        // The audit entry is written inside the same transaction, so it commits or is lost
        // together with the insert.
        await audit.WriteAsync(uow, s.UserId, "gate_entries", id, "GATE_IN", null, new { No = no, Vehicle = vehicle, r.Purpose, r.PartyId, r.ItemId });
        await uow.CommitAsync();
        // The row was just committed in this branch, so the re-read is expected to find it.
        return (await GetVisitAsync(s, id))!;
    }

    /// <summary>Record a vehicle going out. Blocked while a weighment is in progress or — for
    /// weighed purposes — not yet fully weighed, so nothing is left hanging on the mill clock.</summary>
    public virtual async Task<VisitRow> GateOutAsync(SessionInfo s, long gateEntryId, string? remarks)
    {
        // Gate-out uses the same gate permission as gate-in.
        Require(s, GatePermission);
        license.EnsureTransactionsAllowed();

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        // Dapper returns the default tuple when no row matches. The next line treats all-default
        // fields as "not found", because a real row always has a status.
        var g = await c.QuerySingleOrDefaultAsync<(string? Status, string? Purpose, long FyId)>(
            "SELECT status, purpose, fy_id FROM gate_entries WHERE id = @gateEntryId AND branch_id = @b",
            new { gateEntryId, b = s.BranchId }, tx);
        if (g.Status is null && g.Purpose is null && g.FyId == 0) throw new BusinessRuleException("Gate entry not found.");
        // Both CLOSED and CANCELLED entries are refused here.
        if (g.Status != "OPEN") throw new BusinessRuleException("This vehicle has already gone out or the entry was cancelled.");

        // Only the live weighment counts. For non-OTHER purposes, FIRST_DONE gets the "second
        // weighment pending" message, and a missing weighment (null status) gets the "not weighed"
        // message.
        var weighmentStatus = await c.ExecuteScalarAsync<string?>(
            "SELECT status FROM weighments WHERE gate_entry_id = @gateEntryId AND status <> 'CANCELLED'", new { gateEntryId }, tx);
        // OTHER (repair, sample) need no weighment; everything else must be weighed before gate-out.
        if (g.Purpose != "OTHER" && weighmentStatus != "COMPLETED")
            throw new BusinessRuleException(weighmentStatus == "FIRST_DONE"
                ? "Second weighment is pending. Weigh the vehicle again before gate out."
                : "This vehicle has not been weighed. Weigh it before gate out.");

        // The year comes from the entry's own fy_id, not today's date. A truck that entered before
        // a year boundary therefore gets a gate-out number from the year of its gate-in.
        var fyCode = await c.ExecuteScalarAsync<string>("SELECT code FROM financial_years WHERE id = @FyId", new { FyId = g.FyId }, tx);
        await numbering.EnsureSeriesAsync(uow, s.BranchId, g.FyId, "GATE_OUT", $"GO/{fyCode}/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, g.FyId, "GATE_OUT");
        var now = DbFormat.Utc(clock.UtcNow);
        // Closing sets the gate-out number and time. It also removes the entry from
        // ListInsideAsync, which shows OPEN only.
        await c.ExecuteAsync("""
            UPDATE gate_entries SET status = 'CLOSED', gate_out_no = @no, out_at_utc = @now, out_remarks = @remarks,
                modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @gateEntryId
            """, new { no, now, remarks = Blank(remarks), user = s.UserId, gateEntryId }, tx);

        // The audit records the new gate-out number only.
        await audit.WriteAsync(uow, s.UserId, "gate_entries", gateEntryId, "GATE_OUT", null, new { No = no });
        await uow.CommitAsync();
        return (await GetVisitAsync(s, gateEntryId))!;
    }

    /// <summary>Cancel a visit that came to the wrong gate (wrong weight taken). Only while the vehicle
    /// is still inside with nothing completed — released vehicles can't be undone this way.</summary>
    public virtual async Task CancelGateEntryAsync(SessionInfo s, long gateEntryId, string reason)
    {
        // Cancelling needs CancelPermission and a reason of at least 5 characters after trimming.
        Require(s, CancelPermission);
        RequireReason(reason);

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        // A missing entry yields null, which also fails the OPEN test, so it gets the same message
        // as a closed one.
        var status = await c.ExecuteScalarAsync<string?>(
            "SELECT status FROM gate_entries WHERE id = @gateEntryId AND branch_id = @b", new { gateEntryId, b = s.BranchId }, tx);
        if (status != "OPEN")
            throw new BusinessRuleException("Only a vehicle that is still inside can be cancelled.");

        // A completed weighment blocks this path; CancelWeighmentAsync must remove it first.
        var completed = await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM weighments WHERE gate_entry_id = @gateEntryId AND status = 'COMPLETED'", new { gateEntryId }, tx);
        if (completed > 0)
            throw new BusinessRuleException("This vehicle already has a completed weighment. Cancel the weighment first.");

        var now = DbFormat.Utc(clock.UtcNow);
        // A half-done (FIRST_DONE) weighment is cancelled along with the entry, in the same
        // transaction, so no live weighment is left on a cancelled visit.
        await c.ExecuteAsync(
            "UPDATE weighments SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE gate_entry_id = @gateEntryId AND status = 'FIRST_DONE'",
            new { reason, user = s.UserId, now, gateEntryId }, tx);
        await c.ExecuteAsync(
            "UPDATE gate_entries SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @gateEntryId",
            new { reason, user = s.UserId, now, gateEntryId }, tx);

        // Cancellation audits carry only the reason, with no before or after values.
        await audit.WriteAsync(uow, s.UserId, "gate_entries", gateEntryId, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }

    /// <summary>Capture a weight onto the vehicle's weighment: the first of the pair, or its
    /// opposite side for the second. Completes the pair (net = gross − tare) when both are in.</summary>
    public virtual async Task<VisitRow> CaptureAsync(SessionInfo s, CaptureRequest r)
    {
        // Capture needs CapturePermission and an allowed licence, whatever the mode.
        Require(s, CapturePermission);
        license.EnsureTransactionsAllowed();
        // Manual keyed entry additionally needs ManualPermission and a reason; AUTO and PRETARE
        // need neither.
        if (r.Mode == CaptureMode.Manual)
        {
            Require(s, ManualPermission);
            RequireReason(r.Reason);
        }

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        // Not-found is detected by every field of the tuple being default, since a real row has a
        // status and a non-zero fy_id.
        var g = await c.QuerySingleOrDefaultAsync<(string? Status, long FyId, long? VehicleId, string? VehicleNumber)>(
            "SELECT status, fy_id, vehicle_id, vehicle_number FROM gate_entries WHERE id = @GateEntryId AND branch_id = @b",
            new { r.GateEntryId, b = s.BranchId }, tx);
        if (g.Status is null && g.FyId == 0 && g.VehicleId is null && g.VehicleNumber is null) throw new BusinessRuleException("Gate entry not found.");
        if (g.Status != "OPEN") throw new BusinessRuleException("This vehicle is not inside the mill.");

        // The weighbridge must be ours, active, and the capture inside its calibrated band.
        var wb = await c.QuerySingleOrDefaultAsync<(long MinG, long? CapacityG, long IsActive)>(
            "SELECT min_weight_g, capacity_g, is_active FROM weighbridges WHERE id = @WeighbridgeId AND branch_id = @b",
            new { r.WeighbridgeId, b = s.BranchId }, tx);
        if (wb.MinG == 0 && wb.CapacityG is null && wb.IsActive == 0) throw new BusinessRuleException("Select an active weighbridge.");
        if (wb.IsActive == 0) throw new BusinessRuleException("Select an active weighbridge.");

        // Reads the live weighment, if any, with its row_version for the concurrency check on the
        // second capture.
        var w = await c.QuerySingleOrDefaultAsync<(long Id, string? Status, string? FirstSide, long? Gross, long? Tare, long RowVersion)>(
            "SELECT id, status, first_side, gross_g, tare_g, row_version FROM weighments WHERE gate_entry_id = @GateEntryId AND status <> 'CANCELLED'",
            new { r.GateEntryId }, tx);
        // Any non-default field means a row was found; an absent row gives all zeros and nulls.
        var hasWeighment = w.Id != 0 || w.Status is not null || w.FirstSide is not null || w.Gross is not null || w.Tare is not null || w.RowVersion != 0;
        if (hasWeighment && w.Status == "COMPLETED") throw new BusinessRuleException("This vehicle is already fully weighed.");

        // First capture sets the side (gross = loaded / tare = empty); the second takes the opposite side.
        WeighSide? pendingSide = hasWeighment ? (w.FirstSide == "GROSS" ? WeighSide.Tare : WeighSide.Gross) : null;
        // The side is resolved in this order: the pending opposite side, then the requested side,
        // then an error. Example: first_side GROSS makes Tare pending, so the second capture is
        // always tare.
        var side = pendingSide ?? r.Side ?? throw new BusinessRuleException("Choose whether this is the gross (loaded) or tare (empty) weight.");
        // A request that explicitly names the already-taken side is rejected instead of being
        // silently switched.
        if (pendingSide is not null && r.Side is { } requestedSide && requestedSide != side)
            throw new BusinessRuleException($"The {side.ToString().ToLowerInvariant()} weight is the one still pending for this vehicle.");

        // Fixed-tare button (repeat vehicles): the vehicle master's standard tare, exactly.
        long grams, weighmentId;
        // The mode is stored as text on the weighment and on the reading: PRETARE, MANUAL or AUTO.
        string mode;
        // The fixed tare is used only for a tare side. It is taken as stored in the vehicle
        // master, without the weighbridge minimum or capacity checks below.
        if (r.Mode == CaptureMode.PreTare)
        {
            if (side != WeighSide.Tare) throw new BusinessRuleException("A fixed (pre) tare can only be used for the tare weight.");
            // VehicleId is set only if the vehicle was registered at gate-in, so an unregistered
            // vehicle reaches the "no fixed tare" error.
            var fixedG = g.VehicleId is { } vid
                ? await c.ExecuteScalarAsync<long?>("SELECT fixed_tare_g FROM vehicles WHERE id = @vid", new { vid }, tx)
                : null;
            if (fixedG is null) throw new BusinessRuleException($"Vehicle {g.VehicleNumber} has no fixed tare in the vehicle master.");
            grams = fixedG.Value;
            mode = "PRETARE";
        }
        else
        {
            // Keyed or automatic captures must carry a kilogram value.
            if (r.Kg is not { } kg) throw new BusinessRuleException("No weight to record.");
            // Weights are stored in whole grams. Everything below compares and writes grams.
            grams = Weight.FromKg(kg).Grams;
            mode = r.Mode == CaptureMode.Manual ? "MANUAL" : "AUTO";
            // Example: a bridge minimum of 1,000,000 g and a reading of 850 kg (850,000 g) is
            // rejected as below the minimum.
            if (grams < wb.MinG)
                throw new BusinessRuleException($"Weight {new Weight(grams)} is below the minimum {new Weight(wb.MinG)} for this weighbridge — is the vehicle on the bridge?");
            // A null capacity means no upper limit is enforced.
            if (wb.CapacityG is { } cap && grams > cap)
                throw new BusinessRuleException($"Weight {new Weight(grams)} is above the weighbridge capacity {new Weight(cap)}.");
        }

        // One timestamp serves the weighment, the reading and the modified fields.
        var now = DbFormat.Utc(clock.UtcNow);

        // With no live weighment, this capture opens one and takes a WB slip number from the gate
        // entry's financial year.
        if (pendingSide is null)
        {
            // First weighment of the pair.
            var fyCode = await c.ExecuteScalarAsync<string>("SELECT code FROM financial_years WHERE id = @FyId", new { g.FyId }, tx);
            // The series is ensured before drawing, as in GateInAsync.
            await numbering.EnsureSeriesAsync(uow, s.BranchId, g.FyId, "WEIGHMENT", $"WB/{fyCode}/", 5);
            var slip = await numbering.NextAsync(uow, s.BranchId, g.FyId, "WEIGHMENT");
            // The column name is interpolated, but it can only be the literal "gross" or "tare".
            var sideCol = side == WeighSide.Gross ? "gross" : "tare";
            // first_side is stored upper-case (GROSS or TARE), which is the value compared when
            // working out the pending side.
            weighmentId = await c.ExecuteScalarAsync<long>($"""
                INSERT INTO weighments (branch_id, fy_id, slip_no, gate_entry_id, weighbridge_id, business_date, first_side,
                    {sideCol}_g, {sideCol}_at_utc, {sideCol}_mode, status, created_by, created_at_utc)
                VALUES (@b, @fy, @slip, @GateEntryId, @WeighbridgeId, @date, @first, @grams, @now, @mode, 'FIRST_DONE', @user, @now) RETURNING id
                """, new
            {
                b = s.BranchId, fy = g.FyId, slip, r.GateEntryId, r.WeighbridgeId, date = DbFormat.Date(clock.Today),
                first = side.ToString().ToUpperInvariant(), grams, now, mode, user = s.UserId,
            }, tx);
        }
        else
        {
            // Second weighment — compute net and complete.
            var grossForNet = side == WeighSide.Tare ? w.Gross!.Value : grams;
            // Example: gross 42,500 kg taken first and tare 12,300 kg now gives 42,500,000 −
            // 12,300,000 = 30,200,000 g net.
            var tareForNet = side == WeighSide.Tare ? grams : w.Tare!.Value;
            // Equal weights are refused too, so a completed weighment always has a positive net.
            if (grossForNet <= tareForNet)
                throw new BusinessRuleException($"Gross ({new Weight(grossForNet)}) must be more than tare ({new Weight(tareForNet)}). Check that the vehicle was weighed loaded and empty correctly.");
            var sideCol = side == WeighSide.Gross ? "gross" : "tare";
            // The update matches only the row_version read earlier. If another capture or
            // correction changed the row in between, zero rows are affected and this throws. The
            // weighbridge of the second capture replaces the first one's.
            if (await c.ExecuteAsync($"""
                UPDATE weighments SET {sideCol}_g = @grams, {sideCol}_at_utc = @now, {sideCol}_mode = @mode, net_g = @net, status = 'COMPLETED',
                    weighbridge_id = @WeighbridgeId, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1
                WHERE id = @id AND row_version = @rv
                """, new { grams, now, mode, net = grossForNet - tareForNet, r.WeighbridgeId, user = s.UserId, id = w.Id, rv = w.RowVersion }, tx) == 0)
                throw new BusinessRuleException("This weighment was changed by someone else. Please reload and try again.");
            // The weighment id is needed for the reading, the audit entry and the image link.
            weighmentId = w.Id;
        }

        // Every capture adds a row to the reading history. Stable is always written as 1, and raw
        // text longer than 200 characters is cut to its first 200.
        await c.ExecuteAsync("""
            INSERT INTO weighment_readings (weighment_id, side, mode, weight_g, stable, raw_text, reason, user_id, captured_at_utc)
            VALUES (@weighmentId, @side, @mode, @grams, @stable, @raw, @reason, @user, @now)
            """, new
        {
            weighmentId, side = side.ToString().ToUpperInvariant(), mode, grams, stable = 1,
            raw = r.RawText is { Length: > 200 } raw ? raw[..200] : r.RawText, reason = Blank(r.Reason), user = s.UserId, now,
        }, tx);

        // The audit action is CAPTURE_GROSS or CAPTURE_TARE, with the weight in kilograms.
        await audit.WriteAsync(uow, s.UserId, "weighments", weighmentId, "CAPTURE_" + side.ToString().ToUpperInvariant(), null,
            new { Kg = new Weight(grams).Kg, mode, r.WeighbridgeId }, r.Reason);
        await uow.CommitAsync();
        // Returns the visit re-read after commit, now showing the new weight and status.
        return (await GetVisitAsync(s, r.GateEntryId))!;
    }

    /// <summary>Correct a wrong reading on a weighment (wrong weight taken from the gate — a documented
    /// business input). Supersedes the value, keeps the old, requires a reason and an audit entry.</summary>
    public virtual async Task<VisitRow> CorrectAsync(SessionInfo s, long gateEntryId, WeighSide side, decimal kg, string reason)
    {
        // Correction needs its own permission, a reason, and an allowed licence.
        Require(s, CorrectPermission);
        RequireReason(reason);
        license.EnsureTransactionsAllowed();

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        // Joining the gate entry scopes the lookup to the session's branch. It works on both
        // FIRST_DONE and COMPLETED weighments.
        var w = await c.QuerySingleOrDefaultAsync<(long Id, string? Status, long? Gross, long? Tare, long RowVersion, string? VisitStatus)>(
            "SELECT w.id, w.status, w.gross_g, w.tare_g, w.row_version, g.status FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id " +
            "WHERE w.gate_entry_id = @gateEntryId AND w.status <> 'CANCELLED' AND g.branch_id = @b",
            new { gateEntryId, b = s.BranchId }, tx);
        // A default tuple means no live weighment exists in this branch.
        if (w.Id == 0 && w.Status is null && w.Gross is null && w.Tare is null && w.RowVersion == 0 && w.VisitStatus is null)
            throw new BusinessRuleException("No weighment to correct.");

        var grams = Weight.FromKg(kg).Grams;
        // Only a side that already has a value can be corrected; an uncaptured side must go
        // through CaptureAsync.
        var oldGrams = side == WeighSide.Gross ? w.Gross : w.Tare;
        if (oldGrams is null) throw new BusinessRuleException($"The {side.ToString().ToLowerInvariant()} weight has not been captured yet.");
        var newGross = side == WeighSide.Gross ? grams : w.Gross;
        var newTare = side == WeighSide.Tare ? grams : w.Tare;
        // The gross-over-tare rule applies only once both sides are known.
        if (newGross is { } gg && newTare is { } tt && gg <= tt) throw new BusinessRuleException("Gross must be more than tare.");

        var sideCol = side == WeighSide.Gross ? "gross" : "tare";
        var now = DbFormat.Utc(clock.UtcNow);
        // Net is recomputed only for COMPLETED weighments. For FIRST_DONE, one side is null, so
        // the computed net would be null and net_g is left unchanged. The corrected side is marked
        // MANUAL, and the row_version check rejects concurrent changes.
        if (await c.ExecuteAsync($"""
            UPDATE weighments SET {sideCol}_g = @grams, {sideCol}_mode = 'MANUAL', net_g = CASE WHEN status = 'COMPLETED' THEN @net ELSE net_g END,
                modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id AND row_version = @rv
            """, new { grams, net = newGross - newTare, user = s.UserId, now, id = w.Id, rv = w.RowVersion }, tx) == 0)
            throw new BusinessRuleException("This weighment was changed by someone else. Please reload and try again.");
        // The correction is added to the reading history with mode CORRECTION. Earlier readings
        // stay, so the superseded value remains on record.
        await c.ExecuteAsync(
            "INSERT INTO weighment_readings (weighment_id, side, mode, weight_g, stable, reason, user_id, captured_at_utc) VALUES (@id, @side, 'CORRECTION', @grams, 1, @reason, @user, @now)",
            new { id = w.Id, side = side.ToString().ToUpperInvariant(), grams, reason, user = s.UserId, now }, tx);

        // The audit stores the old and new kilograms side by side, with the reason.
        await audit.WriteAsync(uow, s.UserId, "weighments", w.Id, "CORRECT_" + side.ToString().ToUpperInvariant(),
            new { Kg = new Weight(oldGrams.Value).Kg }, new { Kg = kg }, reason);
        await uow.CommitAsync();
        return (await GetVisitAsync(s, gateEntryId))!;
    }

    /// <summary>Cancel the weighment. The vehicle stays inside so it can be weighed afresh; only a
    /// vehicle that is still inside can be cancelled here — a released vehicle cannot be undone.</summary>
    public virtual async Task CancelWeighmentAsync(SessionInfo s, long gateEntryId, string reason)
    {
        // Same permission and reason rules as cancelling a gate entry.
        Require(s, CancelPermission);
        RequireReason(reason);

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;
        // Finds the live weighment and its visit's status, scoped to the branch.
        var w = await c.QuerySingleOrDefaultAsync<(long Id, string? VisitStatus)>(
            "SELECT w.id, g.status FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.gate_entry_id = @gateEntryId AND w.status <> 'CANCELLED' AND g.branch_id = @b",
            new { gateEntryId, b = s.BranchId }, tx);
        // A default tuple means there is nothing live to cancel.
        if (w.Id == 0 && w.VisitStatus is null) throw new BusinessRuleException("No weighment to cancel.");
        // Only while the visit is OPEN. After gate-out the weighment stays as it is.
        if (w.VisitStatus != "OPEN")
            throw new BusinessRuleException("The vehicle has already gone out; its weighment cannot be cancelled here.");

        // Once it is CANCELLED, the other queries ignore this row. The still-open visit can then
        // start a fresh pair on its next CaptureAsync, with a new slip number.
        await c.ExecuteAsync(
            "UPDATE weighments SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id = w.Id }, tx);
        await audit.WriteAsync(uow, s.UserId, "weighments", w.Id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }

    /// <summary>Attach the captured-image paths for a side. Re-capturing replaces that side's images.</summary>
    public virtual async Task AddImagesAsync(SessionInfo s, long weighmentId, WeighSide side, IEnumerable<(int CameraNo, string FilePath)> images)
    {
        // Attaching images needs CapturePermission.
        Require(s, CapturePermission);
        var list = images.ToList();
        // An empty list returns early, so it can never clear the images already stored for a side.
        if (list.Count == 0) return;
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;
        // Checks through the gate entry that the weighment belongs to the session's branch.
        var exists = await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @weighmentId AND g.branch_id = @b",
            new { weighmentId, b = s.BranchId }, tx);
        if (exists == 0) throw new BusinessRuleException("Weighment not found.");
        var now = DbFormat.Utc(clock.UtcNow);
        var sideText = side.ToString().ToUpperInvariant();
        // Deleting the side's rows before inserting makes a repeat call replace that side's images
        // rather than add to them. The other side is untouched.
        await c.ExecuteAsync("DELETE FROM weighment_images WHERE weighment_id = @weighmentId AND side = @sideText", new { weighmentId, sideText }, tx);
        foreach (var (cam, path) in list)
            await c.ExecuteAsync("INSERT INTO weighment_images (weighment_id, side, camera_no, file_path, captured_at_utc) VALUES (@weighmentId, @sideText, @cam, @path, @now)",
                new { weighmentId, sideText, cam, path, now }, tx);
        await uow.CommitAsync();
    }

    /// <summary>
    /// One stored image; CameraNo is read back as a 64-bit integer.
    /// </summary>
    public sealed record WeighmentImage(string Side, long CameraNo, string FilePath, string CapturedAtUtc);

    /// <summary>
    /// Images are ordered by side, then camera number.
    /// </summary>
    public virtual async Task<IReadOnlyList<WeighmentImage>> ListImagesAsync(long weighmentId)
    {
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<WeighmentImage>(
            "SELECT side AS Side, camera_no AS CameraNo, file_path AS FilePath, captured_at_utc AS CapturedAtUtc FROM weighment_images WHERE weighment_id = @weighmentId ORDER BY side, camera_no",
            new { weighmentId });
        return rows.ToList();
    }

    /// <summary>
    /// Picks the financial year whose start and end dates include today.
    /// </summary>
    private async Task<(long FyId, string Code)> CurrentFyAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, SessionInfo s)
    {
        var fy = await c.QuerySingleOrDefaultAsync<(long Id, string Code, long IsClosed)>(
            "SELECT id, code, is_closed FROM financial_years WHERE company_id = @cid AND start_date <= @d AND end_date >= @d",
            new { cid = s.CompanyId, d = DbFormat.Date(clock.Today) }, tx);
        // A default tuple means no year covers today. The message tells the user where to add one.
        if (fy.Id == 0 && fy.Code is null && fy.IsClosed == 0) throw new BusinessRuleException($"No financial year covers today ({clock.Today:dd-MM-yyyy}). Add it in Company & units → Financial years.");
        // A closed year blocks new gate-ins even when it covers today.
        if (fy.IsClosed == 1) throw new BusinessRuleException($"Financial year {fy.Code} is closed.");
        return (fy.Id, fy.Code);
    }

    /// <summary>
    /// The table name is interpolated and comes only from the literal names passed in by
    /// GateInAsync. A missing row gives null and an inactive one gives 0; both fail the "!= 1" test
    /// with the same message.
    /// </summary>
    private static async Task CheckRefAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string table, long? id, long companyId, string label)
    {
        if (id is null) return;
        var isActive = await c.ExecuteScalarAsync<long?>($"SELECT is_active FROM {table} WHERE id = @id AND company_id = @companyId", new { id, companyId }, tx);
        if (isActive != 1) throw new BusinessRuleException($"{label}: the selected record was not found or is inactive.");
    }

    /// <summary>
    /// Checks the permission code against the session and throws a business-rule error when it is
    /// absent.
    /// </summary>
    private static void Require(SessionInfo s, string permission)
    {
        if (!s.Has(permission)) throw new BusinessRuleException("You do not have permission for this action.");
    }

    /// <summary>
    /// The reason is trimmed before its length is counted. Example: "  abc  " trims to 3 characters
    /// and is rejected.
    /// </summary>
    private static void RequireReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5)
            throw new BusinessRuleException("Enter a reason (at least 5 characters). It is saved in the audit trail.");
    }

    /// <summary>
    /// Turns empty or whitespace-only text into null and trims everything else, so optional columns
    /// hold either NULL or trimmed text.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
