/*
 * Keeps a company's chart of accounts, its cash and bank vouchers and the reports built from them,
 * all in SQLite through Dapper. Each write method runs inside one UnitOfWork transaction: it
 * checks a permission, validates the input, writes rows plus an audit entry, and commits last. The
 * read methods open a plain connection instead. Amounts are stored as integer paise through Money
 * and returned as rupees. Every balance is the account's opening_p plus debit minus credit over
 * the voucher_lines of POSTED vouchers, and the postings and ensured system accounts come from
 * Posting.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Accounts;

/// <summary>
/// Chart of accounts, cash/bank vouchers, the day book and each account's statement.
/// </summary>
public class AccountsService
{
    /// <summary>
    /// Injected once and shared by every method; no other mutable state is kept, so separate calls
    /// interact only through the database.
    /// </summary>
    private readonly SqliteConnectionFactory db;
    private readonly NumberingService numbering;
    private readonly AuditService audit;
    /// <summary>
    /// Consulted only by SaveCashVoucherAsync; cancelling vouchers and editing accounts do not
    /// check it.
    /// </summary>
    private readonly ILicenseGuard license;
    /// <summary>
    /// Every timestamp and the future-date check read this clock rather than the system time.
    /// </summary>
    private readonly IClock clock;

    /// <summary>
    /// View guards the lists, ledger and balances, Entry guards saving vouchers, Cancel guards
    /// cancelling, and Setup guards saving accounts. SyncAsync checks none of them.
    /// </summary>
    public const string ViewPermission = "ACCOUNTS.VIEW";
    public const string EntryPermission = "ACCOUNTS.ENTRY";
    public const string CancelPermission = "ACCOUNTS.CANCEL";
    public const string SetupPermission = "ACCOUNTS.SETUP";

    public AccountsService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit, ILicenseGuard license, IClock clock)
    {
        this.db = db;
        this.numbering = numbering;
        this.audit = audit;
        this.license = license;
        this.clock = clock;
    }

    /// <summary>
    /// Make sure every company has its system accounts, and post every posted purchase bill and
    /// sales invoice that has no voucher yet.
    /// </summary>
    public virtual async Task SyncAsync()
    {
        // Taken once, so every account and posting created in this sync shares the same timestamp.
        var now = DbFormat.Utc(clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        var companies = await c.QueryAsync<long>("SELECT id FROM companies", transaction: tx);
        // Runs for every company before any document is posted, inside the same transaction, so
        // the system accounts exist by the time the postings below run.
        foreach (var company in companies)
            await Posting.EnsureAccountsAsync(c, tx, company, now);
        // The NOT EXISTS test ignores voucher status, so a bill whose voucher was cancelled still
        // counts as posted and is skipped. Running the sync again only picks up bills that have no
        // voucher at all.
        var purchases = await c.QueryAsync<long>(
            "SELECT id FROM purchase_bills pb WHERE status = 'POSTED' " +
            "AND NOT EXISTS (SELECT 1 FROM vouchers v WHERE v.source_doc_type = 'PURCHASE' AND v.source_doc_id = pb.id)", transaction: tx);
        foreach (var id in purchases) await Posting.PostPurchaseAsync(c, tx, id, null, now);
        var sales = await c.QueryAsync<long>(
            "SELECT id FROM sales_invoices si WHERE status = 'POSTED' " +
            "AND NOT EXISTS (SELECT 1 FROM vouchers v WHERE v.source_doc_type = 'SALES' AND v.source_doc_id = si.id)", transaction: tx);
        foreach (var id in sales) await Posting.PostSalesAsync(c, tx, id, null, now);
        // Reached only after every company and document is handled; an exception from any posting
        // skips the commit.
        await uow.CommitAsync();
    }

    /// <summary>Every account of the company, with its current balance.</summary>
    public virtual async Task<IReadOnlyList<AccountInfo>> ListAccountsAsync(SessionInfo s)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var uow = await UnitOfWork.BeginAsync(db);
        // Runs inside a transaction so that a company with no system accounts yet gets them before
        // the list is read; that is why a read-only listing still commits.
        await Posting.EnsureAccountsAsync(uow.Connection, uow.Transaction, s.CompanyId, DbFormat.Utc(clock.UtcNow));
        // Sort order puts CASH first, BANK second, every other kind third and PARTY last, each
        // group by name. A cash account "Till" therefore comes before a bank "Axis", and every
        // party comes after a "Rent" account.
        var rows = await uow.Connection.QueryAsync<(long id, string name, string kind, long? partyId, string key, string? village, string? phone, long opening, long active, long rv)>(
            """
            SELECT a.id, a.name, a.kind, a.party_id, a.system_key, p.village, p.phone, a.opening_p, a.is_active, a.row_version
            FROM accounts a LEFT JOIN parties p ON p.id = a.party_id WHERE a.company_id = @CompanyId
            ORDER BY CASE a.kind WHEN 'CASH' THEN 0 WHEN 'BANK' THEN 1 WHEN 'PARTY' THEN 3 ELSE 2 END, a.name
            """, new { s.CompanyId }, uow.Transaction);
        await uow.CommitAsync();
        // The integer is_active column maps to true only when it equals 1; the opening balance
        // goes from paise to rupees.
        return rows.Select(r => new AccountInfo(r.id, r.name, r.kind, r.partyId, r.key, r.village, r.phone, new Money(r.opening).Rupees, r.active == 1, r.rv)).ToList();
    }

    /// <summary>Create a bank / other account—or change one's name, type or opening balance.</summary>
    public virtual async Task<long> SaveAccountAsync(SessionInfo s, AccountInfo a)
    {
        DocHelpers.Require(s, SetupPermission);
        if (string.IsNullOrWhiteSpace(a.Name)) throw new BusinessRuleException("Enter the account name.");
        // The kind must match one of the codes in AccountKinds.All exactly.
        if (AccountKinds.All.All(k => k.Code != a.Kind)) throw new BusinessRuleException("Select the account type.");
        // Converted before the transaction opens, so the database only sees paise.
        var opening = Money.FromRupees(a.Opening).Paise;
        var now = DbFormat.Utc(clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;

        // Only accounts without a party are compared. The match uses the trimmed name and ignores
        // case, so " bank " clashes with "Bank". The id <> @Id test keeps an account from clashing
        // with itself when it is edited; a new account has Id 0.
        var dup = await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM accounts WHERE company_id = @CompanyId AND party_id IS NULL AND name = @name COLLATE NOCASE AND id <> @Id",
            new { s.CompanyId, name = a.Name.Trim(), a.Id }, tx);
        if (dup > 0) throw new BusinessRuleException($"An account named '{a.Name.Trim()}' already exists.");

        long id = a.Id;
        if (a.Id == 0)
        {
            // Only new PARTY accounts are refused here; existing party accounts can still be
            // edited below.
            if (a.Kind == "PARTY") throw new BusinessRuleException("Party accounts are created automatically from Masters → Parties.");
            id = await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO accounts (company_id, name, kind, opening_p, is_active, created_by, created_at_utc)
                VALUES (@CompanyId, @name, @Kind, @opening, @active, @user, @now) RETURNING id
                """, new { s.CompanyId, name = a.Name.Trim(), Kind = a.Kind, opening, active = a.IsActive ? 1 : 0, user = s.UserId, now }, tx);
            await audit.WriteAsync(uow, s.UserId, "accounts", id, "INSERT", after: a);
        }
        else
        {
            // When no row matches, QuerySingleOrDefaultAsync returns the default tuple with all
            // nulls and zeros, which the next test detects.
            var row = await c.QuerySingleOrDefaultAsync<(long? partyId, string? key, long rv, long companyId)>(
                "SELECT party_id, system_key, row_version, company_id FROM accounts WHERE id = @Id", new { a.Id }, tx);
            // Because && binds tighter than ||, this fails when the row is missing or when it
            // belongs to another company.
            if (row.partyId is null && row.key is null && row.rv == 0 && row.companyId == 0 || row.companyId != s.CompanyId) throw new BusinessRuleException("Account not found.");
            // Optimistic concurrency check: the caller must send the row_version it loaded, and
            // the UPDATE below increments it.
            if (row.rv != a.RowVersion) throw new BusinessRuleException("This account was changed by someone else. Please reload and try again.");
            var protectedName = row.partyId.HasValue || row.key is not null;  // party and system accounts keep their fixed name & type
            // For party and system accounts only the opening balance and the modified columns
            // change. The submitted name, kind and active flag are dropped, even though the audit
            // below records them as submitted.
            await c.ExecuteAsync(
                $"""
                UPDATE accounts SET {(protectedName ? "" : "name = @name, kind = @Kind, is_active = @active, ")}
                 opening_p = @opening,
                    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @Id
                """, new { name = a.Name.Trim(), Kind = a.Kind, active = a.IsActive ? 1 : 0, opening, user = s.UserId, now, a.Id }, tx);
            await audit.WriteAsync(uow, s.UserId, "accounts", id, "UPDATE", after: a);
        }
        await uow.CommitAsync();
        return id;
    }

    /// <summary>Record a cash payment or receipt (debit one account, credit the other).</summary>
    public virtual async Task<long> SaveCashVoucherAsync(SessionInfo s, CashVoucherInput r)
    {
        DocHelpers.Require(s, EntryPermission);
        license.EnsureTransactionsAllowed();
        // Only these two literal types are accepted; they also choose the numbering series and the
        // debit/credit direction below.
        if (r.Type != "PAYMENT" && r.Type != "RECEIPT") throw new BusinessRuleException("Choose payment or receipt.");
        if (r.Amount <= 0) throw new BusinessRuleException("Enter the amount.");
        // Compared with the clock's Today, so a voucher dated today is allowed.
        if (r.Date > clock.Today) throw new BusinessRuleException("The date cannot be in the future.");
        // Rejects a voucher whose two sides are the same account, which would debit and credit
        // that account by the same amount.
        if (r.CashAccountId == r.PartyAccountId) throw new BusinessRuleException("Choose two different accounts.");
        var amount = Money.FromRupees(r.Amount).Paise;
        var now = DbFormat.Utc(clock.UtcNow);

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        // The cash side must exist, be active, belong to the session's company and be of kind CASH
        // or BANK. A null kind means no row was found.
        var cashOk = await c.QuerySingleOrDefaultAsync<(string kind, long companyId, long active)>(
            "SELECT kind, company_id, is_active FROM accounts WHERE id = @CashAccountId", new { r.CashAccountId }, tx);
        if (cashOk.kind is null || cashOk.companyId != s.CompanyId || cashOk.active != 1 || !(cashOk.kind == "CASH" || cashOk.kind == "BANK"))
            throw new BusinessRuleException("Select the cash or bank account.");
        // The other side may be any kind, including another cash or bank account, but it must be
        // active and belong to the same company. A missing row comes back as (0, 0).
        var otherRow = await c.QuerySingleOrDefaultAsync<(long companyId, long active)>(
            "SELECT company_id, is_active FROM accounts WHERE id = @PartyAccountId", new { r.PartyAccountId }, tx);
        if (otherRow.companyId == 0 && otherRow.active == 0 || otherRow.companyId != s.CompanyId || otherRow.active != 1)
            throw new BusinessRuleException("Select the party or account.");
        // The financial year is found from the voucher date. It drives both the number series and
        // the rule that an edit must stay in the same year.
        var (fyId, fyName) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, r.Date);
        var d = DbFormat.Date(r.Date);

        long id;
        if (r.Id == 0)
        {
            // Payments and receipts keep separate series per branch and year, with prefixes like
            // "PV/" + fyName + "/". A number is drawn only for a new voucher, so edits keep their
            // original number.
            var (typeCode, prefix) = r.Type == "PAYMENT" ? ("PAYMENT", "PV") : ("RECEIPT", "RV");
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, typeCode, $"{prefix}/{fyName}/", 5);
            var no = await numbering.NextAsync(uow, s.BranchId, fyId, typeCode);

            id = await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO vouchers (branch_id, fy_id, voucher_no, voucher_date, voucher_type, cash_account_id, party_account_id, amount_p, mode, reference, narration, created_by, created_at_utc)
                VALUES (@b, @fyId, @no, @date, @Type, @CashAccountId, @PartyAccountId, @amount, @mode, @reference, @narration, @user, @now) RETURNING id
                """,
                new
                {
                    b = s.BranchId, fyId, no, date = d, r.Type, r.CashAccountId, r.PartyAccountId, amount,
                    mode = DocHelpers.Blank(r.Mode), reference = DocHelpers.Blank(r.Reference), narration = DocHelpers.Blank(r.Narration),
                    user = s.UserId, now,
                }, tx);
            await audit.WriteAsync(uow, s.UserId, "vouchers", id, "INSERT", after: new { no, r });
        }
        else
        {
            // Vouchers are scoped by branch, not company, so a voucher from another branch of the
            // same company is reported as not found.
            var row = await c.QuerySingleOrDefaultAsync<(string type, string status, long fy, long rv, long branch, string? sourceDoc)>(
                "SELECT voucher_type, status, fy_id, row_version, branch_id, source_doc_type FROM vouchers WHERE id = @Id", new { r.Id }, tx);
            if (row.type is null && row.status is null && row.fy == 0 && row.rv == 0 && row.branch == 0 && row.sourceDoc is null || row.branch != s.BranchId)
                throw new BusinessRuleException("Voucher not found.");
            // Vouchers created from a bill or invoice carry source_doc_type and can only be
            // changed through that document.
            if (row.sourceDoc is not null) throw new BusinessRuleException("This voucher belongs to a bill / invoice. Change the bill or invoice instead.");
            if (row.status != "POSTED") throw new BusinessRuleException("A cancelled voucher cannot be edited.");
            if (row.type != r.Type) throw new BusinessRuleException("A payment cannot be changed into a receipt. Cancel it and enter a new one.");
            // fyId comes from the new date, so an edit may move the date anywhere within the
            // voucher's original year but not across years.
            if (row.fy != fyId) throw new BusinessRuleException("The date must stay in the same financial year.");
            if (row.rv != r.RowVersion) throw new BusinessRuleException("This voucher was changed by someone else. Please reload and try again.");
            id = r.Id;
            await c.ExecuteAsync(
                """
                UPDATE vouchers SET voucher_date = @date, cash_account_id = @CashAccountId, party_account_id = @PartyAccountId, amount_p = @amount, mode = @mode,
                    reference = @reference, narration = @narration, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                """,
                new
                {
                    date = d, r.CashAccountId, r.PartyAccountId, amount,
                    mode = DocHelpers.Blank(r.Mode), reference = DocHelpers.Blank(r.Reference), narration = DocHelpers.Blank(r.Narration),
                    user = s.UserId, now, id,
                }, tx);
            await audit.WriteAsync(uow, s.UserId, "vouchers", id, "UPDATE", after: r);
        }

        // Built after both branches, so an edit rewrites the postings from the new values just as
        // an insert does. For example, a 500-rupee payment is 50000 paise, giving the party a
        // 50000 debit and cash a 50000 credit, which keeps debits equal to credits.
        var lines = r.Type == "PAYMENT"
            ? new[] { (r.PartyAccountId, amount, 0L), (r.CashAccountId, 0L, amount) }          // party debited, cash credited
            : new[] { (r.CashAccountId, amount, 0L), (r.PartyAccountId, 0L, amount) };         // cash debited, party credited
        await Posting.WriteLinesAsync(c, tx, id, lines);
        await uow.CommitAsync();
        return id;
    }

    /// <summary>Cancel a cash/bank voucher.</summary>
    public virtual async Task CancelCashVoucherAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        // The same default-tuple check as in SaveCashVoucherAsync detects a missing voucher.
        var row = await c.QuerySingleOrDefaultAsync<(string status, long branch, string? sourceDoc)>(
            "SELECT status, branch_id, source_doc_type FROM vouchers WHERE id = @id", new { id }, tx);
        if (row.status is null && row.branch == 0 && row.sourceDoc is null || row.branch != s.BranchId) throw new BusinessRuleException("Voucher not found.");
        if (row.sourceDoc is not null) throw new BusinessRuleException("This voucher belongs to a bill / invoice. Cancel the bill or invoice instead.");
        if (row.status != "POSTED") throw new BusinessRuleException("This voucher is already cancelled.");
        // The voucher and its lines stay in place; the ledger and balances leave it out because
        // they read POSTED vouchers only. ListVouchersAsync does not filter on status, so it still
        // shows the cancelled voucher.
        await c.ExecuteAsync(
            "UPDATE vouchers SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, tx);
        // The reason goes both into the voucher row and into the audit entry.
        await audit.WriteAsync(uow, s.UserId, "vouchers", id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }

    /// <summary>Every voucher in a period.</summary>
    public virtual async Task<IReadOnlyList<VoucherRow>> ListVouchersAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // The other-side name comes from party_account_id when it is set. Otherwise it is the name
        // of a PARTY account found among the voucher's lines. Cancelled vouchers are included, and
        // both ends of the period are inclusive. The list is newest first.
        var rows = await conn.QueryAsync<(long id, string no, string date, string type, string status, long? cash, long? partyAccount,
            string? otherSide, long amount, string? mode, string? reference, string? narration, string? source, long rv)>(
            """
            SELECT v.id, v.voucher_no, v.voucher_date, v.voucher_type, v.status, v.cash_account_id, v.party_account_id,
                   COALESCE(pa.name, (SELECT a.name FROM voucher_lines l JOIN accounts a ON a.id = l.account_id
                                      WHERE l.voucher_id = v.id AND a.kind = 'PARTY' LIMIT 1)),
                   v.amount_p, v.mode, v.reference, v.narration, v.source_doc_type, v.row_version
            FROM vouchers v LEFT JOIN accounts pa ON pa.id = v.party_account_id
            WHERE v.branch_id = @b AND v.voucher_date BETWEEN @from AND @to ORDER BY v.voucher_date DESC, v.id DESC
            """, new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        // Amounts come back in rupees, and the source column tells the caller whether the voucher
        // came from a bill or invoice.
        return rows.Select(r => new VoucherRow(r.id, r.no, r.date, r.type, r.status, r.cash, r.partyAccount, r.otherSide,
            new Money(r.amount).Rupees, r.mode, r.reference, r.narration, r.source, r.rv)).ToList();
    }

    /// <summary>One account's statement: a running balance over the period, honouring the opening balance.</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> LedgerAsync(SessionInfo s, long accountId, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var acc = await conn.QuerySingleOrDefaultAsync<(long companyId, long opening)>(
            "SELECT company_id, opening_p FROM accounts WHERE id = @accountId", new { accountId });
        // A missing row comes back as (0, 0) and is rejected, as is an account of another company.
        if (acc.companyId == 0 && acc.opening == 0 || acc.companyId != s.CompanyId) throw new BusinessRuleException("Account not found.");
        var args = new { accountId, from = DbFormat.Date(from), to = DbFormat.Date(to) };
        // Movement on POSTED vouchers dated before the period; it is folded into the opening row
        // so the running balance starts from the right point.
        var before = await conn.ExecuteScalarAsync<long>(
            "SELECT COALESCE(SUM(l.debit_p - l.credit_p), 0) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id " +
            "WHERE l.account_id = @accountId AND v.status = 'POSTED' AND v.voucher_date < @from", args);
        // The "other" column lists the names of every other account on the same voucher, joined
        // with commas. When the narration is null, mode and reference are used instead: mode
        // "CHEQUE" with no reference gives "CHEQUE" after trimming.
        var entries = await conn.QueryAsync<(string date, string no, string type, string? other, string? narration, long debit, long credit)>(
            """
            SELECT v.voucher_date, v.voucher_no, v.voucher_type,
                   (SELECT group_concat(a.name, ', ') FROM voucher_lines o JOIN accounts a ON a.id = o.account_id WHERE o.voucher_id = v.id AND o.account_id <> l.account_id),
                   COALESCE(v.narration, TRIM(COALESCE(v.mode, '') || ' ' || COALESCE(v.reference, ''))), l.debit_p, l.credit_p
            FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
            WHERE l.account_id = @accountId AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to
            ORDER BY v.voucher_date, v.id
            """, args);
        // Positive means a debit balance. For example, opening 1000 paise plus 500 paise of
        // earlier movement gives 1500; an entry with debit 200 and credit 0 then shows 1700.
        var bal = acc.opening + before;
        // The first row always exists, even when the period has no entries. It has no date or
        // number and zero debit and credit.
        var rows = new List<LedgerRow> { new(null, "", "", "Opening balance", null, 0, 0, new Money(bal).Rupees) };
        foreach (var e in entries)
        {
            bal += e.debit - e.credit;
            rows.Add(new LedgerRow(e.date, e.no, e.type, e.other, e.narration, new Money(e.debit).Rupees, new Money(e.credit).Rupees, new Money(bal).Rupees));
        }
        return rows;
    }

    /// <summary>The non-zero balance of every account as on a date (a trial balance).</summary>
    public virtual async Task<IReadOnlyList<BalanceRow>> BalancesAsync(SessionInfo s, DateOnly asOf, bool partiesOnly = false)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // The date test is inclusive, so vouchers dated asOf count. The partiesOnly flag only adds
        // a fixed filter clause, and rows are sorted by kind code and then name, unlike
        // ListAccountsAsync.
        var rows = await conn.QueryAsync<(long id, string name, string kind, string? village, string? phone, long bal)>(
            $"""
            SELECT a.id, a.name, a.kind, p.village, p.phone,
                   a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
                                           WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOf), 0) AS bal
            FROM accounts a LEFT JOIN parties p ON p.id = a.party_id
            WHERE a.company_id = @CompanyId {(partiesOnly ? "AND a.kind = 'PARTY'" : "")}
            ORDER BY a.kind, a.name
            """, new { s.CompanyId, asOf = DbFormat.Date(asOf) });
        // Zero balances are dropped after the query, including accounts that have neither an
        // opening balance nor any movement.
        return rows.Where(r => r.bal != 0).Select(r => new BalanceRow(r.id, r.name, r.kind, r.village, r.phone, new Money(r.bal).Rupees)).ToList();
    }
}
