using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Milling;

namespace WeldaNor.Services.Core;

/// <summary>
/// Small shared pieces of the document-editing services. Kept internal so each
/// service states its own rules plainly instead of going through a base class.
/// </summary>
internal static class DocHelpers
{
    public static void Require(SessionInfo s, string permission)
    {
        if (!s.Has(permission)) throw new BusinessRuleException("You do not have permission for this action.");
    }

    public static void RequireReason(string? reason)
    {
        // Blank and whitespace-only reasons fail, and so do reasons under 5 characters once
        // trimmed. Surrounding spaces don't count toward the minimum.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5)
            throw new BusinessRuleException("Enter a reason (at least 5 characters). It is saved in the audit trail.");
    }

    /// <summary>
    /// Turns empty or whitespace input into null so it is stored as NULL, not ''. Anything else is
    /// stored trimmed.
    /// </summary>
    public static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>The financial year a date falls in, or a business-rule error.</summary>
    public static async Task<(long Id, string Code)> FyForAsync(SqliteConnection c, SqliteTransaction tx, long companyId, DateOnly date)
    {
        // If two years overlap the date, QuerySingleOrDefault throws rather than picking one.
        var fy = await c.QuerySingleOrDefaultAsync<(long Id, string Code, long IsClosed)>(
            "SELECT id, code, is_closed FROM financial_years WHERE company_id = @companyId AND start_date <= @d AND end_date >= @d",
            new { companyId, d = DbFormat.Date(date) }, tx);
        // When no row matches, Dapper returns the default tuple (0, null, 0). That is the only way
        // to tell "no year" apart here.
        if (fy.Id == 0 && fy.Code == null && fy.IsClosed == 0)
            throw new BusinessRuleException($"No financial year covers {date:dd-MM-yyyy}. Add it in Company & units → Financial years.");
        // Only is_closed = 1 counts as closed.
        if (fy.IsClosed == 1) throw new BusinessRuleException($"Financial year {fy.Code} is closed.");
        return (fy.Id, fy.Code);
    }

    public static async Task CheckRefAsync(SqliteConnection c, SqliteTransaction tx, string table, long? id,
        SessionInfo s, string label)
    {
        // A null id is an optional reference left empty, so it passes unchecked.
        if (id is null) return;
        // Godowns, machines and shifts belong to a branch, and every other table to a company. The
        // table name is spliced into the SQL, so it must be a fixed table name that has is_active.
        var scopeCol = table is "godowns" or "machines" or "shifts" ? "branch_id = @BranchId" : "company_id = @CompanyId";
        var active = await c.ExecuteScalarAsync<long?>(
            $"SELECT is_active FROM {table} WHERE id = @id AND {scopeCol}",
            new { id, s.BranchId, s.CompanyId }, tx);
        // A missing row, a row in another branch or company, and an inactive row all give null or
        // 0 and fail alike.
        if (active != 1) throw new BusinessRuleException($"{label}: the selected record was not found or is inactive.");
    }

    /// <summary>
    /// FIFO issue: take the quantity out of stock_movements lots (oldest first)
    /// and write one issue movement per lot. Throws if there isn't enough stock.
    /// Returns the (batch, qty) pairs taken, for lineage etc.
    /// </summary>
    public static async Task<IReadOnlyList<(long BatchId, long Qty)>> IssueFifoAsync(
        SqliteConnection c, SqliteTransaction tx,
        long branchId, long fyId, string date, long godownId, long itemId, long? varietyId,
        long qtyG, int bags, string docType, long docId, string docNo, long? userId, string now,
        string messagePrefix = "")
    {
        // Lot balances in the godown.
        // The lot matches on the item + variety + godown, with no lower date limit -
        // a purchase entered after a sale (common when catching up) should still count.
        var lots = (await c.QueryAsync<(long BatchId, long Bal, long InQty, long InValue)>(
            """
            SELECT m.batch_id, SUM(m.qty_in_g - m.qty_out_g) AS bal,
                   (SELECT COALESCE(SUM(qty_in_g), 0) FROM stock_movements WHERE batch_id = m.batch_id AND qty_in_g > 0),
                   (SELECT COALESCE(SUM(value_p), 0) FROM stock_movements WHERE batch_id = m.batch_id AND qty_in_g > 0)
            FROM stock_movements m
            WHERE m.branch_id = @branchId AND m.item_id = @itemId AND m.godown_id = @godownId AND m.batch_id IS NOT NULL
              AND m.variety_id IS @varietyId
            GROUP BY m.batch_id HAVING bal > 0 ORDER BY m.batch_id
            """, new { branchId, itemId, godownId, varietyId }, tx)).ToList();
        var available = lots.Sum(x => x.Bal);
        // Checked before any insert, so a shortfall writes nothing.
        if (available < qtyG)
        {
            var itemName = await c.ExecuteScalarAsync<string>("SELECT name FROM items WHERE id = @itemId", new { itemId }, tx);
            throw new BusinessRuleException($"{messagePrefix}only {new Weight(available)} of {itemName} in stock in this godown; {new Weight(qtyG)} entered.");
        }

        var takes = new List<(long BatchId, long Qty, long Value)>();
        var left = qtyG;
        foreach (var lot in lots)
        {
            if (left == 0) break;
            // Lots with balances 30 kg and 50 kg, issuing 60 kg, give takes of 30 kg and 30 kg. A
            // lot received as 100 kg worth 2,500 rupees values a 30 kg take at 75,000 paise.
            var take = Math.Min(left, lot.Bal);
            // Value parked against each lot is proportional to what goes out of it (in paise).
            takes.Add((lot.BatchId, take, lot.InQty == 0 ? 0 : (long)Math.Round((decimal)take * lot.InValue / lot.InQty, MidpointRounding.AwayFromZero)));
            left -= take;
        }
        // Bags are shared out over the takes by weight, one share per take, indexed alongside it.
        var bagShares = Milling.MillingCalc.SplitByWeight(bags, takes.Select(a => a.Qty).ToList());
        for (var t = 0; t < takes.Count; t++)
            await c.ExecuteAsync(
                """
                INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,
                    doc_type, doc_id, doc_no, created_by, created_at_utc)
                VALUES (@branchId, @fyId, @date, @godownId, @itemId, @varietyId, @BatchId, @G, @bags, @Value, @docType, @docId, @docNo, @userId, @now)
                """,
                new { branchId, fyId, date, godownId, itemId, varietyId, takes[t].BatchId, G = takes[t].Qty, bags = bagShares[t], Value = takes[t].Value, docType, docId, docNo, userId, now }, tx);
        // Values are dropped from the result. Callers get batch and quantity only.
        return takes.Select(e => (e.BatchId, e.Qty)).ToList();
    }

    /// <summary>Throws if any of these lots ended up holding a negative balance
    /// anywhere - that happens when a change removes a receipt that a later
    /// issue had already drawn from. Reverse the later entries first.</summary>
    public static async Task EnsureLotsNotNegativeAsync(SqliteConnection c, SqliteTransaction tx, System.Collections.Generic.IEnumerable<long> batchIds)
    {
        // Distinct keeps a lot listed twice from being queried twice.
        foreach (var id in batchIds.Distinct())
        {
            // Balances are summed per godown, so a lot below zero in one godown fails even if its
            // total is positive. Only the first negative godown is reported.
            var neg = await c.QueryFirstOrDefaultAsync<(string? BatchNo, string? Godown, long Bal)>(
                """
                SELECT b.batch_no, g.name, SUM(m.qty_in_g - m.qty_out_g) AS bal
                FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN godowns g ON g.id = m.godown_id
                WHERE m.batch_id = @batchId GROUP BY m.godown_id HAVING bal < 0
                """, new { batchId = id }, tx);
            // No negative godown gives the default tuple (null, null, 0).
            if (neg.BatchNo is not null || neg.Godown is not null || neg.Bal != 0)
                throw new BusinessRuleException($"Lot {neg.BatchNo} in {neg.Godown} has already been used (milled, sold or moved). " +
                                                $"This change would make its stock {new Weight(neg.Bal)}. Reverse the later entries first.");
        }
    }
}
