/*
 * Sells stock against outward dispatch weighments and records each sale as a GST invoice in
 * integer paise. ListPendingDispatchesAsync and SaleableStockAsync feed the entry screen, and
 * QuoteAsync previews the numbers. SaveAsync validates the input and computes through SalesCalc
 * before it writes anything. Inside one transaction it then writes the header and lines, draws the
 * quantities FIFO off the stock lots and posts to the accounts. CancelAsync flips an invoice to
 * CANCELLED and removes its stock movements, and LoadAsync is the single reader that builds the
 * returned SalesInvoice for every read and write path.
 */
using System.Data;
using System.Data.Common;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Core;
using WeldaNor.Data;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Weighing;
using Dapper;
using Microsoft.Data.Sqlite;
using static WeldaNor.Services.Core.DocHelpers;

namespace WeldaNor.Services.Sales;

/// <summary>
/// Sales (dispatch) invoice. <b>One invoice per weighment of category 'Outward — sales /
/// dispatch'</b>. A weighment is invoiced at most once (POSTED); a completed dispatch stays
/// pickable until it is invoiced, so invoicing can happen later.
/// <para>
/// Money: everything below is integer paise; GST by the line's item tax, split by the
/// buyer's state (intra → CGST+SGST, inter → IGST); the invoice totals come from
/// <see cref="SalesCalc"/>. Stock: posting draws every line off the FIFO lots.
/// </para>
/// </summary>
public class SalesService
{
    /// <summary>
    /// Reads open a fresh connection from this factory for each call, while writes go through a
    /// UnitOfWork built on it so that every step shares one transaction.
    /// </summary>
    private readonly SqliteConnectionFactory db;

    /// <summary>
    /// Hands out invoice numbers per branch, financial year and document type, inside the caller's
    /// unit of work.
    /// </summary>
    private readonly NumberingService numbering;

    private readonly AuditService audit;

    private readonly ILicenseGuard license;

    /// <summary>
    /// Supplies both the invoice date (Today) and the UTC audit timestamps, so tests can fix the
    /// time.
    /// </summary>
    private readonly IClock clock;

    public const string ViewPermission = "SALES.VIEW";

    public const string CreatePermission = "SALES.CREATE";

    public const string CancelPermission = "SALES.CANCEL";

    /// <summary>
    /// Used both as the numbering series key and as the doc_type of stock movements. The SQL in
    /// this class also spells out 'SALES' literally, so the two must stay the same.
    /// </summary>
    private const string DocType = "SALES";

    public SalesService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit, ILicenseGuard license, IClock clock)
    {
        this.db = db;
        this.numbering = numbering;
        this.audit = audit;
        this.license = license;
        this.clock = clock;
    }

    /// <summary>The queue. Every completed dispatch weighment with no POSTED invoice —
    /// never invoiced, or its only invoice was cancelled (which frees it).</summary>
    public virtual async Task<IReadOnlyList<PendingDispatch>> ListPendingDispatchesAsync(SessionInfo s)
    {
        // No permission check is made here, and the connection is disposed when the method
        // returns.
        await using SqliteConnection conn = await db.OpenAsync();
        // The query keeps only completed, non-cancelled OUTWARD_SALES gate entries of this branch.
        // NOT EXISTS looks only at POSTED invoices, so a weighment whose invoices were all
        // cancelled shows up again. The LEFT JOIN keeps weighments whose gate entry has no party,
        // which gives a null PartyName.
        IEnumerable<(long Id, string Slip, long GateId, string Vehicle, string Date, long? PartyId,
            string? PartyName, long? ItemId, long? VarietyId, long? Bags, long NetG)> rows =
            await conn.QueryAsync<(
                long Id, string Slip, long GateId, string Vehicle, string Date, long? PartyId, string? PartyName,
                long? ItemId, long? VarietyId, long? Bags, long NetG)>(
                @"SELECT w.id, w.slip_no, g.id, g.vehicle_number, w.business_date, g.party_id, p.name, g.item_id, g.variety_id, g.bags, w.net_g
FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id
WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = 'OUTWARD_SALES' AND g.status <> 'CANCELLED'
  AND NOT EXISTS (SELECT 1 FROM sales_invoices si WHERE si.weighment_id = w.id AND si.status = 'POSTED')
ORDER BY w.id",
                new { b = s.BranchId });
        // Nullable bag counts stay null, and the net weight goes from stored grams to kilograms
        // through Weight.
        return rows.Select(r => new PendingDispatch(r.Id, r.Slip, r.GateId, r.Vehicle, r.Date, r.PartyId, r.PartyName, r.ItemId,
            r.VarietyId, r.Bags is null ? null : (int)r.Bags, new Weight(r.NetG).Kg)).ToList();
    }

    /// <summary>The sellable pool: every (item, variety, godown) with a positive balance,
    /// leaving out the stock movements of the invoice being edited (`editingId`).</summary>
    public virtual async Task<IReadOnlyList<SaleableStock>> SaleableStockAsync(SessionInfo s, long editingId = 0)
    {
        await using SqliteConnection conn = await db.OpenAsync();
        // The balance is the sum of in minus out over all movements per item, variety and godown.
        // The edited invoice's own SALES movements are left out, so the quantity it already draws
        // counts as available again. HAVING filters on grams only, so a group can pass with a bag
        // sum of zero or below.
        IEnumerable<(long ItemId, string Item, long? VarietyId, string? Variety, long GodownId, string Godown, long Bags, long Bal)> rows =
            await conn.QueryAsync<(long ItemId, string Item, long? VarietyId, string? Variety, long GodownId, string Godown, long Bags, long Bal)>(
                @"SELECT m.item_id, i.name, m.variety_id, v.name, m.godown_id, g.name, SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal
FROM stock_movements m JOIN items i ON i.id = m.item_id JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id
WHERE m.branch_id = @b AND NOT (m.doc_type = 'SALES' AND m.doc_id = @editingId)
GROUP BY m.item_id, m.variety_id, m.godown_id HAVING bal > 0
ORDER BY i.name, v.name, g.name",
                new { b = s.BranchId, editingId });
        // The bag balance is clamped at zero. For example, bags summing to -2 with 500 kg left
        // shows 0 bags and 500 kg.
        return rows.Select(r => new SaleableStock(r.ItemId, r.Item, r.VarietyId, r.Variety, r.GodownId, r.Godown, (int)Math.Max(0, r.Bags), new Weight(r.Bal).Kg)).ToList();
    }

    /// <summary>Invoices of a date range, newest first.</summary>
    public virtual async Task<IReadOnlyList<SalesInvoice>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        Require(s, ViewPermission);
        await using SqliteConnection conn = await db.OpenAsync();
        // BETWEEN includes both end dates. Only ids are fetched here, and each invoice is then
        // built by LoadAsync, which costs one header query and one lines query per invoice on the
        // same connection.
        IEnumerable<long> ids = await conn.QueryAsync<long>(
            "SELECT id FROM sales_invoices WHERE branch_id = @b AND invoice_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        List<SalesInvoice> list = new();
        foreach (long id in ids)
        {
            list.Add(await LoadAsync(conn, null, id));
        }
        return list;
    }

    public virtual async Task<SalesInvoice?> GetAsync(SessionInfo s, long id)
    {
        Require(s, ViewPermission);
        await using SqliteConnection conn = await db.OpenAsync();
        // A missing id gives a null branch, which never equals the session branch. So an unknown
        // invoice and another branch's invoice both come back as null.
        long? branch = await conn.ExecuteScalarAsync<long?>("SELECT branch_id FROM sales_invoices WHERE id = @id", new { id });
        return branch != s.BranchId ? null : await LoadAsync(conn, null, id);
    }

    /// <summary>
    /// The optional transaction lets SaveAsync read uncommitted rows, such as the before-image for
    /// the audit, through the same connection.
    /// </summary>
    private static async Task<SalesInvoice> LoadAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        var h = await c.QuerySingleOrDefaultAsync<(long Id, string InvoiceNo, string InvoiceDate, string Status, long CustomerId, string? Party, string? Address,
            string? Village, string? District, string? Gstin, string? PlaceOfSupply, long InterState, long? WeighmentId, string? WeighmentSlip, string? Vehicle,
            long TaxableP, long CgstP, long SgstP, long IgstP, long RoundOffP, long TotalP, string? Remarks, string? Cancel, long RowVersion)>(
            @"SELECT si.id, si.invoice_no, si.invoice_date, si.status, si.customer_id, p.name, p.address, p.village, p.district, si.customer_gstin, si.place_of_supply,
       si.inter_state, si.weighment_id, w.slip_no, si.vehicle_number, si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.round_off_p, si.total_p,
       si.remarks, si.cancel_reason, si.row_version
FROM sales_invoices si JOIN parties p ON p.id = si.customer_id LEFT JOIN weighments w ON w.id = si.weighment_id WHERE si.id = @id", new { id }, transaction: tx);
        // A default tuple means no row matched. The method then returns null despite its
        // non-nullable return type, and callers that know the row exists apply the null-forgiving
        // operator.
        if (h.Equals(default))
        {
            return null!;
        }
        // group_concat lists the batch numbers each line drew, separated by ", ". The value is
        // null for a line with no rows in sales_line_lots.
        IEnumerable<(long LineNo, long ItemId, string Item, long? VarietyId, string? Variety, long GodownId, string Godown, string? Hsn, long Bags, long G, long Rate, long Taxable, long Bp, long Cgst, long Sgst, long Igst, string? Lots)> lines = await c.QueryAsync<(long, long, string, long?, string?, long, string, string?, long, long, long, long, long, long, long, long, string?)>(
            @"SELECT l.line_no, l.item_id, i.name, l.variety_id, v.name, l.godown_id, g.name, l.hsn_code, l.bags, l.qty_g, l.rate_p, l.taxable_p, l.gst_rate_bp,
       l.cgst_p, l.sgst_p, l.igst_p,
       (SELECT group_concat(b.batch_no, ', ') FROM sales_line_lots sl JOIN stock_batches b ON b.id = sl.batch_id WHERE sl.line_id = l.id)
FROM sales_invoice_lines l JOIN items i ON i.id = l.item_id JOIN godowns g ON g.id = l.godown_id LEFT JOIN varieties v ON v.id = l.variety_id
WHERE l.invoice_id = @id ORDER BY l.line_no", new { id }, transaction: tx);
        // The address joins only the non-blank parts, so parts "A", blank and "C" give "A, C", and
        // all-blank parts give null. inter_state is stored as an integer, and only 1 reads as
        // true.
        return new SalesInvoice(h.Id, h.InvoiceNo, h.InvoiceDate, h.Status, h.CustomerId, h.Party,
            string.Join(", ", new[] { h.Address, h.Village, h.District }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } p ? p : null,
            h.Gstin, h.PlaceOfSupply, h.InterState == 1, h.WeighmentId, h.WeighmentSlip, h.Vehicle,
            h.TaxableP, h.CgstP, h.SgstP, h.IgstP, h.RoundOffP, h.TotalP, h.Remarks, h.Cancel, h.RowVersion,
            lines.Select(l => new SalesLineRow((int)l.LineNo, l.ItemId, l.Item, l.VarietyId, l.Variety, l.GodownId, l.Godown, l.Hsn,
                (int)l.Bags, l.G, l.Rate, l.Taxable, (int)l.Bp, l.Cgst, l.Sgst, l.Igst, l.Lots)).ToList());
    }

    /// <summary>Computes an invoice's numbers without saving, by the same calculation as
    /// <see cref="SaveAsync"/>. The seller company's state against the buyer's state
    /// decides intra vs inter.</summary>
    public virtual async Task<(bool InterState, string? PlaceOfSupply, SalesCalcResult Calc)> QuoteAsync(
        SessionInfo s, long customerId, IReadOnlyList<SalesLineInput> lines)
    {
        // The logic matches SaveAsync but runs without a transaction and writes nothing. It
        // performs no permission or licence check.
        await using SqliteConnection c = await db.OpenAsync();
        (string? SellerState, string? SellerGstin) = await c.QuerySingleAsync<(string?, string?)>("SELECT state_code, gstin FROM companies WHERE id = @CompanyId", new { s.CompanyId });
        (string? BuyerState, string? BuyerGstin) = await c.QuerySingleOrDefaultAsync<(string?, string?)>("SELECT state_code, gstin FROM parties WHERE id = @customerId", new { customerId });
        string? seller = SalesCalc.StateOf(SellerState, SellerGstin);
        // An unknown customer yields (null, null) from QuerySingleOrDefault, and a buyer with no
        // resolvable state falls back to the seller's state. Either way the quote comes out
        // intra-state.
        string? buyerState = SalesCalc.StateOf(BuyerState, BuyerGstin) ?? seller;
        // Inter-state needs both states known and different. For example, seller "27" against
        // buyer "29" is inter, while a null seller state always gives intra.
        bool inter = seller is not null && buyerState is not null && seller != buyerState;
        List<(long Qg, long Rate, int Bp)> info = new();
        foreach (SalesLineInput l in lines)
        {
            // An item without a tax, or an unknown item, gives a null rate, which becomes 0 basis
            // points.
            long? bp = await c.ExecuteScalarAsync<long?>(
                "SELECT t.gst_rate_bp FROM items i LEFT JOIN taxes t ON t.id = i.tax_id WHERE i.id = @ItemId", new { l.ItemId });
            // Kilograms become grams and the rupee rate becomes paise with the same conversions
            // SaveAsync uses, so a quote and the saved invoice agree.
            info.Add((Weight.FromKg(l.Kg).Grams, Money.FromRupees(l.RatePerQtl).Paise, (int)(bp ?? 0)));
        }
        return (inter, buyerState, SalesCalc.Compute(info, inter));
    }

    /// <summary>Saves a new invoice (<c>r.Id == 0</c>) or edits an existing one's header and
    /// lines. An edit removes the old lines, lots and stock movements and draws afresh.</summary>
    public virtual async Task<SalesInvoice> SaveAsync(SessionInfo s, SalesInvoiceInput r)
    {
        // Permission, licence and line-shape checks run before any transaction opens. Zero bags
        // pass; only negative bags are refused.
        Require(s, CreatePermission);
        license.EnsureTransactionsAllowed();
        if (r.Lines.Count == 0)
        {
            throw new BusinessRuleException("Add at least one item to the invoice.");
        }
        if (r.Lines.Any(l => l.Bags < 0))
        {
            throw new BusinessRuleException("Bags cannot be negative.");
        }
        // The unit is disposed in the finally block whether or not CommitAsync was reached.
        UnitOfWork unit = await UnitOfWork.BeginAsync(db);
        try
        {
            SqliteConnection c = unit.Connection;
            SqliteTransaction? tx = unit.Transaction;
            await CheckRefAsync(c, tx, "parties", r.CustomerId, s, "Customer");

            (string Status, long FyId, string InvoiceNo, string InvoiceDate, long Rv, long Branch, long? WeighmentId) cur = default;
            // For a new invoice cur stays default. On an edit, the row must exist in this branch,
            // still be POSTED and carry the row version the caller loaded.
            if (r.Id != 0)
            {
                cur = await c.QuerySingleOrDefaultAsync<(string, long, string, string, long, long, long?)>(
                    "SELECT status, fy_id, invoice_no, invoice_date, row_version, branch_id, weighment_id FROM sales_invoices WHERE id = @Id", new { r.Id }, transaction: tx);
                if (cur.Equals(default) || cur.Branch != s.BranchId)
                {
                    throw new BusinessRuleException("Invoice not found.");
                }
                if (cur.Status != "POSTED")
                {
                    throw new BusinessRuleException("A cancelled invoice cannot be edited.");
                }
                // Every update and cancel bumps row_version, so an edit started from a stale copy
                // fails here and does not overwrite a newer change.
                if (cur.Rv != r.RowVersion)
                {
                    throw new BusinessRuleException("This invoice was changed by someone else. Please reload and try again.");
                }
                // The dispatch cannot move between two different weighments on an edit.
                if (cur.WeighmentId != r.WeighmentId)
                {
                    throw new BusinessRuleException("The weighment of a saved invoice cannot be changed. Cancel it and make a new one.");
                }
            }

            // The typed vehicle number, normalised; a dispatch weighment's gate entry overrides it.
            long? gateEntryId = null;
            // The typed vehicle number is normalised. A non-blank value is kept only when no
            // weighment is given, because the gate entry's vehicle replaces it below.
            string? vehicle = Blank(r.VehicleNumber) is { } pv ? GateWeighmentService.NormaliseVehicle(pv) : null;
            if (r.WeighmentId is { } wid)
            {
                (string Status, long GateId, string Purpose, string Vehicle, long Branch) wt = await c.QuerySingleOrDefaultAsync<(string, long, string, string, long)>(
                    "SELECT w.status, g.id, g.purpose, g.vehicle_number, w.branch_id FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @wid", new { wid }, transaction: tx);
                if (wt.Equals(default) || wt.Branch != s.BranchId)
                {
                    throw new BusinessRuleException("Weighment not found.");
                }
                if (wt.Status != "COMPLETED")
                {
                    throw new BusinessRuleException("The dispatch weighment is not completed.");
                }
                if (wt.Purpose != "OUTWARD_SALES")
                {
                    throw new BusinessRuleException("Only 'Outward — sales / dispatch' weighments can be invoiced.");
                }
                // `id <> @Id` keeps an edit from colliding with its own row. For a new invoice Id
                // is 0, so any POSTED invoice on this weighment blocks the save.
                string? taken = await c.ExecuteScalarAsync<string>(
                    "SELECT invoice_no FROM sales_invoices WHERE weighment_id = @wid AND status = 'POSTED' AND id <> @Id", new { wid, r.Id }, transaction: tx);
                if (taken is not null)
                {
                    throw new BusinessRuleException("This weighment is already invoiced in " + taken + ".");
                }
                // The gate entry id is only written on insert. The UPDATE for an edit does not
                // touch gate_entry_id or weighment_id.
                gateEntryId = wt.GateId;
                vehicle = wt.Vehicle;
            }

            // The place of supply: the buyer's state, or the seller company's state when the buyer has none.
            (string? SellerState, string? SellerGstin) = await c.QuerySingleAsync<(string?, string?)>("SELECT state_code, gstin FROM companies WHERE id = @CompanyId", new { s.CompanyId }, transaction: tx);
            (string? BuyerState, string? BuyerGstin) = await c.QuerySingleAsync<(string?, string?)>("SELECT state_code, gstin FROM parties WHERE id = @CustomerId", new { r.CustomerId }, transaction: tx);
            string? seller = SalesCalc.StateOf(SellerState, SellerGstin);
            // The place of supply is the buyer's state code, or the seller's when the buyer has
            // none, so a missing buyer state always gives intra-state tax.
            string? pos = SalesCalc.StateOf(BuyerState, BuyerGstin) ?? seller;
            bool inter = seller is not null && pos is not null && seller != pos;

            // Per-line validation + the pure number work, BEFORE anything is written.
            List<(string? Hsn, int BasisPoints, long QtyG, long RateP)> numeric = new();
            foreach (SalesLineInput l in r.Lines)
            {
                await CheckRefAsync(c, tx, "items", l.ItemId, s, "Item");
                await CheckRefAsync(c, tx, "varieties", l.VarietyId, s, "Variety");
                await CheckRefAsync(c, tx, "godowns", l.GodownId, s, "Godown");
                (string? Hsn, long? Bp) = await c.QuerySingleAsync<(string?, long?)>(
                    "SELECT i.hsn_code, t.gst_rate_bp FROM items i LEFT JOIN taxes t ON t.id = i.tax_id WHERE i.id = @ItemId",
                    new { l.ItemId }, transaction: tx);
                numeric.Add((Hsn, (int)(Bp ?? 0), Weight.FromKg(l.Kg).Grams, Money.FromRupees(l.RatePerQtl).Paise));
            }
            // SalesCalc gets only quantity, rate and basis points. The HSN code travels separately
            // in numeric and is stored on the line as looked up now.
            SalesCalcResult calc = SalesCalc.Compute(
                numeric.Select(x => (x.QtyG, x.RateP, x.BasisPoints)).ToList(), inter);

            // One timestamp is reused for the header, the stock movements and the accounts
            // posting, so all rows of this save carry the same time.
            string nowUtc = DbFormat.Utc(clock.UtcNow);
            // The shared header values feed both the INSERT and the UPDATE parameter objects.
            var header = (
                CustomerId: r.CustomerId,
                gstin: Blank(BuyerGstin),
                pos,
                inter: inter ? 1 : 0,
                gateEntryId,
                r.WeighmentId,
                vehicle,
                calc.TaxableP, calc.CgstP, calc.SgstP, calc.IgstP, calc.RoundOffP, calc.TotalP,
                remarks: Blank(r.Remarks),
                user: s.UserId,
                now: nowUtc);

            long invoiceId;
            long fyId;
            string invoiceNo;
            string date;
            // A new invoice is always dated clock.Today, and its financial year comes from that
            // date. The series "SI/" plus the year label is ensured before NextAsync takes a
            // number, and both calls run inside this unit.
            if (r.Id == 0)
            {
                DateOnly today = clock.Today;
                (long FyId, string FyLabel) fy = await FyForAsync(c, tx, s.CompanyId, today);
                fyId = fy.FyId;
                string fyLabel = fy.FyLabel;
                await numbering.EnsureSeriesAsync(unit, s.BranchId, fyId, DocType, "SI/" + fyLabel + "/", 5);
                invoiceNo = await numbering.NextAsync(unit, s.BranchId, fyId, DocType);
                date = DbFormat.Date(today);
                invoiceId = await c.ExecuteScalarAsync<long>(
                    @"INSERT INTO sales_invoices (branch_id, fy_id, invoice_no, invoice_date, customer_id, customer_gstin, place_of_supply, inter_state,
    gate_entry_id, weighment_id, vehicle_number, taxable_p, cgst_p, sgst_p, igst_p, round_off_p, total_p, remarks, created_by, created_at_utc)
VALUES (@b, @fyId, @no, @date, @CustomerId, @gstin, @pos, @inter, @gateEntryId, @WeighmentId, @vehicle,
    @TaxableP, @CgstP, @SgstP, @IgstP, @RoundOffP, @TotalP, @remarks, @user, @now) RETURNING id",
                    new
                    {
                        b = s.BranchId,
                        fyId,
                        no = invoiceNo,
                        date,
                        header.CustomerId,
                        header.gstin,
                        header.pos,
                        header.inter,
                        header.gateEntryId,
                        header.WeighmentId,
                        header.vehicle,
                        header.TaxableP,
                        header.CgstP,
                        header.SgstP,
                        header.IgstP,
                        header.RoundOffP,
                        header.TotalP,
                        header.remarks,
                        header.user,
                        header.now,
                    }, transaction: tx);
                // The audit stores the whole input and the computed total, with no before-image
                // because the invoice is new.
                await audit.WriteAsync(unit, s.UserId, "sales_invoices", invoiceId, "INSERT", null, new { invoiceNo, r, calc.TotalP }, null);
            }
            else
            {
                // An edit keeps the original number, financial year and date. The before snapshot
                // is read inside the transaction, before the deletes, for the UPDATE audit entry.
                invoiceId = r.Id;
                fyId = cur.FyId;
                invoiceNo = cur.InvoiceNo;
                date = cur.InvoiceDate;
                SalesInvoice before = (await LoadAsync(c, tx, invoiceId))!;
                // Deletion goes movements first, then lot links, then lines. The lot delete finds
                // its rows through the lines, so the lines must still exist when it runs.
                await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'SALES' AND doc_id = @id", new { id = invoiceId }, transaction: tx);
                await c.ExecuteAsync(
                    "DELETE FROM sales_line_lots WHERE line_id IN (SELECT id FROM sales_invoice_lines WHERE invoice_id = @id)", new { id = invoiceId }, transaction: tx);
                await c.ExecuteAsync("DELETE FROM sales_invoice_lines WHERE invoice_id = @id", new { id = invoiceId }, transaction: tx);
                await c.ExecuteAsync(
                    @"UPDATE sales_invoices SET customer_id = @CustomerId, customer_gstin = @gstin, place_of_supply = @pos, inter_state = @inter, vehicle_number = @vehicle,
    taxable_p = @TaxableP, cgst_p = @CgstP, sgst_p = @SgstP, igst_p = @IgstP, round_off_p = @RoundOffP, total_p = @TotalP, remarks = @remarks,
    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                    new
                    {
                        header.CustomerId,
                        header.gstin,
                        header.pos,
                        header.inter,
                        header.vehicle,
                        header.TaxableP,
                        header.CgstP,
                        header.SgstP,
                        header.IgstP,
                        header.RoundOffP,
                        header.TotalP,
                        header.remarks,
                        header.user,
                        header.now,
                        id = invoiceId,
                    }, transaction: tx);
                await audit.WriteAsync(unit, s.UserId, "sales_invoices", invoiceId, "UPDATE", before, new { r, calc.TotalP }, null);
            }

            // Lines are renumbered from 1 in input order on every save, because an edit has just
            // deleted the old ones.
            for (int i = 0; i < r.Lines.Count; i++)
            {
                SalesLineInput l = r.Lines[i];
                (string? Hsn, int BasisPoints, long QtyG, long RateP) n = numeric[i];
                SalesLineCalc lineCalc = calc.Lines[i];
                long lineId = await c.ExecuteScalarAsync<long>(
                    @"INSERT INTO sales_invoice_lines (invoice_id, line_no, item_id, variety_id, godown_id, hsn_code, bags, qty_g, rate_p, taxable_p, gst_rate_bp, cgst_p, sgst_p, igst_p)
VALUES (@id, @lineNo, @ItemId, @VarietyId, @GodownId, @hsn, @Bags, @qtyG, @rateP, @TaxableP, @bp, @CgstP, @SgstP, @IgstP) RETURNING id",
                    new
                    {
                        id = invoiceId,
                        lineNo = i + 1,
                        l.ItemId,
                        l.VarietyId,
                        l.GodownId,
                        hsn = n.Hsn,
                        l.Bags,
                        qtyG = n.QtyG,
                        rateP = n.RateP,
                        TaxableP = lineCalc.TaxableP,
                        bp = n.BasisPoints,
                        CgstP = lineCalc.CgstP,
                        SgstP = lineCalc.SgstP,
                        IgstP = lineCalc.IgstP,
                    }, transaction: tx);
                // Draw the line's quantity off the stock lots, FIFO.
                IReadOnlyList<(long BatchId, long G)> lots = await DocHelpers.IssueFifoAsync(c, tx, s.BranchId, fyId, date, l.GodownId,
                    l.ItemId, l.VarietyId, n.QtyG, l.Bags, DocType, invoiceId, invoiceNo, s.UserId, nowUtc, $"Line {i + 1}: ");
                foreach ((long BatchId, long G) in lots)
                {
                    await c.ExecuteAsync(
                        "INSERT INTO sales_line_lots (line_id, batch_id, qty_g) VALUES (@lineId, @batchId, @g)", new { lineId, batchId = BatchId, g = G }, transaction: tx);
                }
            }

            // Accounts posting runs inside the same transaction after all lines and movements
            // exist, and the commit comes only after it succeeds.
            await Accounts.Posting.PostSalesAsync(c, tx, invoiceId, s.UserId, nowUtc);
            await unit.CommitAsync();

            // The result is read back on a new connection after commit, so it shows the committed
            // state, including the incremented row version.
            await using SqliteConnection reader = await db.OpenAsync();
            return (await LoadAsync(reader, null, invoiceId))!;
        }
        finally
        {
            await unit.DisposeAsync();
        }
    }

    /// <summary>Cancels a POSTED invoice (mandatory reason): its stock movements are deleted
    /// outright — the invoice itself stays on record — and the <c>(weighment)</c>
    /// is immediately re-invoiceable.</summary>
    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        // The permission and the reason are both checked before the transaction begins.
        Require(s, CancelPermission);
        RequireReason(reason);
        UnitOfWork unit = await UnitOfWork.BeginAsync(db);
        try
        {
            SqliteConnection c = unit.Connection;
            SqliteTransaction? tx = unit.Transaction;
            (string Status, long Branch) cur = await c.QuerySingleOrDefaultAsync<(string, long)>("SELECT status, branch_id FROM sales_invoices WHERE id = @id", new { id }, transaction: tx);
            if (cur.Equals(default) || cur.Branch != s.BranchId)
            {
                throw new BusinessRuleException("Invoice not found.");
            }
            if (cur.Status != "POSTED")
            {
                throw new BusinessRuleException("This invoice is already cancelled.");
            }
            // Only the stock movements are removed, which returns the quantity to the saleable
            // pool. The lines and lot links stay, so LoadAsync still shows a cancelled invoice's
            // items and batches.
            await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'SALES' AND doc_id = @id", new { id }, transaction: tx);
            // Setting CANCELLED is what frees the weighment, because both the pending list and
            // SaveAsync's already-invoiced check look only at POSTED invoices.
            await c.ExecuteAsync(
                "UPDATE sales_invoices SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, transaction: tx);
            // The same posting routine SaveAsync calls runs here after the status update, so it
            // sees the invoice as CANCELLED within this transaction.
            await Accounts.Posting.PostSalesAsync(c, tx, id, s.UserId, DbFormat.Utc(clock.UtcNow));
            await audit.WriteAsync(unit, s.UserId, "sales_invoices", id, "CANCEL", null, null, reason);
            await unit.CommitAsync();
        }
        finally
        {
            await unit.DisposeAsync();
        }
    }
}
