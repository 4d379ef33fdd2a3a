using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Milling;

/// <summary>
/// A milling-in line: the paddy input, with its kilos and bags as recorded.
/// </summary>
public sealed record MillingInputRow(long BatchId, string BatchNo, long GodownId,
    string GodownName, string ItemName, string VarietyName, decimal Kg, int Bags);

/// <summary>
/// A milling-out line (OUT): rice/by-product produced, with the lot it was stored under.
/// </summary>
public sealed record MillingOutputRow(long ItemId, string ItemName, string Category,
    long? VarietyId, string VarietyName, long GodownId, string GodownName, decimal Kg,
    int Bags, string LotNo);

/// <summary>
/// A milling header aggregate with its input and output lines.
/// <c>LossKg</c> = input − output.
/// </summary>
public sealed record MillingBatch(long Id, string BatchNo, string BatchDate, string Process,
    long? MachineId, string MachineName, decimal InputKg, decimal OutputKg, string Status,
    string? Remarks, string? CancelReason, long RowVersion,
    IReadOnlyList<MillingInputRow> Inputs, IReadOnlyList<MillingOutputRow> Outputs)
{
    /// <summary>Input kilos minus output kilos: the milling loss.</summary>
    public decimal LossKg => InputKg - OutputKg;
}

/// <summary>Pure milling math, shared by the service and its tests.</summary>
public static class MillingCalc
{
    /// <summary>
    /// The outturn of milling output over input, in whole basis points.
    /// </summary>
    public static int OutturnBp(long outputG, long inputG)
        => new Weight(outputG).ShareOf(new Weight(inputG)).Value;

    /// <summary>
    /// Distributes <paramref name="totalP"/> over parts proportionally to their gram weights.
    /// Each part but the last is rounded half away from zero; the last part takes the
    /// remainder, so the parts always add up to the total. A zero total weight yields all zeros.
    /// </summary>
    public static long[] SplitByWeight(long totalP, IReadOnlyList<long> grams)
    {
        // LINQ's long Sum is checked, so weights whose sum exceeds long throw OverflowException.
        var denom = grams.Sum();
        var result = new long[grams.Count];
        // An empty list or weights summing to zero returns all zeros, even when totalP is not
        // zero.
        if (denom == 0) return result;
        long allocated = 0;
        for (int i = 0; i < grams.Count; i++)
        {
            // Each part is computed in decimal so totalP times a weight cannot overflow long. The
            // last part takes whatever is left, so the parts always sum to totalP. For example,
            // 100 over [1,1,1] gives 33, 33, 34, and 1 over [1,1] gives 1, 0.
            result[i] = i == grams.Count - 1
                ? totalP - allocated
                : (long)Math.Round((decimal)totalP * grams[i] / denom,
                    MidpointRounding.AwayFromZero);
            allocated += result[i];
        }
        return result;
    }
}

// --------------------------------------------------------------------------------------
//  Milling batches. Raw or steam (boiled) milling.
//
//  A batch takes one or more paddy lots in, makes the outputs (rice, broken, hull, bran) and
//  saves them as new lots (stock_batches + lineage). The lot costs hanging off
//  the paddy inputs are rolled up onto the outputs, apportioned by weight — so a bag of rice
//  brings its share of the paddy’s cost along.
//
//  Everything binds to the session branch: only that branch’s paddy lots can be milled, and a
//  batch can only be edited or cancelled from the branch it was made in.
// --------------------------------------------------------------------------------------

/// <summary>
/// Every query and every check is bound to the session branch.
/// </summary>
public class MillingService
{
    // Permissions.
    public const string ViewPermission = "MILLING.VIEW";
    public const string CreatePermission = "MILLING.CREATE";
    public const string CancelPermission = "MILLING.CANCEL";
    /// <summary>
    /// This must match the 'MILLING' literal used as doc_type in the SQL, which edits and cancels
    /// use to find this batch's movements.
    /// </summary>
    private const string DocType = "MILLING";

    private readonly SqliteConnectionFactory _db;
    private readonly NumberingService _numbering;
    private readonly AuditService _audit;
    private readonly ILicenseGuard _license;
    private readonly IClock _clock;

    public MillingService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
        ILicenseGuard license, IClock clock)
    {
        _db = db; _numbering = numbering; _audit = audit; _license = license; _clock = clock;
    }

    /// <summary>
    /// Paddy lots standing in this branch’s godowns, with the quantities still free. <paramref name="editingId"/>
    /// keeps a batch’s own input lots selectable while it is being edited (their quantity then
    /// includes what the batch itself already holds).
    /// </summary>
    public virtual async Task<IReadOnlyList<AvailableLot>> AvailableLotsAsync(SessionInfo s, long editingId = 0)
    {
        // Passing editingId leaves that milling batch's own movements out, so while it is being
        // edited its draw counts as free again.
        await using var conn = await _db.OpenAsync();
        // Depletion: a lot can only give up what it has, and only paddy lots
        // can be milled — the category comes off the item it is.
        var rows = await conn.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName,
            long ItemId, string ItemName, long? VarietyId, string? VarietyName, long Bags, long Balance)>(
            """
            SELECT m.batch_id, b.batch_no, m.godown_id, g.name, m.item_id, i.name, m.variety_id, v.name,
                   SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal
            FROM stock_movements m
            JOIN stock_batches b ON b.id = m.batch_id JOIN godowns g ON g.id = m.godown_id JOIN items i ON i.id = m.item_id
            LEFT JOIN varieties v ON v.id = m.variety_id
            WHERE m.branch_id = @b AND i.category = 'PADDY' AND NOT (m.doc_type = 'MILLING' AND m.doc_id = @editingId)
            GROUP BY m.batch_id, m.godown_id HAVING bal > 0
            ORDER BY b.batch_no, g.name
            """, new { b = s.BranchId, editingId });
        // Bags are clamped at zero, because the HAVING filter only guarantees a positive weight
        // and the bag balance can still fall below zero.
        return rows.Select(r => new AvailableLot(r.BatchId, r.BatchNo, r.GodownId, r.GodownName, r.ItemId,
            r.ItemName, r.VarietyId, r.VarietyName, (int)Math.Max(0, r.Bags),
            new Weight(r.Balance).Kg)).ToList();
    }

    /// <summary>Items a milling run can yield, ordered by name.</summary>
    public virtual async Task<IReadOnlyList<OutputItem>> OutputItemsAsync(SessionInfo s)
    {
        await using var conn = await _db.OpenAsync();
        var rows = await conn.QueryAsync<(long Id, string Name, string Category)>(
            "SELECT id, name, category FROM items WHERE company_id = @cid AND is_active = 1 " +
            "AND category <> 'PADDY' ORDER BY name", new { cid = s.CompanyId });
        return rows.Select(r => new OutputItem(r.Id, r.Name, r.Category)).ToList();
    }

    public virtual async Task<IReadOnlyList<MillingBatch>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        var ids = await conn.QueryAsync<long>(
            "SELECT id FROM milling_batches WHERE branch_id = @b AND batch_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<MillingBatch>();
        // Each id has just been read from milling_batches, so LoadAsync does not come back null
        // here. It costs three queries per batch.
        foreach (var id in ids) list.Add((await LoadAsync(conn, null, id))!);
        return list;
    }

    public virtual async Task<MillingBatch?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        var batch = await LoadAsync(conn, null, id);
        if (batch is null || await conn.ExecuteScalarAsync<long>(
                "SELECT branch_id FROM milling_batches WHERE id = @id", new { id }) != s.BranchId) return null;
        return batch;
    }

    private static async Task<MillingBatch?> LoadAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        var b = await c.QuerySingleOrDefaultAsync<(long Id, string BatchNo, string Date, string Process, long? MachineId, string? MachineName, long InG, long OutG, string Status, string? Remarks, string? Cancel, long RowVersion)>(
            """
            SELECT mb.id, mb.batch_no, mb.batch_date, mb.process, mb.machine_id, mc.name, mb.input_g, mb.output_g, mb.status, mb.remarks, mb.cancel_reason, mb.row_version
            FROM milling_batches mb LEFT JOIN machines mc ON mc.id = mb.machine_id WHERE mb.id = @id
            """, new { id }, tx);
        // With no matching row, Dapper hands back a default tuple, so an all-default tuple is
        // treated as "not found".
        if (b.Id == 0 && b.BatchNo is null && b.Date is null && b.Process is null && b.MachineId is null && b.MachineName is null
            && b.InG == 0 && b.OutG == 0 && b.Status is null && b.Remarks is null && b.Cancel is null && b.RowVersion == 0) return null;
        var inputs = await c.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName, string Item, string? Variety, long G, long Bags)>(
            """
            SELECT mi.batch_id, b.batch_no, mi.godown_id, g.name, i.name, v.name, mi.qty_g, mi.bags
            FROM milling_inputs mi JOIN stock_batches b ON b.id = mi.batch_id JOIN godowns g ON g.id = mi.godown_id
            JOIN items i ON i.id = mi.item_id LEFT JOIN varieties v ON v.id = mi.variety_id
            WHERE mi.milling_batch_id = @id ORDER BY mi.id
            """, new { id }, tx);
        var outputs = await c.QueryAsync<(long ItemId, string Item, string Category, long? VarietyId, string? Variety,
            long GodownId, string Godown, long G, long Bags, string? Lot)>(
            """
            SELECT mo.item_id, i.name, i.category, mo.variety_id, v.name, mo.godown_id, g.name, mo.qty_g, mo.bags, b.batch_no
            FROM milling_outputs mo JOIN items i ON i.id = mo.item_id JOIN godowns g ON g.id = mo.godown_id
            LEFT JOIN varieties v ON v.id = mo.variety_id LEFT JOIN stock_batches b ON b.id = mo.output_batch_id
            WHERE mo.milling_batch_id = @id ORDER BY mo.id
            """, new { id }, tx);
        return new MillingBatch(b.Id, b.BatchNo, b.Date, b.Process, b.MachineId, b.MachineName,
            new Weight(b.InG).Kg, new Weight(b.OutG).Kg, b.Status, b.Remarks, b.Cancel, b.RowVersion,
            inputs.Select(i => new MillingInputRow(i.BatchId, i.BatchNo, i.GodownId, i.GodownName, i.Item, i.Variety,
                new Weight(i.G).Kg, (int)i.Bags)).ToList(),
            outputs.Select(o => new MillingOutputRow(o.ItemId, o.Item, o.Category, o.VarietyId, o.Variety,
                o.GodownId, o.Godown, new Weight(o.G).Kg, (int)o.Bags, o.Lot)).ToList());
    }

    /// <summary>
    /// Saves a milling batch (a new one, or an edit of a posted one) and posts it: paddy movements
    /// out, the outputs in as fresh lots with their paddy lots recorded as parents, the lot cost
    /// carried across by weight.
    /// </summary>
    public virtual async Task<MillingBatch> SaveAsync(SessionInfo s, MillingInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        // This check comes before any validation or database work.
        _license.EnsureTransactionsAllowed();

        if (r.Process is not ("RAW" or "STEAM"))
            throw new BusinessRuleException("Choose raw or steam (boiled) milling.");
        if (r.Inputs.Count == 0) throw new BusinessRuleException("Add at least one paddy lot to mill.");
        if (r.Outputs.Count == 0) throw new BusinessRuleException("Enter the output (rice, broken, bran, husk).");
        if (r.Inputs.Any(i => i.Kg <= 0) || r.Outputs.Any(o => o.Kg <= 0))
            throw new BusinessRuleException("Quantities must be more than zero.");
        if (r.Inputs.Any(i => i.Bags < 0) || r.Outputs.Any(o => o.Bags < 0))
            throw new BusinessRuleException("Bags cannot be negative.");
        // A repeated lot and godown pair is rejected because each line is checked against the same
        // balance on its own. Two lines of 600 kg against 1,000 kg free would then both pass.
        if (r.Inputs.GroupBy(i => (i.BatchId, i.GodownId)).Any(g => g.Count() > 1))
            throw new BusinessRuleException("The same lot is added twice. Enter it once with the total quantity.");

        // These gram lists are indexed in step with r.Inputs and r.Outputs.
        var inG = r.Inputs.Select(i => Weight.FromKg(i.Kg).Grams).ToList();
        var outG = r.Outputs.Select(o => Weight.FromKg(o.Kg).Grams).ToList();
        // Output may weigh less than the paddy, to allow for milling loss, but never more. The
        // comparison is made in whole grams after converting from kg.
        if (outG.Sum() > inG.Sum())
            throw new BusinessRuleException(
                $"Output ({new Weight(outG.Sum())}) is more than the paddy milled ({new Weight(inG.Sum())}). Check the quantities.");

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        await DocHelpers.CheckRefAsync(c, tx, "machines", r.MachineId, s, "Machine");

        // Check each input lot exists in this branch, is a paddy lot, has the qty free at the
        // godown, and carry its cost across (proportionally to what is taken out).
        var inputCost = new List<(long BatchId, long ItemId, long? VarietyId, string? LotNo, long G, long Value)>();
        for (var i = 0; i < r.Inputs.Count; i++)
        {
            var line = r.Inputs[i];
            await DocHelpers.CheckRefAsync(c, tx, "godowns", line.GodownId, s, "Godown");
            var lot = await c.QuerySingleOrDefaultAsync<(long ItemId, long? VarietyId, string? LotNo, string? Category)>(
                "SELECT b.item_id, b.variety_id, b.batch_no, it.category FROM stock_batches b " +
                "JOIN items it ON it.id = b.item_id WHERE b.id = @BatchId AND b.branch_id = @br",
                new { line.BatchId, br = s.BranchId }, tx);
            // Lots from other branches are filtered out by the query and land here as not found.
            if (lot.ItemId == 0 && lot.VarietyId is null && lot.LotNo is null && lot.Category is null)
                throw new BusinessRuleException("Paddy lot not found.");
            // Only paddy lots can be milled; the category comes from the lot's item.
            if (lot.Category != "PADDY")
                throw new BusinessRuleException($"Lot {lot.LotNo} is not paddy.");
            // The balance is per lot and godown, but the two subqueries sum only inward rows of
            // the lot in every godown. On an edit, the batch's old draw is left out of the balance
            // because those movements are only deleted further down.
            var (bal, stockSum, value) = await c.QuerySingleAsync<(long Bal, long StockSum, long ValueSum)>(
                "SELECT COALESCE(SUM(qty_in_g - qty_out_g), 0), " +
                "COALESCE((SELECT SUM(qty_in_g) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0), " +
                "COALESCE((SELECT SUM(value_p) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0) " +
                "FROM stock_movements WHERE batch_id = @BatchId AND godown_id = @GodownId AND NOT " +
                "(doc_type = 'MILLING' AND doc_id = @Id)",
                new { line.BatchId, line.GodownId, r.Id }, tx);
            if (inG[i] > bal)
                throw new BusinessRuleException(
                    $"Lot {lot.LotNo} has only {new Weight(bal)} in this godown; {new Weight(inG[i])} entered.");
            // Cost is taken pro rata against everything ever received into the lot, across all
            // godowns, not just this one. For example, a lot received as 10,000,000 g with a value
            // of 2,500,000 that gives up 2,000,000 g carries 2,000,000 × 2,500,000 / 10,000,000 =
            // 500,000. A lot with no inward weight carries 0 instead of dividing by zero.
            var cost = stockSum == 0 ? 0 : (long)Math.Round((decimal)inG[i] * value / stockSum, MidpointRounding.AwayFromZero);
            inputCost.Add((line.BatchId, lot.ItemId, lot.VarietyId, lot.LotNo, inG[i], cost));
        }
        // Any item but paddy can be an output.
        foreach (var o in r.Outputs)
        {
            await DocHelpers.CheckRefAsync(c, tx, "items", o.ItemId, s, "Output item");
            await DocHelpers.CheckRefAsync(c, tx, "varieties", o.VarietyId, s, "Variety");
            await DocHelpers.CheckRefAsync(c, tx, "godowns", o.GodownId, s, "Godown");
            var category = await c.ExecuteScalarAsync<string>(
                "SELECT category FROM items WHERE id = @ItemId", new { o.ItemId }, tx);
            // Paddy is rejected as an output so that an output lot never shows up among the lots
            // that can be milled.
            if (category == "PADDY") throw new BusinessRuleException("Paddy cannot be an output of milling.");
        }

        var now = DbFormat.Utc(_clock.UtcNow);

        MillingBatch? old = null;
        string no, date;
        long fyId;
        long batchId;
        if (r.Id == 0)
        {
            // A new batch is always dated today, and its financial year and number come from that
            // date.
            var today = _clock.Today;
            var (f, fyNo) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, today);
            fyId = f;
            // The series is kept per branch, financial year and DocType, with the financial year
            // number in the prefix.
            await _numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, DocType, $"MB/{fyNo}/", 5);
            no = await _numbering.NextAsync(uow, s.BranchId, fyId, DocType);
            date = DbFormat.Date(today);
            batchId = await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO milling_batches (branch_id, fy_id, batch_no, batch_date, process, machine_id, input_g, output_g, remarks, created_by, created_at_utc)
                VALUES (@b, @fyId, @no, @date, @Process, @MachineId, @inSum, @outSum, @remarks, @user, @now) RETURNING id
                """, new { b = s.BranchId, fyId, no, date, r.Process, r.MachineId, inSum = inG.Sum(), outSum = outG.Sum(), remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx)!;
            await _audit.WriteAsync(uow, s.UserId, "milling_batches", batchId, "INSERT", after: new { no, r });
        }
        else
        {
            // Edit = cancel-and-rebuild: reverse the old
            // postings, rewrite the header and the lines, then post again.
            var cur = await c.QuerySingleOrDefaultAsync<(string Status, long FyId, string BatchNo, string Date, long RowVersion, long BranchId)>(
                "SELECT status, fy_id, batch_no, batch_date, row_version, branch_id FROM milling_batches WHERE id = @Id",
                new { Id = r.Id }, tx);
            // && binds tighter than ||, so this reads "no row at all, or a row from another
            // branch". Both cases report the same not-found message.
            if (cur.Status is null && cur.FyId == 0 && cur.BatchNo is null && cur.Date is null && cur.RowVersion == 0 && cur.BranchId == 0 || cur.BranchId != s.BranchId)
                throw new BusinessRuleException("Milling batch not found.");
            // Only a POSTED batch can be rebuilt.
            if (cur.Status != "POSTED") throw new BusinessRuleException("A cancelled batch cannot be edited.");
            // Optimistic concurrency: the UPDATE below and a cancel both bump row_version, so a
            // stale copy fails this check.
            if (cur.RowVersion != r.RowVersion)
                throw new BusinessRuleException("This batch was changed by someone else. Please reload and try again.");
            var id = r.Id;
            var currentFyId = cur.FyId;
            var currentNo = cur.BatchNo;
            var currentDate = cur.Date;

            // A batch whose outputs have been used further down the chain can’t be rebuilt —
            // what came out of it would vanish from under those lots.
            await EnsureOutputsUnusedAsync(c, tx, id);
            old = (await LoadAsync(c, tx, id))!;
            // The order matters here. First the check that no output is used, then the snapshot
            // for the audit, then the delete, because the snapshot must see the lines before they
            // go.
            await RemoveStockAsync(c, tx, id, deleteLines: true);

            await c.ExecuteAsync(
                """
                UPDATE milling_batches SET process = @Process, machine_id = @MachineId, input_g = @inSum, output_g = @outSum, remarks = @remarks,
                    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                """, new { r.Process, r.MachineId, inSum = inG.Sum(), outSum = outG.Sum(), remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now, id }, tx);
            await _audit.WriteAsync(uow, s.UserId, "milling_batches", id, "UPDATE", before: old, after: r);

            // An edit keeps the original number, date and financial year. Only the content is
            // replaced.
            no = currentNo!; date = currentDate!; fyId = currentFyId; batchId = id;
        }

        // Stock + the cost carried from each input, split across the outputs by weight.
        for (var i = 0; i < r.Inputs.Count; i++)
        {
            var line = r.Inputs[i];
            var lot = inputCost[i];
            await c.ExecuteAsync(
                """
                INSERT INTO milling_inputs (milling_batch_id, batch_id, godown_id, item_id, variety_id, qty_g, bags) VALUES (@id, @BatchId, @GodownId, @ItemId, @VarietyId, @G, @Bags)
                """, new { id = batchId, line.BatchId, line.GodownId, lot.ItemId, lot.VarietyId, lot.G, line.Bags }, tx);
            // The outward movement carries the cost taken off the paddy lot, so the lot's
            // remaining value drops by the same amount.
            await c.ExecuteAsync(
                """
                INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,
                    doc_type, doc_id, doc_no, created_by, created_at_utc)
                VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @BatchId, @G, @Bags, @Value, 'MILLING', @id, @no, @user, @now)
                """, new { b = s.BranchId, fyId, date, line.GodownId, lot.ItemId, lot.VarietyId, line.BatchId, G = lot.G, line.Bags, Value = lot.Value, id = batchId, no, user = s.UserId, now }, tx);
        }
        // costs is read by position, so it has to stay in step with outG and r.Outputs. The total
        // being split is the sum of the per-input values worked out above.
        var costs = MillingCalc.SplitByWeight(inputCost.Sum(l => l.Value), outG);
        for (var i = 0; i < r.Outputs.Count; i++)
        {
            var o = r.Outputs[i];
            // The output is a fresh lot of its own (a new batch number, same item/variety).
            // Its lot number is the batch number followed by the output's position.
            var lotNo = $"{no}-{i + 1}";
            var batchIdOut = await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, created_at_utc) VALUES (@b, @lotNo, @ItemId, @VarietyId, 'MILLING', @id, @now) RETURNING id
                """, new { b = s.BranchId, lotNo, o.ItemId, o.VarietyId, id = batchId, now }, tx)!;
            await c.ExecuteAsync(
                """
                INSERT INTO milling_outputs (milling_batch_id, item_id, variety_id, godown_id, qty_g, bags, output_batch_id) VALUES (@id, @ItemId, @VarietyId, @GodownId, @g, @Bags, @batchId)
                """, new { id = batchId, o.ItemId, o.VarietyId, o.GodownId, g = outG[i], o.Bags, batchId = batchIdOut }, tx);
            // The inward movement gives the new lot its share of the cost, so it is valued from
            // its first posting.
            await c.ExecuteAsync(
                """
                INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
                    doc_type, doc_id, doc_no, created_by, created_at_utc)
                VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @g, @Bags, @value, 'MILLING', @id, @no, @user, @now)
                """, new { b = s.BranchId, fyId, date, o.GodownId, o.ItemId, o.VarietyId, batchId = batchIdOut, g = outG[i], o.Bags, value = costs[i], id = batchId, no, user = s.UserId, now }, tx);

            // A rice or byproduct lot descends from every paddy lot the batch milled.
            foreach (var parent in inputCost.GroupBy(l => l.BatchId))
                await c.ExecuteAsync("INSERT INTO batch_lineage (child_batch_id, parent_batch_id, parent_qty_g) VALUES (@batchId, @parent, @g)",
                    new { batchId = batchIdOut, parent = parent.Key, g = parent.Sum(l => l.G) }, tx);
        }

        // This runs inside the transaction, so a lot going negative rolls back the whole save.
        await DocHelpers.EnsureLotsNotNegativeAsync(c, tx, inputCost.Select(l => l.BatchId));
        await uow.CommitAsync();

        // The committed batch is read back through a fresh connection.
        await using var conn = await _db.OpenAsync();
        return (await LoadAsync(conn, null, batchId))!;
    }

    /// <summary>Cancels a milling batch: reverses its stock postings and marks it cancelled.</summary>
    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var tx = uow.Transaction;

        var cur = await c.QuerySingleOrDefaultAsync<(string Status, long BranchId)>(
            "SELECT status, branch_id FROM milling_batches WHERE id = @id", new { id }, tx);
        // A missing batch and another branch's batch give the same answer, because && binds before
        // ||.
        if (cur.Status is null && cur.BranchId == 0 || cur.BranchId != s.BranchId)
            throw new BusinessRuleException("Milling batch not found.");
        if (cur.Status != "POSTED") throw new BusinessRuleException("This batch is already cancelled.");

        await EnsureOutputsUnusedAsync(c, tx, id);
        // A cancel keeps the lines and the output lot rows so the cancelled batch can still be
        // shown. Only the stock movements are removed.
        await RemoveStockAsync(c, tx, id, deleteLines: false);
        await c.ExecuteAsync(
            "UPDATE milling_batches SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(_clock.UtcNow), id }, tx);
        // The reason is kept with the audit entry as well as on the batch.
        await _audit.WriteAsync(uow, s.UserId, "milling_batches", id, "CANCEL", after: null, reason: reason);
        await uow.CommitAsync();
    }

    /// <summary>An output of a batch stops being unused when a posting has come to reference it.</summary>
    private static async Task EnsureOutputsUnusedAsync(SqliteConnection c, SqliteTransaction tx, long id)
    {
        // Any movement on an output lot counts as use, apart from the inward posting this batch
        // made itself.
        var used = await c.QueryFirstOrDefaultAsync<(string? Lot, string? DocNo)>(
            """
            SELECT b.batch_no, m.doc_no FROM milling_outputs mo JOIN stock_batches b ON b.id = mo.output_batch_id
            JOIN stock_movements m ON m.batch_id = mo.output_batch_id
            WHERE mo.milling_batch_id = @id AND NOT (m.doc_type = 'MILLING' AND m.doc_id = @id)
            """, new { id }, tx);
        if (used.Lot is not null || used.DocNo is not null)
            throw new BusinessRuleException(
                $"Output lot {used.Lot} has already been used in {used.DocNo}. Reverse that entry first.");
    }

    /// <summary>
    /// Removes a batch’s stock footprint: its movements always go; with <paramref name="deleteLines"/>
    /// its lines, the output lots it created and their lineage go as well.
    /// </summary>
    private static async Task RemoveStockAsync(SqliteConnection c, SqliteTransaction tx, long id, bool deleteLines)
    {
        // The movements are always removed. The dependent rows go before the lots they point at:
        // first lineage, then output and input lines, and finally the output lots.
        await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'MILLING' AND doc_id = @id", new { id }, tx);
        if (!deleteLines) return;
        var outputLots = (await c.QueryAsync<long>(
            "SELECT output_batch_id FROM milling_outputs WHERE milling_batch_id = @id AND output_batch_id IS NOT NULL",
            new { id }, tx)).ToList();
        // Dapper expands the list for IN, so an empty list matches nothing here.
        await c.ExecuteAsync("DELETE FROM batch_lineage WHERE child_batch_id IN @outputLots", new { outputLots }, tx);
        await c.ExecuteAsync("DELETE FROM milling_outputs WHERE milling_batch_id = @id", new { id }, tx);
        await c.ExecuteAsync("DELETE FROM milling_inputs WHERE milling_batch_id = @id", new { id }, tx);
        await c.ExecuteAsync("DELETE FROM stock_batches WHERE id IN @outputLots", new { outputLots }, tx);
    }
}
