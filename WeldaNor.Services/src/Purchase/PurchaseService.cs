/*
 * Turns completed inward-purchase weighments, or a typed gross weight, into purchase bills.
 * SaveAsync checks the input and the linked weighment, runs PurchaseCalc.Compute, and writes the
 * bill row. On create it also writes a new stock batch; on edit it updates the bill in place. Both
 * paths write one stock-in movement and call Posting.PostPurchaseAsync, all inside one unit of
 * work. CancelAsync uses the same transaction pattern to remove the bill's movements, mark it
 * CANCELLED and post again. Edits and cancels bump row_version, which SaveAsync compares for
 * optimistic concurrency. Purchase defaults live as JSON in a company-scoped setting.
 */
using System.Text.Json;
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Purchase;

/// <summary>
/// Inward-paddy (wet) bills from completed weighments: deductions → net kg, rate per quintal,
/// hamali, round-off. Posts stock-in + batch + the purchase accounts entry.
/// Cancel removes the stock movements and re-posts the bill.
/// Every number is stored as integer sub-units.
/// </summary>
public class PurchaseService(
    SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
    SettingsService settings, ILicenseGuard license, IClock clock)
{
    /// <summary>
    /// Each permission is checked through DocHelpers.Require: View by ListAsync and GetAsync,
    /// Create by SaveAsync, Cancel by CancelAsync, Setup by SaveDefaultsAsync.
    /// </summary>
    public const string ViewPermission = "PURCHASE.VIEW";
    public const string CreatePermission = "PURCHASE.CREATE";
    public const string CancelPermission = "PURCHASE.CANCEL";
    public const string SetupPermission = "PURCHASE.SETUP";
    /// <summary>
    /// Setting key under which SaveDefaultsAsync stores the serialized PurchaseDefaults and
    /// GetDefaultsAsync reads them back.
    /// </summary>
    private const string DefaultsKey = "purchase.defaults";

    // ---------- defaults ----------

    public virtual async Task<PurchaseDefaults> GetDefaultsAsync(SessionInfo s)
    {
        // Defaults are stored per company, so every branch of the company shares them.
        var json = await settings.GetAsync(SettingScope.Company, s.CompanyId, DefaultsKey);
        try
        {
            // There are three fallbacks, and all return the same hard-coded record. They cover no
            // stored value, a stored JSON null (Deserialize then returns null), and malformed
            // JSON, which is caught below.
            return json is null
                ? new PurchaseDefaults(17m, 1m, 0.6m, "PER_QTL",
                    0m, 0m, 0m, null)
                : JsonSerializer.Deserialize<PurchaseDefaults>(json)
                  ?? new PurchaseDefaults(17m, 1m, 0.6m, "PER_QTL",
                      0m, 0m, 0m, null);
        }
        catch (JsonException)
        {
            return new PurchaseDefaults(17m, 1m, 0.6m, "PER_QTL", 0m, 0m, 0m, null);
        }
    }

    public virtual async Task SaveDefaultsAsync(SessionInfo s, PurchaseDefaults d)
    {
        DocHelpers.Require(s, SetupPermission);
        // Every bound is inclusive, because the patterns reject only values outside the range. For
        // example, moisture 50 passes and 50.01 fails. Hamali and rate have only a lower bound of
        // zero.
        if (d.StdMoisturePercent is < 0m or > 50m || d.MoistureFactorKg is < 0m or > 10m
            || d.BagTareKg is < 0m or > 5m || d.TharuguKg is < 0m or > 50m
            || d.HamaliPerBag < 0m || d.RatePerQtl < 0m)
        {
            throw new BusinessRuleException(
                "Check the values: moisture 0–50 %, moisture deduction 0–10 kg, bag weight 0–5 kg, tharugu 0–50 kg.");
        }
        // The match is exact and case-sensitive, so "per_qtl" or "PER_QTL " is rejected.
        if (d.TharuguBasis is not ("PER_QTL" or "PER_BAG"))
        {
            throw new BusinessRuleException("Choose how tharugu is deducted.");
        }
        // The whole record is replaced as one JSON string, with the saving user recorded.
        await settings.SetAsync(SettingScope.Company, s.CompanyId, DefaultsKey,
            JsonSerializer.Serialize(d), s.UserId);
    }

    // ---------- weighments ready to bill ----------

    public virtual async Task<IReadOnlyList<PendingWeighment>> ListPendingWeighmentsAsync(SessionInfo s)
    {
        // Rows come only from the session branch. A weighment must be COMPLETED, belong to a
        // non-cancelled INWARD_PURCHASE gate entry, and have no POSTED bill. A weighment whose
        // bills are all CANCELLED is listed again.
        await using var conn = await db.OpenAsync();
        // Dapper fills the value tuple by column position, so the SELECT column order must stay in
        // step with the tuple fields.
        var rows = await conn.QueryAsync<(long WId, string Slip, long GateId, string Vehicle, string BusinessDate,
            long? PartyId, string? PartyName, long? ItemId, long? VarietyId, long? Bags, long Net)>(
            """
            SELECT w.id, w.slip_no, g.id, g.vehicle_number, w.business_date, g.party_id, p.name, g.item_id, g.variety_id, g.bags, w.net_g
            FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id
            WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = 'INWARD_PURCHASE' AND g.status <> 'CANCELLED'
              AND NOT EXISTS (SELECT 1 FROM purchase_bills pb WHERE pb.weighment_id = w.id AND pb.status = 'POSTED')
            ORDER BY w.id
            """, new { b = s.BranchId });
        // Bags is narrowed from long to int, with null kept as null. Net grams become kilograms
        // through Weight.
        return rows.Select(r => new PendingWeighment(r.WId, r.Slip, r.GateId, r.Vehicle, r.BusinessDate,
            r.PartyId, r.PartyName, r.ItemId, r.VarietyId, r.Bags is long bg ? (int)bg : null,
            new Weight(r.Net).Kg)).ToList();
    }

    // ---------- read / list ----------

    private sealed record BillDb(long Id, string BillNo, string BillDate, string Status, long SupplierId,
        string SupplierName, string? SupplierVillage, string? SupplierPhone, long? BrokerId, string? BrokerName,
        long? WeighmentId, string? SlipNo, string? GateInNo, string? VehicleNumber, long GodownId, string GodownName,
        long ItemId, string ItemName, long? VarietyId, string? VarietyName, long Bags, long GrossG, long BagTareG,
        long BagDeductionG, long? MoistureBp, long StdMoistureBp, long MoistureFactorG, long MoistureDeductionG,
        string TharuguBasis, long TharuguG, long TharuguDeductionG, long OtherDeductionG, long NetG, long RateP,
        long AmountP, long HamaliPerBagP, long HamaliP, long OtherChargesP, string? OtherChargesNote,
        long RoundOffP, long PayableP, string? Remarks, string? CancelReason, long RowVersion);

    /// <summary>
    /// Shared SELECT for one bill; callers append their own WHERE. The column aliases equal the
    /// BillDb property names, so Dapper maps them by name. Supplier, godown and item use inner
    /// joins, so a bill needs all three rows to be returned. Broker, weighment, gate entry and
    /// variety use left joins and can come back null.
    /// </summary>
    private const string BillSelect = """
        SELECT pb.id AS Id, pb.bill_no AS BillNo, pb.bill_date AS BillDate, pb.status AS Status, pb.supplier_id AS SupplierId, sp.name AS SupplierName,
               sp.village AS SupplierVillage, sp.phone AS SupplierPhone, pb.broker_id AS BrokerId, br.name AS BrokerName,
               pb.weighment_id AS WeighmentId, w.slip_no AS SlipNo, g.gate_in_no AS GateInNo, pb.vehicle_number AS VehicleNumber,
               pb.godown_id AS GodownId, gd.name AS GodownName, pb.item_id AS ItemId, i.name AS ItemName, pb.variety_id AS VarietyId, v.name AS VarietyName,
               pb.bags AS Bags, pb.gross_g AS GrossG, pb.bag_tare_g AS BagTareG, pb.bag_deduction_g AS BagDeductionG, pb.moisture_bp AS MoistureBp,
               pb.std_moisture_bp AS StdMoistureBp, pb.moisture_factor_g AS MoistureFactorG, pb.moisture_deduction_g AS MoistureDeductionG,
               pb.tharugu_basis AS TharuguBasis, pb.tharugu_g AS TharuguG, pb.tharugu_deduction_g AS TharuguDeductionG, pb.other_deduction_g AS OtherDeductionG,
               pb.net_g AS NetG, pb.rate_p AS RateP, pb.amount_p AS AmountP, pb.hamali_per_bag_p AS HamaliPerBagP, pb.hamali_p AS HamaliP,
               pb.other_charges_p AS OtherChargesP, pb.other_charges_note AS OtherChargesNote, pb.round_off_p AS RoundOffP, pb.payable_p AS PayableP,
               pb.remarks AS Remarks, pb.cancel_reason AS CancelReason, pb.row_version AS RowVersion
        FROM purchase_bills pb
        JOIN parties sp ON sp.id = pb.supplier_id
        LEFT JOIN parties br ON br.id = pb.broker_id
        LEFT JOIN weighments w ON w.id = pb.weighment_id
        LEFT JOIN gate_entries g ON g.id = pb.gate_entry_id
        JOIN godowns gd ON gd.id = pb.godown_id
        JOIN items i ON i.id = pb.item_id
        LEFT JOIN varieties v ON v.id = pb.variety_id
        """;

    /// <summary>
    /// Copies BillDb into PurchaseBill field by field. It narrows Bags, MoistureBp and
    /// StdMoistureBp from long to int, and keeps a null moisture as null.
    /// </summary>
    private static PurchaseBill Map(BillDb d) => new(d.Id, d.BillNo, d.BillDate, d.Status, d.SupplierId,
        d.SupplierName, d.SupplierVillage, d.SupplierPhone, d.BrokerId, d.BrokerName, d.WeighmentId, d.SlipNo,
        d.GateInNo, d.VehicleNumber, d.GodownId, d.GodownName, d.ItemId, d.ItemName, d.VarietyId, d.VarietyName,
        (int)d.Bags, d.GrossG, d.BagTareG, d.BagDeductionG, d.MoistureBp is long mb ? (int)mb : null,
        (int)d.StdMoistureBp, d.MoistureFactorG, d.MoistureDeductionG, d.TharuguBasis, d.TharuguG, d.TharuguDeductionG,
        d.OtherDeductionG, d.NetG, d.RateP, d.AmountP, d.HamaliPerBagP, d.HamaliP, d.OtherChargesP, d.OtherChargesNote,
        d.RoundOffP, d.PayableP, d.Remarks, d.CancelReason, d.RowVersion);

    /// <summary>
    /// BETWEEN makes both the from and to dates inclusive. Results come newest id first and only
    /// from the session branch.
    /// </summary>
    public virtual async Task<IReadOnlyList<PurchaseBill>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<BillDb>(BillSelect
            + " WHERE pb.branch_id = @b AND pb.bill_date BETWEEN @from AND @to ORDER BY pb.id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Filters on branch as well as id, so a bill of another branch returns null just like a
    /// missing one.
    /// </summary>
    public virtual async Task<PurchaseBill?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var row = await conn.QuerySingleOrDefaultAsync<BillDb>(BillSelect + " WHERE pb.id = @id AND pb.branch_id = @b",
            new { id, b = s.BranchId });
        return row is null ? null : Map(row);
    }

    // ---------- save (create / edit while POSTED) ----------

    /// <summary>Converts the input to the calc record (screen values → integer fields).</summary>
    public static PurchaseCalcInput ToCalcInput(PurchaseBillInput r, long grossG) =>
        new(GrossG: grossG,
            Bags: r.Bags,
            BagTareG: Weight.FromKg(r.BagTareKg).Grams,
            MoistureBp: r.MoisturePercent is { } mp ? BasisPoints.FromPercent(mp).Value : null,
            StdMoistureBp: BasisPoints.FromPercent(r.StdMoisturePercent).Value,
            MoistureFactorG: Weight.FromKg(r.MoistureFactorKg).Grams,
            TharuguBasis: r.TharuguBasis,
            TharuguG: Weight.FromKg(r.TharuguKg).Grams,
            OtherDeductionG: Weight.FromKg(r.OtherDeductionKg).Grams,
            RateP: Money.FromRupees(r.RatePerQtl).Paise,
            HamaliPerBagP: Money.FromRupees(r.HamaliPerBag).Paise,
            OtherChargesP: Money.FromRupees(r.OtherCharges).Paise);

    /// <summary>
    /// Creates a bill when r.Id is 0; otherwise it edits that bill, which must still be POSTED.
    /// Everything from the reference checks to CommitAsync runs in one transaction, and the final
    /// bill is read back afterwards.
    /// </summary>
    public virtual async Task<PurchaseBill> SaveAsync(SessionInfo s, PurchaseBillInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        // The licence check and the input checks run before any connection or transaction is
        // opened.
        license.EnsureTransactionsAllowed();
        if (r.Bags < 0)
        {
            throw new BusinessRuleException("Bags cannot be negative.");
        }
        // A null moisture skips this check, because a relational pattern does not match null.
        if (r.MoisturePercent is < 0m or > 50m)
        {
            throw new BusinessRuleException("Moisture must be between 0 and 50 %.");
        }

        // All reads and writes below share this connection and transaction, and nothing is
        // committed until CommitAsync near the end.
        await using var unit = await UnitOfWork.BeginAsync(db);
        var conn = unit.Connection;
        var tx = unit.Transaction;

        // Every referenced master row is checked before any write. The last argument labels the
        // row in the error message.
        await DocHelpers.CheckRefAsync(conn, tx, "parties", r.SupplierId, s, "Supplier");
        await DocHelpers.CheckRefAsync(conn, tx, "parties", r.BrokerId, s, "Broker");
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(conn, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(conn, tx, "varieties", r.VarietyId, s, "Variety");

        // On edit the stored bill is reloaded within the transaction and checked, in this order:
        // same branch, still POSTED, same row version, same weighment.
        BillDb? existing = null;
        if (r.Id != 0)
        {
            var ex = await conn.QuerySingleOrDefaultAsync<BillDb>(
                BillSelect + " WHERE pb.id = @Id AND pb.branch_id = @b", new { r.Id, b = s.BranchId }, tx);
            if (ex is null)
            {
                throw new BusinessRuleException("Bill not found.");
            }
            existing = ex;
            if (existing.Status != "POSTED")
            {
                throw new BusinessRuleException("A cancelled bill cannot be edited.");
            }
            // This is the first concurrency check. The UPDATE below repeats it in its WHERE
            // clause, to catch a change made between this read and the write.
            if (existing.RowVersion != r.RowVersion)
            {
                throw new BusinessRuleException("This bill was changed by someone else. Please reload and try again.");
            }
            // The comparison is on nullable longs, so null against null is equal and a bill
            // without a weighment stays without one.
            if (existing.WeighmentId != r.WeighmentId)
            {
                throw new BusinessRuleException(
                    "The weighment of a saved bill cannot be changed. Cancel the bill and make a new one.");
            }
        }

        // Gross: from the linked weighment (preferred) or from the typed kg.
        long grossG;
        // Gate entry and vehicle stay null for a bill keyed in without a weighment.
        long? gateEntryId = null;
        string? vehicle = null;
        if (r.WeighmentId is { } wid)
        {
            var linked = await conn.QuerySingleOrDefaultAsync<(string? wStatus, long wNet, long gateId,
                string? purpose, string? veh, long branchId)>(
                "SELECT w.status, COALESCE(w.net_g, 0), g.id, g.purpose, g.vehicle_number, w.branch_id " +
                "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @wid",
                new { wid }, tx);
            // With no matching row the query returns the default tuple. A weighment from another
            // branch is reported the same way, as not found.
            if (linked == default || linked.branchId != s.BranchId)
            {
                throw new BusinessRuleException("Weighment not found.");
            }
            if (linked.wStatus != "COMPLETED")
            {
                throw new BusinessRuleException("The weighment is not completed (both gross and tare are needed).");
            }
            if (linked.purpose != "INWARD_PURCHASE")
            {
                throw new BusinessRuleException("Only 'Inward — paddy / purchase' weighments can be billed.");
            }
            // This excludes the bill itself, so re-saving a bill against its own weighment passes.
            // Only POSTED bills block, so a weighment freed by a cancelled bill can be billed
            // again.
            var other = await conn.ExecuteScalarAsync<string?>(
                "SELECT bill_no FROM purchase_bills WHERE weighment_id = @wid AND status = 'POSTED' AND id <> @Id",
                new { wid, r.Id }, tx);
            if (other is not null)
            {
                throw new BusinessRuleException($"This weighment is already billed in {other}.");
            }
            // The weighment's net weight becomes the bill's gross, before deductions. COALESCE
            // turns a null net into 0.
            grossG = linked.wNet;
            gateEntryId = linked.gateId;
            vehicle = linked.veh;
        }
        else
        {
            // The typed gross is used only when no weighment is linked.
            grossG = Weight.FromKg(r.GrossKg).Grams;
        }

        // Compute returns the deductions, net, amount, hamali, other charges, round-off and
        // payable used below. The typed tare, moisture, factor and tharugu are stored as entered,
        // converted to integer units.
        var calc = PurchaseCalc.Compute(ToCalcInput(r, grossG));
        // One timestamp is shared by the bill, batch and movement rows and by the posting of this
        // save.
        var now = DbFormat.Utc(clock.UtcNow);

        // Bill number & FY: fresh on create, kept on edit.
        long fyId;
        string billNo;
        string billDate;
        if (existing is null)
        {
            // The financial year comes from today's date. The series is ensured before NextAsync,
            // with prefix PB/{fy code}/, so the first bill of a branch and year still gets a
            // number.
            var today = clock.Today;
            var (fy, code) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
            fyId = fy;
            await numbering.EnsureSeriesAsync(unit, s.BranchId, fyId, "PURCHASE", $"PB/{code}/", 5);
            billNo = await numbering.NextAsync(unit, s.BranchId, fyId, "PURCHASE");
            billDate = DbFormat.Date(today);
        }
        else
        {
            // On edit the financial year, bill number and bill date are kept. The bill is not
            // moved to today.
            fyId = await conn.ExecuteScalarAsync<long>("SELECT fy_id FROM purchase_bills WHERE id = @Id",
                new { r.Id }, tx);
            billNo = existing.BillNo;
            billDate = existing.BillDate;
        }

        // The same parameter object feeds both the INSERT and the UPDATE. Its property names must
        // match the @ placeholders, including the computed names taken from calc.
        var bill = new
        {
            b = s.BranchId,
            fyId,
            billNo,
            billDate,
            r.SupplierId,
            r.BrokerId,
            gateEntryId,
            r.WeighmentId,
            vehicle,
            r.GodownId,
            r.ItemId,
            r.VarietyId,
            r.Bags,
            grossG,
            bagTare = Weight.FromKg(r.BagTareKg).Grams,
            calc.BagDeductionG,
            moisture = r.MoisturePercent is { } mpv ? BasisPoints.FromPercent(mpv).Value : (int?)null,
            stdMoisture = BasisPoints.FromPercent(r.StdMoisturePercent).Value,
            factor = Weight.FromKg(r.MoistureFactorKg).Grams,
            calc.MoistureDeductionG,
            r.TharuguBasis,
            tharugu = Weight.FromKg(r.TharuguKg).Grams,
            calc.TharuguDeductionG,
            calc.OtherDeductionG,
            calc.NetG,
            rate = Money.FromRupees(r.RatePerQtl).Paise,
            calc.AmountP,
            hamaliPerBag = Money.FromRupees(r.HamaliPerBag).Paise,
            calc.HamaliP,
            calc.OtherChargesP,
            note = DocHelpers.Blank(r.OtherChargesNote),
            calc.RoundOffP,
            calc.PayableP,
            remarks = DocHelpers.Blank(r.Remarks),
            user = s.UserId,
            now,
            r.Id,
            rv = r.RowVersion
        };

        long id;
        long batchId;
        if (existing is null)
        {
            // RETURNING id gives the new bill's id, which the batch row and movement need.
            id = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO purchase_bills (branch_id, fy_id, bill_no, bill_date, supplier_id, broker_id, gate_entry_id, weighment_id, vehicle_number,
                    godown_id, item_id, variety_id, bags, gross_g, bag_tare_g, bag_deduction_g, moisture_bp, std_moisture_bp, moisture_factor_g,
                    moisture_deduction_g, tharugu_basis, tharugu_g, tharugu_deduction_g, other_deduction_g, net_g, rate_p, amount_p,
                    hamali_per_bag_p, hamali_p, other_charges_p, other_charges_note, round_off_p, payable_p, remarks, created_by, created_at_utc)
                VALUES (@b, @fyId, @billNo, @billDate, @SupplierId, @BrokerId, @gateEntryId, @WeighmentId, @vehicle,
                    @GodownId, @ItemId, @VarietyId, @Bags, @grossG, @bagTare, @BagDeductionG, @moisture, @stdMoisture, @factor,
                    @MoistureDeductionG, @TharuguBasis, @tharugu, @TharuguDeductionG, @OtherDeductionG, @NetG, @rate, @AmountP,
                    @hamaliPerBag, @HamaliP, @OtherChargesP, @note, @RoundOffP, @PayableP, @remarks, @user, @now) RETURNING id
                """, bill, tx);
            // Each new bill gets its own stock batch. The batch number is the bill number, and the
            // origin points back to the bill. The batch id is written onto the bill afterwards,
            // because the bill row had to exist first.
            batchId = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, created_at_utc)
                VALUES (@b, @billNo, @ItemId, @VarietyId, 'PURCHASE', @id, @now) RETURNING id
                """, new { b = s.BranchId, billNo, r.ItemId, r.VarietyId, id, now }, tx);
            await conn.ExecuteAsync("UPDATE purchase_bills SET batch_id = @batchId WHERE id = @id",
                new { batchId, id }, tx);

            // The audit entry for an insert has no before-state; the after-state holds the raw
            // input and the computed figures.
            await audit.WriteAsync(unit, s.UserId, "purchase_bills", id, "INSERT", null,
                new { billNo, input = r, calc });
        }
        else
        {
            id = existing.Id;
            batchId = await conn.ExecuteScalarAsync<long>("SELECT batch_id FROM purchase_bills WHERE id = @id",
                new { id }, tx);
            // Branch, year, number, date, weighment, gate entry and vehicle are not in the SET
            // list, so they keep their first-saved values. The row_version condition makes a
            // concurrent edit update zero rows.
            var updated = await conn.ExecuteAsync(
                """
                UPDATE purchase_bills SET supplier_id = @SupplierId, broker_id = @BrokerId, godown_id = @GodownId, item_id = @ItemId, variety_id = @VarietyId,
                    bags = @Bags, gross_g = @grossG, bag_tare_g = @bagTare, bag_deduction_g = @BagDeductionG, moisture_bp = @moisture,
                    std_moisture_bp = @stdMoisture, moisture_factor_g = @factor, moisture_deduction_g = @MoistureDeductionG, tharugu_basis = @TharuguBasis,
                    tharugu_g = @tharugu, tharugu_deduction_g = @TharuguDeductionG, other_deduction_g = @OtherDeductionG, net_g = @NetG, rate_p = @rate,
                    amount_p = @AmountP, hamali_per_bag_p = @hamaliPerBag, hamali_p = @HamaliP, other_charges_p = @OtherChargesP,
                    other_charges_note = @note, round_off_p = @RoundOffP, payable_p = @PayableP, remarks = @remarks,
                    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1
                WHERE id = @Id AND row_version = @rv
                """, bill, tx);
            if (updated == 0)
            {
                throw new BusinessRuleException("This bill was changed by someone else. Please reload and try again.");
            }
            // The batch's item and variety are kept in step with the edited bill.
            await conn.ExecuteAsync(
                "UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, batchId }, tx);
            // The old movements are removed, so the insert below leaves exactly one movement for
            // this bill on both create and edit.
            await conn.ExecuteAsync(
                "DELETE FROM stock_movements WHERE doc_type = 'PURCHASE' AND doc_id = @id", new { id }, tx);

            await audit.WriteAsync(unit, s.UserId, "purchase_bills", id, "UPDATE", existing,
                new { input = r, calc });
        }

        // The stock-in uses the net grams and bags, valued at AmountP; hamali, other charges and
        // round-off are not included. It is dated on the bill date, not on today.
        await conn.ExecuteAsync(
            """
            INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
                doc_type, doc_id, doc_no, created_by, created_at_utc)
            VALUES (@b, @fyId, @billDate, @GodownId, @ItemId, @VarietyId, @batchId, @NetG, @Bags, @AmountP, 'PURCHASE', @id, @billNo, @user, @now)
            """,
            new
            {
                b = s.BranchId, fyId, billDate, r.GodownId, r.ItemId, r.VarietyId, batchId,
                calc.NetG, r.Bags, calc.AmountP, id, billNo, user = s.UserId, now
            }, tx);
        // This runs after the movement is replaced, so the check sees the batch with the new
        // quantity in place.
        await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [batchId]);
        // Posting runs on both create and edit, after the bill row and movement are written in the
        // same transaction.
        await Posting.PostPurchaseAsync(conn, tx, id, s.UserId, now);

        await unit.CommitAsync();

        // The bill is read back after commit with its joined names. GetAsync also applies the view
        // permission check.
        return (await GetAsync(s, id))!;
    }

    // ---------- cancel ----------

    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        // A reason is required and is stored on the bill and in the audit entry.
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);

        await using var unit = await UnitOfWork.BeginAsync(db);
        var conn = unit.Connection;
        var tx = unit.Transaction;

        var row = await conn.QuerySingleOrDefaultAsync<(string? Status, long? BatchId)>(
            "SELECT status, batch_id FROM purchase_bills WHERE id = @id AND branch_id = @b", new { id, b = s.BranchId }, tx);
        // A missing bill, or a bill of another branch, comes back as the default tuple.
        if (row == default)
        {
            throw new BusinessRuleException("Bill not found.");
        }
        if (row.Status != "POSTED")
        {
            throw new BusinessRuleException("This bill is already cancelled.");
        }

        var now = DbFormat.Utc(clock.UtcNow);
        // Deleting the stock-in can leave the batch short of what was already taken from it, so
        // the lot check follows. It runs only when the bill has a batch.
        await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'PURCHASE' AND doc_id = @id", new { id }, tx);
        if (row.BatchId is { } lot)
        {
            await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [lot]);
        }
        // Bumping row_version makes any edit form opened before the cancel fail its concurrency
        // check.
        await conn.ExecuteAsync(
            "UPDATE purchase_bills SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now, id }, tx);
        // Posting runs after the status change, so it sees the bill as CANCELLED.
        await Posting.PostPurchaseAsync(conn, tx, id, s.UserId, now);
        await audit.WriteAsync(unit, s.UserId, "purchase_bills", id, "CANCEL", null, null, reason);
        await unit.CommitAsync();
    }
}
