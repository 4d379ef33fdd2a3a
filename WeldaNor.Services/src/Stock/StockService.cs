/*
 * Reports and maintains stock for the session's branch, all held as rows in stock_movements.
 * Balances and the ledger only read and sum those rows: quantities in grams, values in paise, bags
 * as counts. Opening-stock entries write to three tables in one unit of work: the opening_stock
 * row, a stock_batches lot numbered like the entry, and exactly one 'OPENING' movement. Editing or
 * cancelling first deletes that movement, then rewrites or drops it, and checks the lot is not
 * negative before committing.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Stock;

/// <summary>Stock position, the movement ledger and opening-stock entries.</summary>
public class StockService(
    SqliteConnectionFactory db,
    NumberingService numbering,
    AuditService audit,
    ILicenseGuard license,
    IClock clock)
{
    public const string ViewPermission = "STOCK.VIEW";
    public const string OpeningPermission = "STOCK.OPENING";

    /// <summary>Current stock: per godown + item + variety, optionally broken by lot.</summary>
    public virtual async Task<IReadOnlyList<StockBalance>> BalancesAsync(SessionInfo s, bool byLot, bool includeZero = false)
    {
        DocHelpers.Require(s, ViewPermission);
        // With byLot off, the two lot columns are selected as NULL so the row shape matches the
        // tuple either way.
        var lot = byLot ? "m.batch_id, b.batch_no" : "NULL, NULL";
        // The batch id joins the grouping only in lot mode, so each lot becomes its own balance
        // row.
        var groupLot = byLot ? ", m.batch_id" : "";
        await using var conn = await db.OpenAsync();
        // The value sum adds value_p for movements that bring quantity in and subtracts it for the
        // rest. For example, 10,000 paise in, then 4,000 paise out, gives 6,000. Groups whose gram
        // total is zero are dropped unless includeZero is set.
        var rows = await conn.QueryAsync<(long GodownId, string Godown, long ItemId, string Item, long? VarietyId, string? Variety,
                                          long? BatchId, string? Batch, long Bags, long Grams, long Paise)>(
            $"""
            SELECT m.godown_id, g.name, m.item_id, i.name, m.variety_id, v.name, {lot},
                   SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g), SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END)
            FROM stock_movements m
            JOIN godowns g ON g.id = m.godown_id JOIN items i ON i.id = m.item_id
            LEFT JOIN varieties v ON v.id = m.variety_id LEFT JOIN stock_batches b ON b.id = m.batch_id
            WHERE m.branch_id = @b
            GROUP BY m.godown_id, m.item_id, m.variety_id{groupLot}
            {(includeZero ? "" : "HAVING SUM(m.qty_in_g - m.qty_out_g) <> 0")}
            ORDER BY i.name, v.name, g.name{(byLot ? ", b.batch_no" : "")}
            """, new { @b = s.BranchId });
        // The sums are converted only at the edge: grams to Weight.Kg, paise to Money.Rupees, bags
        // narrowed to int.
        return rows.Select(r => new StockBalance(r.GodownId, r.Godown, r.ItemId, r.Item, r.VarietyId, r.Variety,
            r.BatchId, r.Batch, (int)r.Bags, new Weight(r.Grams).Kg, new Money(r.Paise).Rupees)).ToList();
    }

    /// <summary>The movement ledger with an opening balance and a running balance.</summary>
    public virtual async Task<IReadOnlyList<StockLedgerRow>> LedgerAsync(
        SessionInfo s, long itemId, long? varietyId, long? godownId, long? batchId, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        var args = new
        {
            @b = s.BranchId, @itemId = itemId, @varietyId = varietyId, @godownId = godownId, @batchId = batchId,
            @from = DbFormat.Date(from), @to = DbFormat.Date(to),
        };
        // Each optional filter is disabled when its parameter is null, so a null godown covers
        // every godown. The same text feeds both queries so the opening and the rows select the
        // same movements.
        const string filter =
            """
            m.branch_id = @b AND m.item_id = @itemId
            AND (@varietyId IS NULL OR m.variety_id = @varietyId) AND (@godownId IS NULL OR m.godown_id = @godownId) AND (@batchId IS NULL OR m.batch_id = @batchId)
            """;

        await using var conn = await db.OpenAsync();
        // The opening is the net of every matching movement dated before from; COALESCE gives 0
        // when there are none.
        var opening = await conn.QuerySingleAsync<(long Grams, long Bags)>(
            $"SELECT COALESCE(SUM(m.qty_in_g - m.qty_out_g), 0), COALESCE(SUM(m.bags_in - m.bags_out), 0) FROM stock_movements m WHERE {filter} AND m.move_date < @from", args);
        // BETWEEN includes both from and to. Ordering by id after date keeps same-day movements in
        // insertion order, so the running balance is reproducible.
        var rows = await conn.QueryAsync<(string Date, string DocType, string DocNo, string Godown, string? Batch,
                                          long GramsIn, long GramsOut, long BagsIn, long BagsOut, string? Remarks)>(
            $"""
            SELECT m.move_date, m.doc_type, m.doc_no, g.name, b.batch_no, m.qty_in_g, m.qty_out_g, m.bags_in, m.bags_out, m.remarks
            FROM stock_movements m JOIN godowns g ON g.id = m.godown_id LEFT JOIN stock_batches b ON b.id = m.batch_id
            WHERE {filter} AND m.move_date BETWEEN @from AND @to ORDER BY m.move_date, m.id
            """, args);

        var list = new List<StockLedgerRow>();
        var g = opening.Grams;
        var bg = opening.Bags;
        // The first row carries the brought-forward balance under the from date, with zero in and
        // out columns.
        list.Add(new StockLedgerRow(DbFormat.Date(from), "BALANCE", "Balance b/f", "", null,
            0, 0, 0, 0, new Weight(g).Kg, (int)bg, null));
        foreach (var r in rows)
        {
            // Each row's balance is the previous one plus its net movement. For example, an
            // opening of 50,000 g, then 20,000 in and 5,000 out, shows 65,000 g.
            g += r.GramsIn - r.GramsOut;
            bg += r.BagsIn - r.BagsOut;
            list.Add(new StockLedgerRow(r.Date, r.DocType, r.DocNo, r.Godown, r.Batch,
                new Weight(r.GramsIn).Kg, new Weight(r.GramsOut).Kg, (int)r.BagsIn, (int)r.BagsOut, new Weight(g).Kg, (int)bg, r.Remarks));
        }
        return list;
    }

    // ---------- opening stock ----------

    public virtual async Task<IReadOnlyList<OpeningStockRow>> ListOpeningAsync(SessionInfo s)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // Newest entries come first; row_version is returned so an edit can send it back for the
        // concurrency check.
        var rows = await conn.QueryAsync<(long Id, string EntryNo, string Date, string Status, long GodownId, string Godown, long ItemId, string Item,
                                          long? VarietyId, string? Variety, long Bags, long Grams, long Paise, string? Remarks, long Version)>(
            """
            SELECT o.id, o.entry_no, o.entry_date, o.status, o.godown_id, g.name, o.item_id, i.name, o.variety_id, v.name,
                   o.bags, o.qty_g, o.rate_p, o.remarks, o.row_version
            FROM opening_stock o JOIN godowns g ON g.id = o.godown_id JOIN items i ON i.id = o.item_id LEFT JOIN varieties v ON v.id = o.variety_id
            WHERE o.branch_id = @b ORDER BY o.id DESC
            """, new { @b = s.BranchId });
        // rate_p is the stored rate per quintal, shown in rupees.
        return rows.Select(r => new OpeningStockRow(r.Id, r.EntryNo, r.Date, r.Status, r.GodownId, r.Godown, r.ItemId, r.Item, r.VarietyId, r.Variety,
            (int)r.Bags, new Weight(r.Grams).Kg, new Money(r.Paise).Rupees, r.Remarks, r.Version)).ToList();
    }

    public virtual async Task<long> SaveOpeningAsync(SessionInfo s, OpeningStockInput r)
    {
        DocHelpers.Require(s, OpeningPermission);
        license.EnsureTransactionsAllowed();
        // Zero or negative kg is refused, while zero bags and a zero rate are allowed; a zero rate
        // gives a zero value.
        if (r.Kg <= 0m) throw new BusinessRuleException("Enter the quantity in kg.");
        if (r.Bags < 0 || r.RatePerQtl < 0m) throw new BusinessRuleException("Bags and rate cannot be negative.");

        // Every write below shares this transaction, so nothing persists unless CommitAsync at the
        // end is reached.
        await using var uow = await UnitOfWork.BeginAsync(db);
        var (conn, tx) = (uow.Connection, uow.Transaction);
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(conn, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(conn, tx, "varieties", r.VarietyId, s, "Variety");

        var grams = Weight.FromKg(r.Kg).Grams;
        var rateP = Money.FromRupees(r.RatePerQtl).Paise;
        // The stored value is the weight priced at the per-quintal rate, kept in paise.
        var value = new Weight(grams).AmountAtRatePerQuintal(new Money(rateP)).Paise;
        var now = DbFormat.Utc(clock.UtcNow);

        long id, fyId, batchId;
        string entryNo, date;
        if (r.Id == 0)
        {
            // New entries are dated today and numbered in the series of today's fiscal year, with
            // the prefix built from that year's token.
            var today = clock.Today;
            (fyId, var token) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, "OPENING_STOCK", $"OS/{token}/");
            entryNo = await numbering.NextAsync(uow, s.BranchId, fyId, "OPENING_STOCK");
            date = DbFormat.Date(today);

            id = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO opening_stock (branch_id, fy_id, entry_no, entry_date, godown_id, item_id, variety_id, bags, qty_g, rate_p, remarks, created_by, created_at_utc)
                VALUES (@b, @fyId, @no, @date, @GodownId, @ItemId, @VarietyId, @Bags, @grams, @rateP, @remarks, @user, @now) RETURNING id
                """,
                new { @b = s.BranchId, fyId, no = entryNo, date, r.GodownId, r.ItemId, r.VarietyId, r.Bags, grams, rateP,
                      remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);

            // The lot takes the entry number as its batch number and records the entry as its
            // origin. The entry is then pointed back at the lot, so the two reference each other.
            batchId = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, created_at_utc) VALUES (@b, @no, @ItemId, @VarietyId, 'OPENING', @id, @now) RETURNING id",
                new { @b = s.BranchId, no = entryNo, r.ItemId, r.VarietyId, id, now }, tx);
            await conn.ExecuteAsync("UPDATE opening_stock SET batch_id = @batchId WHERE id = @id", new { batchId, id }, tx);

            await audit.WriteAsync(uow, s.UserId, "opening_stock", id, "INSERT", null, new { no = entryNo, r });
        }
        else
        {
            // With no row, the default tuple has a null status and FyId 0; that pair is read as
            // not found.
            var cur = (await conn.QuerySingleOrDefaultAsync<(string Status, long FyId, string EntryNo, string Date, long BatchId, long Version)>(
                "SELECT status, fy_id, entry_no, entry_date, batch_id, row_version FROM opening_stock WHERE id = @Id AND branch_id = @b",
                new { r.Id, @b = s.BranchId }, tx));
            if (cur.Status is null && cur.FyId == 0) throw new BusinessRuleException("Opening stock entry not found.");
            if (cur.Status != "POSTED") throw new BusinessRuleException("A cancelled entry cannot be edited.");
            // Optimistic concurrency: the caller must send the row_version it loaded, and the
            // update below increments it.
            if (cur.Version != r.RowVersion) throw new BusinessRuleException("This entry was changed by someone else. Please reload and try again.");
            id = r.Id;
            // The fiscal year, number, date and lot stay as first saved; only godown, item,
            // variety, bags, quantity, rate and remarks change.
            fyId = cur.FyId;
            entryNo = cur.EntryNo;
            date = cur.Date;
            batchId = cur.BatchId;

            await conn.ExecuteAsync(
                """
                UPDATE opening_stock SET godown_id = @GodownId, item_id = @ItemId, variety_id = @VarietyId, bags = @Bags, qty_g = @grams, rate_p = @rateP,
                    remarks = @remarks, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                """,
                new { r.GodownId, r.ItemId, r.VarietyId, r.Bags, grams, rateP, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now, id }, tx);
            // The lot's item and variety are kept in line with the edited entry.
            await conn.ExecuteAsync(
                "UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, batchId }, tx);
            // The old movement is removed so the single insert below replaces it rather than
            // adding a second one.
            await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'OPENING' AND doc_id = @id", new { id }, tx);
            await audit.WriteAsync(uow, s.UserId, "opening_stock", id, "UPDATE", null, r);
        }

        // Both paths end here with one incoming movement. Because qty_in_g is filled,
        // BalancesAsync adds its value_p rather than subtracting it.
        await conn.ExecuteAsync(
            """
            INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
                doc_type, doc_id, doc_no, remarks, created_by, created_at_utc)
            VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @grams, @Bags, @value, 'OPENING', @id, @no, @remarks, @user, @now)
            """,
            new { @b = s.BranchId, fyId, date, r.GodownId, r.ItemId, r.VarietyId, batchId,
                  grams, r.Bags, value, id, no = entryNo, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);
        // Runs after the new movement exists and before commit, so the lot is checked with the
        // rewritten quantity against what later documents have taken from it.
        await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [batchId]);

        await uow.CommitAsync();
        return id;
    }

    /// <summary>
    /// Cancel an opening-stock entry. Refused when the lot has since been
    /// sold, to avoid negative stock.
    /// </summary>
    public virtual async Task CancelOpeningAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, OpeningPermission);
        DocHelpers.RequireReason(reason);

        await using var uow = await UnitOfWork.BeginAsync(db);
        var (conn, tx) = (uow.Connection, uow.Transaction);

        var cur = await conn.QuerySingleOrDefaultAsync<(string Status, long BatchId)>(
            "SELECT status, batch_id FROM opening_stock WHERE id = @id AND branch_id = @b", new { id, @b = s.BranchId }, tx);
        // A missing row gives the default tuple, with a null status and BatchId 0.
        if (cur.Status is null && cur.BatchId == 0) throw new BusinessRuleException("Opening stock entry not found.");
        if (cur.Status != "POSTED") throw new BusinessRuleException("This entry is already cancelled.");

        // The movement is deleted before the lot check so the check sees the lot without its
        // opening quantity. The entry is marked cancelled only after that check returns.
        await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'OPENING' AND doc_id = @id", new { id }, tx);
        await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [cur.BatchId]);
        await conn.ExecuteAsync(
            "UPDATE opening_stock SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, tx);

        // The reason goes to the audit record as well as to the row's cancel_reason.
        await audit.WriteAsync(uow, s.UserId, "opening_stock", id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }
}
