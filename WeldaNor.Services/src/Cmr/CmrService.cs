/*
 * Keeps centralised paddy procurement (CMR) for the session's branch in SQLite through Dapper.
 * Seasons fix the rice type, outturn and optional allotment; receipts bring paddy into stock,
 * either typed in or taken from a completed gate weighment; deliveries issue rice out of stock.
 * Each save or cancel runs inside one UnitOfWork and commits only after the document row, its
 * stock_movements and its audit row are all written. Every receipt creates its own stock batch,
 * which deliveries later draw from FIFO, and cmr_delivery_lots records which batches a delivery
 * consumed. Edits re-post stock by deleting the document's movements and writing them again,
 * guarded by row_version.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Services.Cmr;

/// <summary>
/// Centralised paddy procurement (CMR): seasons, receipts (paddy from CMR mandis against
/// varieties) and deliveries (rice issued from stock). Every dated entry runs the poster's chain —
/// FY, season rules, FIFO lots, stock postings, audit — one database transaction each, and a
/// posted entry is cancelled fully (CANCEL permission + reason).
/// </summary>
public class CmrService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
    ILicenseGuard license, IClock clock)
{
    /// <summary>Permission that lets a user view CMR procurement.</summary>
    public const string ViewPermission = "CMR.VIEW";

    /// <summary>Permission that lets a user record (and change) CMR receipts and deliveries.</summary>
    public const string EntryPermission = "CMR.ENTRY";

    /// <summary>Permission that lets a user cancel a posted CMR receipt or delivery.</summary>
    public const string CancelPermission = "CMR.CANCEL";

    /// <summary>Permission that lets a user set up CMR seasons.</summary>
    public const string SetupPermission = "CMR.SETUP";

    /// <summary>All seasons of the current branch.</summary>
    public virtual async Task<IReadOnlyList<CmrSeason>> ListSeasonsAsync(SessionInfo s)
    {
        // Plain connection with no transaction and no permission check, because this only reads
        // the branch's seasons.
        await using var conn = await db.OpenAsync();
        // Dapper fills the value tuple by column position, so the SELECT list must keep this
        // order. Sorting status DESC puts 'OPEN' before 'CLOSED' because 'O' sorts after 'C', and
        // newest ids come first within each status.
        var rows = await conn.QueryAsync<(long Id, long AgencyId, string AgencyName, string Name,
                string RiceType, long OutturnBp, long? AllottedG, string? DueDate, string Status,
                string? Remarks, long RowVersion)>(
            "SELECT cs.id, cs.agency_id, a.name, cs.name, cs.rice_type, cs.outturn_bp, cs.allotted_g, cs.due_date, cs.status, cs.remarks, cs.row_version\n"
            + "FROM cmr_seasons cs JOIN agencies a ON a.id = cs.agency_id WHERE cs.branch_id = @b ORDER BY cs.status DESC, cs.id DESC",
            new { b = s.BranchId });
        // Outturn is stored as basis points and turned back into a percent for the UI. A null
        // allotted_g stays null rather than becoming 0 kg, so "no allotment" stays distinct from
        // an allotment of zero.
        return rows.Select(r => new CmrSeason(r.Id, r.AgencyId, r.AgencyName, r.Name, r.RiceType,
            new BasisPoints((int)r.OutturnBp).Percent,
            r.AllottedG is null ? null : new Weight(r.AllottedG.Value).Kg, r.DueDate, r.Status,
            r.Remarks, r.RowVersion)).ToList();
    }

    /// <summary>Creates or updates a CMR season (needs CMR.SETUP).</summary>
    public virtual async Task<long> SaveSeasonAsync(SessionInfo s, CmrSeason r)
    {
        // Season setup needs CMR.SETUP, which is separate from the entry permission used by
        // receipts and deliveries.
        DocHelpers.Require(s, SetupPermission);
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw new BusinessRuleException("Enter the season name (e.g. Kharif 2025-26).");
        }

        // Only the two exact upper-case codes pass. Any other spelling, or null, is rejected here
        // before it reaches the database.
        if (r.RiceType is not ("RAW" or "BOILED"))
        {
            throw new BusinessRuleException("Choose raw or boiled rice.");
        }

        // The allowed range is greater than 0 and at most 100, so 0 and 101 fail while 100 passes.
        // The value is later converted to basis points for outturn_bp.
        if (r.OutturnPercent is <= 0 or > 100)
        {
            throw new BusinessRuleException("Outturn must be between 0 and 100 % (usually 67 raw, 68 boiled).");
        }

        // A null allotment passes this pattern and is stored as NULL. Only a given value of 0 or
        // less is refused.
        if (r.AllottedKg is <= 0)
        {
            throw new BusinessRuleException("Allotted paddy must be more than zero (or leave it blank).");
        }

        // The timestamp is taken once and used for both the insert and the update paths, so
        // created and modified times come from the same clock reading.
        var now = DbFormat.Utc(clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        // The agency is checked against the session inside the same transaction before any write,
        // so a bad agency id stops the save early.
        await DocHelpers.CheckRefAsync(c, tx, "agencies", r.AgencyId, s, "Agency");
        // Names must be unique per branch and agency, compared on the trimmed name without regard
        // to case, so "kharif 2025" clashes with "Kharif 2025 ". "id <> @Id" leaves the season
        // being edited out of the check, and for a new season (Id 0) it is compared against every
        // row.
        if (await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM cmr_seasons WHERE branch_id = @b AND agency_id = @AgencyId AND name = @name COLLATE NOCASE AND id <> @Id",
                new { b = s.BranchId, r.AgencyId, name = r.Name.Trim(), r.Id }, tx) > 0)
        {
            throw new BusinessRuleException("This season already exists for the agency.");
        }

        // One parameter object serves both INSERT and UPDATE. Dapper only binds the names that
        // each SQL text actually uses.
        var p = new
        {
            b = s.BranchId,
            r.AgencyId,
            name = r.Name.Trim(),
            r.RiceType,
            bp = BasisPoints.FromPercent(r.OutturnPercent).Value,
            allotted = r.AllottedKg is not null ? (long?)Weight.FromKg(r.AllottedKg.Value).Grams : null,
            due = DocHelpers.Blank(r.DueDate),
            status = r.Status == "CLOSED" ? "CLOSED" : "OPEN",
            remarks = DocHelpers.Blank(r.Remarks),
            user = s.UserId,
            now,
            r.Id,
            rv = r.RowVersion
        };
        var id = r.Id;
        // Id 0 means a new season. Any other Id is an update that only matches when the branch and
        // the row_version the caller loaded both still match.
        if (r.Id == 0)
        {
            id = await c.ExecuteScalarAsync<long>(
                "INSERT INTO cmr_seasons (branch_id, agency_id, name, rice_type, outturn_bp, allotted_g, due_date, status, remarks, created_by, created_at_utc)\n"
                + "VALUES (@b, @AgencyId, @name, @RiceType, @bp, @allotted, @due, @status, @remarks, @user, @now) RETURNING id", p, tx);
        }
        else if (await c.ExecuteAsync(
                     "UPDATE cmr_seasons SET agency_id = @AgencyId, name = @name, rice_type = @RiceType, outturn_bp = @bp, allotted_g = @allotted, due_date = @due,\n"
                     + "    status = @status, remarks = @remarks, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1\n"
                     + "WHERE id = @Id AND branch_id = @b AND row_version = @rv", p, tx) == 0)
        {
            // Zero rows updated covers a stale row_version, and also an id that is missing or
            // belongs to another branch. All of these get the same message.
            throw new BusinessRuleException("This season was changed by someone else. Please reload and try again.");
        }

        // The audit row stores the caller's input record as the new value, with no before-image,
        // and records INSERT or UPDATE from the same Id 0 test used above.
        await audit.WriteAsync(uow, s.UserId, "cmr_seasons", id, r.Id == 0 ? "INSERT" : "UPDATE", null, r);
        await uow.CommitAsync();
        return id;
    }

    /// <summary>Outturn rules, receipts booked and rice delivered for a season.</summary>
    public virtual async Task<CmrSummary> SummaryAsync(SessionInfo s, long seasonId)
    {
        // QuerySingleAsync throws when the season is not in this branch, so a foreign or unknown
        // season id fails instead of returning empty totals.
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var season = await conn.QuerySingleAsync<(long Outturn, long? Allotted)>(
            "SELECT outturn_bp, allotted_g FROM cmr_seasons WHERE id = @seasonId AND branch_id = @b",
            new { seasonId, b = s.BranchId });
        // Only POSTED rows count, so cancelled receipts drop out of the totals. COALESCE turns an
        // empty season into 0 grams and 0 bags instead of NULL.
        var rec = await conn.QuerySingleAsync<(long Count, long Grams, long Bags)>(
            "SELECT COUNT(*), COALESCE(SUM(qty_g), 0), COALESCE(SUM(bags), 0) FROM cmr_receipts WHERE season_id = @seasonId AND status = 'POSTED'",
            new { seasonId });
        var del = await conn.QuerySingleAsync<(long Count, long Grams, long Bags)>(
            "SELECT COUNT(*), COALESCE(SUM(qty_g), 0), COALESCE(SUM(bags), 0) FROM cmr_deliveries WHERE season_id = @seasonId AND status = 'POSTED'",
            new { seasonId });
        // Expected rice is the posted paddy weight scaled by the season's outturn. For example,
        // 10,000 kg of paddy at a 67 % outturn expects 6,700 kg of rice, which the UI can compare
        // with the delivered total.
        var expected = new Weight(rec.Grams).Percent(new BasisPoints((int)season.Outturn)).Grams;
        return new CmrSummary(seasonId, (int)rec.Count, new Weight(rec.Grams).Kg, (int)rec.Bags,
            new Weight(expected).Kg, (int)del.Count, new Weight(del.Grams).Kg, (int)del.Bags,
            season.Allotted is null ? null : new Weight(season.Allotted.Value).Kg);
    }

    /// <summary>
    /// Completed gate weighments tagged 'inward paddy — CMR' that no posted CMR receipt has taken
    /// yet — the procurement desk's queue. Each weighment is received once.
    /// </summary>
    public virtual async Task<IReadOnlyList<PendingCmrWeighment>> ListPendingWeighmentsAsync(SessionInfo s)
    {
        // A weighment is listed when it is COMPLETED, its gate entry is INWARD_CMR and not
        // cancelled, and no POSTED receipt points at it. Cancelling a receipt therefore puts its
        // weighment back in this queue.
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<(long Id, string SlipNo, string VehicleNo, string Date,
                long? AgencyId, string? AgencyName, long? ItemId, long? VarietyId, long? Bags,
                string? Reference, long Grams)>(
            "SELECT w.id, w.slip_no, g.vehicle_number, w.business_date, g.agency_id, a.name, g.item_id, g.variety_id, g.bags, g.reference_no, w.net_g\n"
            + "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN agencies a ON a.id = g.agency_id\n"
            + "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = 'INWARD_CMR' AND g.status <> 'CANCELLED'\n"
            + "  AND NOT EXISTS (SELECT 1 FROM cmr_receipts r WHERE r.weighment_id = w.id AND r.status = 'POSTED')\n"
            + "ORDER BY w.id", new { b = s.BranchId });
        // Agency, item, variety and bags come from the gate entry and may be null. They are passed
        // on as suggestions for the receipt form.
        return rows.Select(r => new PendingCmrWeighment(r.Id, r.SlipNo, r.VehicleNo, r.Date, r.AgencyId,
            r.AgencyName, r.ItemId, r.VarietyId, r.Bags is null ? null : (int)r.Bags, r.Reference,
            new Weight(r.Grams).Kg)).ToList();
    }

    /// <summary>Posted and cancelled CMR receipts of a season.</summary>
    public virtual async Task<IReadOnlyList<CmrDocRow>> ListReceiptsAsync(SessionInfo s, long seasonId)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // A season from another branch, or a missing one, gives an empty list rather than an
        // error. ListAsync only filters by season, so this branch check must run first.
        if (!await SeasonInBranchAsync(conn, seasonId, s))
        {
            return [];
        }

        return await ListAsync(conn, "RECEIPT", seasonId);
    }

    /// <summary>Posted and cancelled CMR deliveries of a season.</summary>
    public virtual async Task<IReadOnlyList<CmrDocRow>> ListDeliveriesAsync(SessionInfo s, long seasonId)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // Same branch gate as for receipts, with the same empty-list result for a season outside
        // the branch.
        if (!await SeasonInBranchAsync(conn, seasonId, s))
        {
            return [];
        }

        return await ListAsync(conn, "DELIVERY", seasonId);
    }

    /// <summary>Whether the season exists in the current branch.</summary>
    private static async Task<bool> SeasonInBranchAsync(SqliteConnection c, long seasonId, SessionInfo s)
    {
        return await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM cmr_seasons WHERE id = @seasonId AND branch_id = @b",
            new { seasonId, b = s.BranchId }) > 0;
    }

    /// <summary>
    /// Both document kinds share one reader. Any kind other than "RECEIPT" reads cmr_deliveries.
    /// </summary>
    private static async Task<IReadOnlyList<CmrDocRow>> ListAsync(SqliteConnection c,
        string kind, long seasonId)
    {
        // Both heads select the same 21 columns in the same order, because one positional tuple
        // maps both. Truck sheet/ack number fill Reference, centre/depot fill Place, and
        // deliveries put NULL in the two weighment columns. The godown, item and variety joins
        // appended below rely on the alias d used by both heads.
        var head = kind == "RECEIPT"
            ? "SELECT d.id, d.receipt_no, d.receipt_date, d.season_id, d.status, d.truck_sheet_no, d.centre, d.vehicle_number, d.godown_id, g.name,\n"
              + "       d.item_id, i.name, d.variety_id, v.name, d.bags, d.qty_g, d.weighment_id, w.slip_no, d.remarks, d.cancel_reason, d.row_version\n"
              + "FROM cmr_receipts d LEFT JOIN weighments w ON w.id = d.weighment_id"
            : "SELECT d.id, d.delivery_no, d.delivery_date, d.season_id, d.status, d.ack_no, d.depot, d.vehicle_number, d.godown_id, g.name,\n"
              + "       d.item_id, i.name, d.variety_id, v.name, d.bags, d.qty_g, NULL, NULL, d.remarks, d.cancel_reason, d.row_version\n"
              + "FROM cmr_deliveries d";
        // Rows come newest first and include cancelled documents, whose CancelReason is filled.
        var rows = await c.QueryAsync<(long Id, string No, string Date, long SeasonId, string Status,
            string? Reference, string? Place, string? VehicleNumber, long GodownId,
            string GodownName, long ItemId, string ItemName, long? VarietyId, string? VarietyName,
            long Bags, long Grams, long? WeighmentId, string? WeighmentSlip, string? Remarks,
            string? CancelReason, long RowVersion)>(
            head + " JOIN godowns g ON g.id = d.godown_id JOIN items i ON i.id = d.item_id LEFT JOIN varieties v ON v.id = d.variety_id"
            + " WHERE d.season_id = @seasonId ORDER BY d.id DESC", new { seasonId });
        return rows.Select(r => new CmrDocRow(r.Id, kind, r.No, r.Date, r.SeasonId, r.Status,
            r.Reference, r.Place, r.VehicleNumber, r.GodownId, r.GodownName, r.ItemId, r.ItemName,
            r.VarietyId, r.VarietyName, (int)r.Bags, new Weight(r.Grams).Kg, r.WeighmentId,
            r.WeighmentSlip, r.Remarks, r.CancelReason, r.RowVersion)).ToList();
    }

    /// <summary>
    /// The season row, for use inside an entry save: it must exist in the current branch and still
    /// be OPEN (entry and edit are disabled for closed seasons).
    /// </summary>
    private static async Task<(string Status, long Branch)> SeasonForEntryAsync(SqliteConnection c,
        SqliteTransaction tx, long seasonId, SessionInfo s)
    {
        // The season is read by id alone and the branch is compared afterwards, so the same
        // message covers a missing season and one owned by another branch.
        var season = await c.QuerySingleOrDefaultAsync<(string Status, long Branch)>(
            "SELECT status, branch_id FROM cmr_seasons WHERE id = @seasonId", new { seasonId }, tx);
        // && binds tighter than ||. A missing row comes back as the default tuple (null, 0) and
        // trips the first half, while a row from another branch trips the second half.
        if (season.Status is null && season.Branch == 0 || season.Branch != s.BranchId)
        {
            throw new BusinessRuleException("Select the CMR season.");
        }

        // Receipts and deliveries both call this before any write, so nothing can be added to or
        // edited in a CLOSED season.
        if (season.Status != "OPEN")
        {
            throw new BusinessRuleException("This CMR season is closed.");
        }

        return season;
    }

    /// <summary>
    /// Posts a CMR receipt: paddy from a CMR mandi against a variety, optionally from a completed
    /// weighment. One weighment is received once; on edit the weighment is locked, the batch is
    /// repointed to the item and variety and the paddy is posted again (guarded against negative
    /// lots). The poster chain runs in one transaction: FY, season OPEN, master checks, batch
    /// carrying the item and variety, stock-in, audit.
    /// </summary>
    public virtual async Task<long> SaveReceiptAsync(SessionInfo s, CmrReceiptInput r)
    {
        // The permission and licence checks run before the transaction opens, so a refused user
        // never takes a database write transaction.
        DocHelpers.Require(s, EntryPermission);
        license.EnsureTransactionsAllowed();
        // Zero bags is allowed, for example loose paddy; only negative counts are refused.
        if (r.Bags < 0)
        {
            throw new BusinessRuleException("Bags cannot be negative.");
        }

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        await SeasonForEntryAsync(c, tx, r.SeasonId, s);
        await DocHelpers.CheckRefAsync(c, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(c, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(c, tx, "varieties", r.VarietyId, s, "Variety");
        // CheckRefAsync confirms the item exists for the session; this then limits receipts to
        // items whose category is exactly PADDY.
        var cat = await c.ExecuteScalarAsync<string?>("SELECT category FROM items WHERE id = @ItemId",
            new { r.ItemId }, tx);
        if (cat != "PADDY")
        {
            throw new BusinessRuleException("CMR receipts are for paddy. Select a paddy item.");
        }

        (string Status, long FyId, string No, string Date, long RowVersion, long BranchId,
            long? WeighmentId, long BatchId) existing = default;
        // Id 0 is a new receipt. Otherwise the stored row supplies the FY, number, date, weighment
        // and batch that an edit keeps.
        if (r.Id != 0)
        {
            existing = await c.QuerySingleOrDefaultAsync<(string Status, long FyId, string No,
                    string Date, long RowVersion, long BranchId, long? WeighmentId, long BatchId)>(
                "SELECT status, fy_id, receipt_no, receipt_date, row_version, branch_id, weighment_id, batch_id FROM cmr_receipts WHERE id = @Id",
                new { r.Id }, tx);
            // A missing receipt reads as the default tuple (null status, branch 0), and the same
            // branch test also hides another branch's receipt behind "not found".
            if (existing.Status is null && existing.BranchId == 0 || existing.BranchId != s.BranchId)
            {
                throw new BusinessRuleException("Receipt not found.");
            }

            if (existing.Status != "POSTED")
            {
                throw new BusinessRuleException("A cancelled receipt cannot be edited.");
            }

            // Optimistic concurrency: the caller must send back the row_version it loaded. The
            // UPDATE later bumps it by one, so a second stale save fails here.
            if (existing.RowVersion != r.RowVersion)
            {
                throw new BusinessRuleException("This receipt was changed by someone else. Please reload and try again.");
            }

            // The source weighment of a saved receipt is fixed. Bags, vehicle, centre and truck
            // sheet stay editable; link a different weighment only by cancelling this receipt and
            // creating a new one.
            if (existing.WeighmentId != r.WeighmentId)
            {
                throw new BusinessRuleException("The weighment of a saved receipt cannot be changed. Cancel it and make a new one.");
            }
        }

        long grams;
        long? gateEntryId = null;
        // A typed vehicle number is normalised before storing. When a weighment is linked, this
        // value is replaced by the gate entry's vehicle number.
        var vehicle = DocHelpers.Blank(r.VehicleNumber) is { } vh ? GateWeighmentService.NormaliseVehicle(vh) : null;
        // With a weighment, the quantity is its net weight and the typed kg are ignored. Without
        // one, the typed kg must be above zero.
        if (r.WeighmentId is { } wid)
        {
            var wg = await c.QuerySingleOrDefaultAsync<(string Status, long Net, long GateId, string Purpose,
                    string VehicleNo, long BranchId)>(
                "SELECT w.status, COALESCE(w.net_g, 0), g.id, g.purpose, g.vehicle_number, w.branch_id FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @wid",
                new { wid }, tx);
            // A weighment that is missing or belongs to another branch both give "not found". A
            // null net_g reads as 0 through COALESCE.
            if (wg.Status is null && wg.BranchId == 0 || wg.BranchId != s.BranchId)
            {
                throw new BusinessRuleException("Weighment not found.");
            }

            if (wg.Status != "COMPLETED")
            {
                throw new BusinessRuleException("The weighment is not completed.");
            }

            // Only gate entries whose purpose is INWARD_CMR can feed a CMR receipt, which matches
            // the pending queue's filter.
            if (wg.Purpose != "INWARD_CMR")
            {
                throw new BusinessRuleException("Only 'Inward — CMR paddy (govt)' weighments can be taken as CMR receipts.");
            }

            // One weighment is received once: a POSTED receipt of the weighment that isn't this
            // very document blocks a re-receipt.
            var other = await c.ExecuteScalarAsync<string?>(
                "SELECT receipt_no FROM cmr_receipts WHERE weighment_id = @wid AND status = 'POSTED' AND id <> @Id",
                new { wid, r.Id }, tx);
            if (other is not null)
            {
                throw new BusinessRuleException("This weighment is already received in " + other + ".");
            }

            // On an edit the weighment is unchanged, as checked above, so re-reading its net
            // weight here re-posts the same quantity.
            grams = wg.Net;
            gateEntryId = wg.GateId;
            vehicle = wg.VehicleNo;
        }
        else
        {
            // Example: 12,345.6 kg typed becomes the gram count stored in qty_g. Any value that
            // converts to 0 grams or less is refused.
            grams = Weight.FromKg(r.Kg).Grams;
            if (grams <= 0)
            {
                throw new BusinessRuleException("Enter the paddy weight in kg.");
            }
        }

        var now = DbFormat.Utc(clock.UtcNow);
        var p = new
        {
            b = s.BranchId,
            r.SeasonId,
            gateEntryId,
            r.WeighmentId,
            vehicle,
            ts = DocHelpers.Blank(r.TruckSheetNo),
            centre = DocHelpers.Blank(r.Centre),
            r.GodownId,
            r.ItemId,
            r.VarietyId,
            r.Bags,
            grams,
            remarks = DocHelpers.Blank(r.Remarks),
            user = s.UserId,
            now
        };
        long id, fyId, batchId;
        string no, date;
        if (r.Id == 0)
        {
            // New receipts are always dated today. The FY is the one covering today for the
            // company, and both number and date are fixed at creation.
            var today = clock.Today;
            (fyId, var fyLabel) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, today);
            // The series is created on first use for this branch, FY and document type. Because
            // the number comes from the same UnitOfWork, it is taken only if the whole receipt
            // commits.
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, "CMR_RECEIPT", "CR/" + fyLabel + "/", 5);
            no = await numbering.NextAsync(uow, s.BranchId, fyId, "CMR_RECEIPT");
            date = DbFormat.Date(today);
            id = await c.ExecuteScalarAsync<long>(
                "INSERT INTO cmr_receipts (branch_id, fy_id, receipt_no, receipt_date, season_id, gate_entry_id, weighment_id, vehicle_number, truck_sheet_no, centre,\n"
                + "    godown_id, item_id, variety_id, bags, qty_g, remarks, created_by, created_at_utc)\n"
                + "VALUES (@b, @fyId, @no, @date, @SeasonId, @gateEntryId, @WeighmentId, @vehicle, @ts, @centre, @GodownId, @ItemId, @VarietyId, @Bags, @grams, @remarks, @user, @now)\n"
                + "RETURNING id", new
                {
                    p.b, fyId, no, date, p.SeasonId, p.gateEntryId, p.WeighmentId, p.vehicle, p.ts, p.centre,
                    p.GodownId, p.ItemId, p.VarietyId, p.Bags, p.grams, p.remarks, p.user, p.now
                }, tx);
            // The batch is named after the receipt number and points back to the receipt. The
            // receipt then gets batch_id, so the receipt has to be inserted first to supply the
            // id.
            batchId = await c.ExecuteScalarAsync<long>(
                "INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, created_at_utc) VALUES (@b, @no, @ItemId, @VarietyId, 'CMR_RECEIPT', @id, @now) RETURNING id",
                new { b = s.BranchId, no, r.ItemId, r.VarietyId, id, now }, tx);
            await c.ExecuteAsync("UPDATE cmr_receipts SET batch_id = @batchId WHERE id = @id",
                new { batchId, id }, tx);
            // The audit row for a new receipt stores the issued number together with the input.
            await audit.WriteAsync(uow, s.UserId, "cmr_receipts", id, "INSERT", null, new { no, r });
        }
        else
        {
            // Number, date, FY and batch are kept from the stored receipt. gate_entry_id and
            // weighment_id are left out of the UPDATE, so the link to the weighment stays as first
            // posted.
            id = r.Id;
            fyId = existing.FyId;
            no = existing.No;
            date = existing.Date;
            batchId = existing.BatchId;
            await c.ExecuteAsync(
                "UPDATE cmr_receipts SET season_id = @SeasonId, vehicle_number = @vehicle, truck_sheet_no = @ts, centre = @centre, godown_id = @GodownId, item_id = @ItemId,\n"
                + "    variety_id = @VarietyId, bags = @Bags, qty_g = @grams, remarks = @remarks, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1\n"
                + "WHERE id = @id", new
                {
                    p.SeasonId, p.vehicle, p.ts, p.centre, p.GodownId, p.ItemId, p.VarietyId, p.Bags,
                    p.grams, p.remarks, p.user, p.now, id
                }, tx);

            // The batch carries the item/variety; repoint it and post its movement again below.
            await c.ExecuteAsync("UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, batchId }, tx);
            // The old inflow is deleted and a fresh one is inserted below, so an edited weight,
            // godown, item or bags replaces the earlier posting instead of adding to it.
            await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'CMR_RECEIPT' AND doc_id = @id", new { id }, tx);
            await audit.WriteAsync(uow, s.UserId, "cmr_receipts", id, "UPDATE", null, r);
        }

        // This receipt's paddy enters stock against its batch, at no value.
        await c.ExecuteAsync(
            "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p, doc_type, doc_id, doc_no, created_by, created_at_utc)\n"
            + "VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @grams, @Bags, 0, 'CMR_RECEIPT', @id, @no, @user, @now)",
            new { b = s.BranchId, fyId, date, r.GodownId, r.ItemId, r.VarietyId, batchId, grams, r.Bags, id, no, user = s.UserId, now }, tx);
        // This runs after the new inflow is in place. An edit that lowers the receipt below what
        // deliveries have already drawn from this batch is caught here, before the commit.
        await DocHelpers.EnsureLotsNotNegativeAsync(c, tx, [batchId]);
        await uow.CommitAsync();
        return id;
    }

    /// <summary>
    /// Posts a CMR delivery: rice (raw rice, boiled rice or FRK items) issued FIFO from the godown's
    /// lots, with the consumed lots recorded against the delivery. On edit the delivery's
    /// movements and lots are removed and the rice is issued again.
    /// </summary>
    public virtual async Task<long> SaveDeliveryAsync(SessionInfo s, CmrDeliveryInput r)
    {
        DocHelpers.Require(s, EntryPermission);
        license.EnsureTransactionsAllowed();
        // The typed kg are converted to grams and must come to more than zero, because deliveries
        // have no weighment to take a weight from.
        var grams = Weight.FromKg(r.Kg).Grams;
        if (grams <= 0)
        {
            throw new BusinessRuleException("Enter the rice delivered in kg.");
        }

        if (r.Bags < 0)
        {
            throw new BusinessRuleException("Bags cannot be negative.");
        }

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        await SeasonForEntryAsync(c, tx, r.SeasonId, s);
        await DocHelpers.CheckRefAsync(c, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(c, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(c, tx, "varieties", r.VarietyId, s, "Variety");
        var cat = await c.ExecuteScalarAsync<string?>("SELECT category FROM items WHERE id = @ItemId",
            new { r.ItemId }, tx);
        // Deliveries accept only items in the categories RAW_RICE, STEAM_RICE or FRK. A missing
        // category (null) also fails.
        if (cat is not ("RAW_RICE" or "STEAM_RICE" or "FRK"))
        {
            throw new BusinessRuleException("CMR deliveries are rice. Select the raw or boiled rice item.");
        }

        var now = DbFormat.Utc(clock.UtcNow);
        var vehicle = DocHelpers.Blank(r.VehicleNumber) is { } vh ? GateWeighmentService.NormaliseVehicle(vh) : null;
        long id, fyId;
        string no, date;
        // As with receipts, a new delivery is dated today and numbered in its own CD series per
        // FY. The number is only used if the commit happens.
        if (r.Id == 0)
        {
            var today = clock.Today;
            (fyId, var fyLabel) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, today);
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, "CMR_DELIVERY", "CD/" + fyLabel + "/", 5);
            no = await numbering.NextAsync(uow, s.BranchId, fyId, "CMR_DELIVERY");
            date = DbFormat.Date(today);
            id = await c.ExecuteScalarAsync<long>(
                "INSERT INTO cmr_deliveries (branch_id, fy_id, delivery_no, delivery_date, season_id, ack_no, depot, vehicle_number, godown_id, item_id, variety_id,\n    bags, qty_g, remarks, created_by, created_at_utc)\n"
                + "VALUES (@b, @fyId, @no, @date, @SeasonId, @ack, @depot, @vehicle, @GodownId, @ItemId, @VarietyId, @Bags, @grams, @remarks, @user, @now) RETURNING id",
                new
                {
                    b = s.BranchId,
                    fyId,
                    no,
                    date,
                    r.SeasonId,
                    ack = DocHelpers.Blank(r.AckNo),
                    depot = DocHelpers.Blank(r.Depot),
                    vehicle,
                    r.GodownId,
                    r.ItemId,
                    r.VarietyId,
                    r.Bags,
                    grams,
                    remarks = DocHelpers.Blank(r.Remarks),
                    user = s.UserId,
                    now
                }, tx);
            await audit.WriteAsync(uow, s.UserId, "cmr_deliveries", id, "INSERT", null, new { no, r });
        }
        else
        {
            // On edit the stored status, FY, number, date and row_version are read back. Missing
            // rows and rows from another branch both report "not found".
            var existing = await c.QuerySingleOrDefaultAsync<(string Status, long FyId, string No,
                string Date, long RowVersion, long BranchId)>(
                "SELECT status, fy_id, delivery_no, delivery_date, row_version, branch_id FROM cmr_deliveries WHERE id = @Id",
                new { r.Id }, tx);
            if (existing.Status is null && existing.BranchId == 0 || existing.BranchId != s.BranchId)
            {
                throw new BusinessRuleException("Delivery not found.");
            }

            if (existing.Status != "POSTED")
            {
                throw new BusinessRuleException("A cancelled delivery cannot be edited.");
            }

            if (existing.RowVersion != r.RowVersion)
            {
                throw new BusinessRuleException("This delivery was changed by someone else. Please reload and try again.");
            }

            id = r.Id;
            fyId = existing.FyId;
            no = existing.No;
            date = existing.Date;
            // The old issue movements and lot links are removed before re-issuing. That returns
            // the previously issued rice to its lots, so the FIFO issue below can draw on it
            // again. Without this step an edit would issue the rice twice.
            await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'CMR_DELIVERY' AND doc_id = @id", new { id }, tx);
            await c.ExecuteAsync("DELETE FROM cmr_delivery_lots WHERE delivery_id = @id", new { id }, tx);
            await c.ExecuteAsync(
                "UPDATE cmr_deliveries SET season_id = @SeasonId, ack_no = @ack, depot = @depot, vehicle_number = @vehicle, godown_id = @GodownId, item_id = @ItemId,\n    variety_id = @VarietyId, bags = @Bags, qty_g = @grams, remarks = @remarks, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1\nWHERE id = @id",
                new
                {
                    r.SeasonId,
                    ack = DocHelpers.Blank(r.AckNo),
                    depot = DocHelpers.Blank(r.Depot),
                    vehicle,
                    r.GodownId,
                    r.ItemId,
                    r.VarietyId,
                    r.Bags,
                    grams,
                    remarks = DocHelpers.Blank(r.Remarks),
                    user = s.UserId,
                    now,
                    id
                }, tx);
            await audit.WriteAsync(uow, s.UserId, "cmr_deliveries", id, "UPDATE", null, r);
        }

        // FIFO issue writes the outflow movements for this delivery and returns each batch it drew
        // from with the grams taken. Those batch totals add up to the delivered quantity that the
        // lot rows below record.
        var lots = await DocHelpers.IssueFifoAsync(c, tx, s.BranchId, fyId, date,
            r.GodownId, r.ItemId, r.VarietyId, grams, r.Bags, "CMR_DELIVERY", id, no, s.UserId, now, "");
        // One cmr_delivery_lots row is written per consumed batch. This is what lets a later edit
        // delete and rebuild the delivery's lots.
        foreach (var (batchId, lotGrams) in lots)
        {
            await c.ExecuteAsync(
                "INSERT INTO cmr_delivery_lots (delivery_id, batch_id, qty_g) VALUES (@id, @batchId, @g)",
                new { id, batchId, g = lotGrams }, tx);
        }

        await uow.CommitAsync();
        return id;
    }

    /// <summary>
    /// Cancels a posted CMR receipt or delivery and removes its stock movements. Stock lots never
    /// go negative (a receipt cancel that would is refused).
    /// </summary>
    /// <param name="kind">"RECEIPT" for a CMR receipt; anything else means a CMR delivery.</param>
    public virtual async Task CancelAsync(SessionInfo s, string kind, long id, string reason)
    {
        // Cancelling needs its own CMR.CANCEL permission and a reason. Both checks run before any
        // transaction is opened.
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        // Only the two fixed table and doc-type pairs can reach the SQL text built below. Any kind
        // other than "RECEIPT" cancels a delivery.
        var (table, docType) = kind == "RECEIPT"
            ? ("cmr_receipts", "CMR_RECEIPT")
            : ("cmr_deliveries", "CMR_DELIVERY");
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        var cur = await c.QuerySingleOrDefaultAsync<(string Status, long Branch)>(
            "SELECT status, branch_id FROM " + table + " WHERE id = @id", new { id }, tx);
        // A missing row (default tuple) and a row from another branch both give "Entry not found".
        if (cur.Status is null && cur.Branch == 0 || cur.Branch != s.BranchId)
        {
            throw new BusinessRuleException("Entry not found.");
        }

        if (cur.Status != "POSTED")
        {
            throw new BusinessRuleException("This entry is already cancelled.");
        }

        // Removing a receipt's inflow can leave its batch short if deliveries already drew from
        // it. For a delivery, removing its outflow returns the rice to the lots it came from.
        await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = @docType AND doc_id = @id",
            new { docType, id }, tx);
        if (kind == "RECEIPT")
        {
            // A posted receipt's own batch and movements are the only stock it touched.
            var batches = await c.QueryAsync<long>(
                "SELECT batch_id FROM cmr_receipts WHERE id = @id", new { id }, tx);
            // Only the receipt's own batch is checked. If deliveries have already drawn from it,
            // removing the inflow would push it below zero, and the cancel stops here before the
            // status changes.
            await DocHelpers.EnsureLotsNotNegativeAsync(c, tx, batches);
        }

        // The row is kept and marked CANCELLED with its reason. Bumping row_version makes any edit
        // still holding the old version fail its concurrency check.
        await c.ExecuteAsync(
            "UPDATE " + table + " SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, tx);
        // The audit row records the CANCEL with the reason and no before/after values, inside the
        // same transaction as the status change.
        await audit.WriteAsync(uow, s.UserId, table, id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }
}
