/*
 * Builds balanced double-entry vouchers for purchase bills and sales invoices inside the caller's
 * connection and transaction. PostPurchaseAsync and PostSalesAsync read the source row, joining
 * branches to get the company. They call EnsureAccountsAsync so every account they look up exists,
 * resolve account ids, and assemble debit/credit lines. They then hand off to WriteAsync, which
 * keeps one voucher per source document: it cancels the voucher unless the status is POSTED,
 * otherwise inserts or updates the header. WriteLinesAsync then checks the lines balance and
 * replaces them, throwing after the header is already written, so the caller's transaction must
 * roll back.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Domain;

namespace WeldaNor.Services.Accounts;

/// <summary>
/// Voucher engine for SQLite.
///
/// Each transacting operation writes its own balanced voucher inside the posting transaction,
/// tagged (source_doc_type, source_doc_id, voucher_type). All money is integer paise.
/// </summary>
internal static class Posting
{
    /// System accounts seeded for every company: key, name and kind.
    public static readonly (string Key, string Name, string Kind)[] SystemAccounts =
    [
        ("CASH", "Cash", "CASH"),
        ("PURCHASE", "Paddy purchase", "PURCHASE"),
        ("SALES", "Sales", "SALES"),
        ("CGST_OUT", "Output CGST", "DUTIES_TAXES"),
        ("SGST_OUT", "Output SGST", "DUTIES_TAXES"),
        ("IGST_OUT", "Output IGST", "DUTIES_TAXES"),
        ("HAMALI_RECOVERED", "Hamali recovered", "INDIRECT_INCOME"),
        ("CHARGES_RECOVERED", "Charges recovered from suppliers", "INDIRECT_INCOME"),
        ("ROUND_OFF", "Round off", "INDIRECT_EXPENSE"),
    ];

    /// Idempotent: make sure the account master holds every system key and one account per party.
    public static async Task EnsureAccountsAsync(SqliteConnection c, SqliteTransaction tx, long companyId, string now)
    {
        // Each key is inserted only when the company lacks it, so repeated calls add nothing.
        foreach (var (key, name, kind) in SystemAccounts)
            await c.ExecuteAsync("""
                INSERT INTO accounts (company_id, name, kind, system_key, created_at_utc)
                SELECT @companyId, @name, @kind, @key, @now
                WHERE NOT EXISTS (SELECT 1 FROM accounts WHERE company_id = @companyId AND system_key = @key)
                """, new { companyId, name, kind, key, now }, tx);

        // Adds a PARTY account for each of the company's parties that has none; the existence
        // check matches party_id alone, not company.
        await c.ExecuteAsync("""
            INSERT INTO accounts (company_id, name, kind, party_id, created_at_utc)
            SELECT p.company_id, p.name, 'PARTY', p.id, @now FROM parties p
            WHERE p.company_id = @companyId AND NOT EXISTS (SELECT 1 FROM accounts a WHERE a.party_id = p.id)
            """, new { companyId, now }, tx);

        // Keep party accounts' names in sync with their masters.
        await c.ExecuteAsync("""
            UPDATE accounts SET name = (SELECT name FROM parties p WHERE p.id = accounts.party_id)
            WHERE company_id = @companyId AND party_id IS NOT NULL
            """, new { companyId }, tx);
    }

    /// <summary>
    /// Callers run EnsureAccountsAsync first, so the row for the key should exist.
    /// </summary>
    public static async Task<long> SystemAccountAsync(SqliteConnection c, SqliteTransaction tx, long companyId, string key) =>
        await c.ExecuteScalarAsync<long>(
            "SELECT id FROM accounts WHERE company_id = @companyId AND system_key = @key",
            new { companyId, key }, tx);

    /// <summary>
    /// Looks up by party_id only, assuming the single account per party that EnsureAccountsAsync
    /// creates.
    /// </summary>
    public static async Task<long> PartyAccountAsync(SqliteConnection c, SqliteTransaction tx, long partyId) =>
        await c.ExecuteScalarAsync<long>("SELECT id FROM accounts WHERE party_id = @partyId",
            new { partyId }, tx);

    /// <summary>
    /// Voucher for a purchase bill:
    /// Dr Paddy purchase = amount; Cr Supplier = payable; Cr Hamali recovered / Charges recovered;
    /// Dr/Cr Round off. A bill that is not posted cancels its voucher.
    /// </summary>
    public static async Task PostPurchaseAsync(SqliteConnection c, SqliteTransaction tx, long billId,
        long? userId, string now)
    {
        // QuerySingleAsync throws unless exactly one bill matches; the branch join supplies the
        // company id.
        var bill = await c.QuerySingleAsync<(long BranchId, long CompanyId, long FyId, string No, string Date,
                long Supplier, string? Vehicle, long NetG, long RateP, long AmountP, long HamaliP,
                long ChargesP, long RoundP, long PayableP, string Status)>(
            """
            SELECT pb.branch_id, br.company_id, pb.fy_id, pb.bill_no, pb.bill_date, pb.supplier_id, pb.vehicle_number, pb.net_g, pb.rate_p,
                   pb.amount_p, pb.hamali_p, pb.other_charges_p, pb.round_off_p, pb.payable_p, pb.status
            FROM purchase_bills pb JOIN branches br ON br.id = pb.branch_id WHERE pb.id = @billId
            """, new { billId }, tx);

        // Seeding first means a newly added supplier already has an account before
        // PartyAccountAsync runs.
        await EnsureAccountsAsync(c, tx, bill.CompanyId, now);

        // Balances only when PayableP = AmountP − HamaliP − ChargesP + RoundP, e.g. 100000 − 2000
        // − 1000 + 50 = 97050.
        var lines = new List<(long Account, long Debit, long Credit)>();
        lines.Add((await SystemAccountAsync(c, tx, bill.CompanyId, "PURCHASE"), bill.AmountP, 0));
        lines.Add((await PartyAccountAsync(c, tx, bill.Supplier), 0, bill.PayableP));
        lines.Add((await SystemAccountAsync(c, tx, bill.CompanyId, "HAMALI_RECOVERED"), 0, bill.HamaliP));
        lines.Add((await SystemAccountAsync(c, tx, bill.CompanyId, "CHARGES_RECOVERED"), 0, bill.ChargesP));
        // A positive RoundP is debited and a negative one credited, e.g. −30 gives Dr 0, Cr 30.
        lines.Add((await SystemAccountAsync(c, tx, bill.CompanyId, "ROUND_OFF"),
            Math.Max(bill.RoundP, 0), Math.Max(-bill.RoundP, 0)));

        // Net weight is shown in quintals to two decimals, after the optional vehicle number.
        var narration = "Paddy bill " + bill.No
            + (bill.Vehicle == null ? "" : " · " + bill.Vehicle)
            + $" · {new Weight(bill.NetG).Quintals:0.00} qtl @ {new Money(bill.RateP)}";
        // The voucher takes the bill's number and date, and records the payable as its amount.
        await WriteAsync(c, tx, "PURCHASE", billId, "PURCHASE",
            bill.BranchId, bill.FyId, bill.No, bill.Date, bill.PayableP, narration, bill.Status, lines, userId, now);
    }

    /// <summary>
    /// Voucher for a sales invoice:
    /// Dr Customer = total; Cr Sales = taxable; Cr CGST/SGST/IGST Output; Dr/Cr Round Off.
    /// An invoice that is not posted cancels its voucher.
    /// </summary>
    public static async Task PostSalesAsync(SqliteConnection c, SqliteTransaction tx, long invoiceId,
        long? userId, string now)
    {
        // As with purchases, this throws unless exactly one invoice matches.
        var inv = await c.QuerySingleAsync<(long BranchId, long CompanyId, long FyId, string No, string Date,
                long Customer, string? Vehicle, long TaxableP, long CgstP, long SgstP, long IgstP,
                long RoundP, long TotalP, string Status)>(
            """
            SELECT si.branch_id, br.company_id, si.fy_id, si.invoice_no, si.invoice_date, si.customer_id, si.vehicle_number,
                   si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.round_off_p, si.total_p, si.status
            FROM sales_invoices si JOIN branches br ON br.id = si.branch_id WHERE si.id = @invoiceId
            """, new { invoiceId }, tx);

        await EnsureAccountsAsync(c, tx, inv.CompanyId, now);

        var lines = new List<(long Account, long Debit, long Credit)>();
        // Balances only when TotalP = TaxableP + CgstP + SgstP + IgstP + RoundP, e.g. 100000 +
        // 2500 + 2500 + 0 − 30 = 104970.
        lines.Add((await PartyAccountAsync(c, tx, inv.Customer), inv.TotalP, 0));
        lines.Add((await SystemAccountAsync(c, tx, inv.CompanyId, "SALES"), 0, inv.TaxableP));
        lines.Add((await SystemAccountAsync(c, tx, inv.CompanyId, "CGST_OUT"), 0, inv.CgstP));
        lines.Add((await SystemAccountAsync(c, tx, inv.CompanyId, "SGST_OUT"), 0, inv.SgstP));
        lines.Add((await SystemAccountAsync(c, tx, inv.CompanyId, "IGST_OUT"), 0, inv.IgstP));
        // Signs are the reverse of purchases: a positive RoundP is credited here, and −30 gives Dr
        // 30.
        lines.Add((await SystemAccountAsync(c, tx, inv.CompanyId, "ROUND_OFF"),
            Math.Max(-inv.RoundP, 0), Math.Max(inv.RoundP, 0)));

        var narration = "Sales invoice " + inv.No + (inv.Vehicle == null ? "" : " · " + inv.Vehicle);
        // The voucher records the invoice total as its amount.
        await WriteAsync(c, tx, "SALES", invoiceId, "SALES",
            inv.BranchId, inv.FyId, inv.No, inv.Date, inv.TotalP, narration, inv.Status, lines, userId, now);
    }

    /// <summary>POSTED → upsert the source's one voucher and rewrite its lines; anything else → cancel it.</summary>
    private static async Task WriteAsync(SqliteConnection c, SqliteTransaction tx,
        string sourceType, long sourceId, string voucherType, long branchId, long fyId,
        string no, string date, long amountP, string narration, string status,
        List<(long Account, long Debit, long Credit)> lines, long? userId, string now)
    {
        // Null when no voucher exists for this source type and id; at most one is assumed.
        var voucherId = await c.ExecuteScalarAsync<long?>("""
            SELECT id FROM vouchers WHERE source_doc_type = @sourceType AND source_doc_id = @sourceId
            """, new { sourceType, sourceId }, tx);

        // Any status other than exactly POSTED cancels the voucher; its lines are left in place.
        if (status != "POSTED")
        {
            // With no voucher and no POSTED status, nothing is written.
            if (voucherId is not null)
                await c.ExecuteAsync("""
                    UPDATE vouchers SET status = 'CANCELLED', modified_by = @userId, modified_at_utc = @now, row_version = row_version + 1
                    WHERE id = @id
                    """, new { id = voucherId, userId, now }, tx);
            return;
        }

        if (voucherId is null)
        {
            // RETURNING id yields the new row's id. Branch, year, number and type are set only
            // here.
            voucherId = await c.ExecuteScalarAsync<long>("""
                INSERT INTO vouchers (branch_id, fy_id, voucher_no, voucher_date, voucher_type, source_doc_type, source_doc_id, amount_p, narration, created_by, created_at_utc)
                VALUES (@branchId, @fyId, @no, @date, @voucherType, @sourceType, @sourceId, @amountP, @narration, @userId, @now) RETURNING id
                """, new { branchId, fyId, no, date, voucherType, sourceType, sourceId, amountP, narration, userId, now }, tx);
        }
        else
        {
            // Re-posting revives a cancelled voucher and bumps row_version. Branch, year, number
            // and type keep their first values.
            await c.ExecuteAsync("""
                UPDATE vouchers SET voucher_date = @date, amount_p = @amountP, narration = @narration, status = 'POSTED',
                    modified_by = @userId, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                """, new { id = voucherId, date, amountP, narration, userId, now }, tx);
        }

        // Lines are rewritten on both the insert and the update path.
        await WriteLinesAsync(c, tx, voucherId.Value, lines);
    }

    /// <summary>Refresh a voucher's line set wholesale after checking that it balances.</summary>
    public static async Task WriteLinesAsync(SqliteConnection c, SqliteTransaction tx, long voucherId,
        IEnumerable<(long Account, long Debit, long Credit)> lines)
    {
        // Zero lines are dropped, e.g. IGST 0 on an intra-state invoice, so only non-zero lines
        // are stored.
        var real = lines.Where(l => l.Debit != 0 || l.Credit != 0).ToList();
        // Checked before the delete, so existing lines survive a failure; the header has already
        // been written.
        if (real.Sum(l => l.Debit) != real.Sum(l => l.Credit))
            throw new InvalidOperationException(
                $"Voucher {voucherId} does not balance (Dr {real.Sum(l => l.Debit)} ≠ Cr {real.Sum(l => l.Credit)}).");

        // Delete-then-insert replaces the whole set, relying on the transaction to keep it atomic.
        await c.ExecuteAsync("DELETE FROM voucher_lines WHERE voucher_id = @voucherId", new { voucherId }, tx);
        foreach (var (account, debit, credit) in real)
            await c.ExecuteAsync("""
                INSERT INTO voucher_lines (voucher_id, account_id, debit_p, credit_p) VALUES (@voucherId, @account, @dr, @cr)
                """, new { voucherId, account, dr = debit, cr = credit }, tx);
    }
}
