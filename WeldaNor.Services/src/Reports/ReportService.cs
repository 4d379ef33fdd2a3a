/*
 * Runs the fixed set of read-only reports listed in Catalog and turns each query result into a
 * ReportResult of headed columns, rows, an optional totals row and notes. RunAsync looks up the
 * requested key and checks the session's permission and the date range. It then either hands a SQL
 * string, its parameters and a column list to TableAsync, or calls LedgerAsync, CmrStatementAsync
 * or ProfitLossAsync, which build their rows by hand. The column helpers record how each stored
 * integer is scaled for display, and Convert and TotalsOf apply that scaling to every row. Each
 * query opens its own connection, and nothing is kept between calls.
 */
using Dapper;
using System.Globalization;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Reports;

/// <summary>The report catalogue and the queries behind it — all read-only.</summary>
public class ReportService
{
    /// <summary>
    /// Connection factory; every report method opens its own connection from it and disposes it
    /// when it returns.
    /// </summary>
    private readonly SqliteConnectionFactory db;
    public ReportService(SqliteConnectionFactory db) => this.db = db;

    /// <summary>
    /// Each entry's first field is the key RunAsync matches; Title, Params and Permission are read
    /// from the entry to head the result, choose which request inputs are checked and name the
    /// permission required. The ledger entry combines DateRange with Account, so it gets the date
    /// check in RunAsync and the account check in LedgerAsync.
    /// </summary>
    public static readonly IReadOnlyList<ReportDefinition> Catalog =
    [
        new("weighments", "Gate & weighbridge", "Weighment register", ReportParams.DateRange, "GATE.ENTRY", "Every completed weighment with gross, tare and net."),
        new("gate", "Gate & weighbridge", "Gate register", ReportParams.DateRange, "GATE.ENTRY", "Vehicles in and out with times."),
        new("purchase", "Purchase", "Purchase register", ReportParams.DateRange, "PURCHASE.VIEW", "Paddy bills with deductions, rate and payable."),
        new("purchase_party", "Purchase", "Supplier-wise purchase", ReportParams.DateRange, "PURCHASE.VIEW", "Total quantity, amount and average rate per supplier."),
        new("sales", "Sales & GST", "Sales register", ReportParams.DateRange, "SALES.VIEW", "Invoices with taxable value and GST."),
        new("hsn", "Sales & GST", "HSN-wise GST summary", ReportParams.DateRange, "SALES.VIEW", "For GSTR-1 table 12: quantity, taxable value and tax per HSN and rate."),
        new("stock", "Stock & milling", "Stock as on date", ReportParams.AsOn, "STOCK.VIEW", "Item / variety / godown balances with value."),
        new("stock_movement", "Stock & milling", "Stock movement summary", ReportParams.DateRange, "STOCK.VIEW", "Opening, in, out and closing per item."),
        new("milling", "Stock & milling", "Milling register", ReportParams.DateRange, "MILLING.VIEW", "Paddy milled, products and outturn per batch."),
        new("cmr", "CMR", "CMR season statement", ReportParams.Season, "CMR.VIEW", "Paddy received and rice delivered with running rice balance."),
        new("daybook", "Accounts", "Day book", ReportParams.DateRange, "ACCOUNTS.VIEW", "All vouchers with their debit and credit lines."),
        new("ledger", "Accounts", "Ledger / cash book", ReportParams.DateRange | ReportParams.Account, "ACCOUNTS.VIEW", "Any account with running balance (Cash = cash book)."),
        new("outstanding", "Accounts", "Outstanding", ReportParams.AsOn, "ACCOUNTS.VIEW", "Amounts to receive and to pay per party."),
        new("trial", "Accounts", "Trial balance", ReportParams.AsOn, "ACCOUNTS.VIEW", "Closing balance of every account."),
        new("pl", "Accounts", "Profit & loss", ReportParams.DateRange, "ACCOUNTS.VIEW", "Trading and profit & loss with stock valued at cost.")
    ];

    /// <summary>
    /// Every date parameter passes through here, and the SQL compares these strings with stored
    /// date columns using BETWEEN, &lt; and &lt;=, so the stored dates must use the same format.
    /// </summary>
    private static string D(DateOnly d) => DbFormat.Date(d);
    /// <summary>
    /// Subtitle for date-range reports; both ends are inclusive in the queries that use BETWEEN.
    /// </summary>
    private static string Period(ReportRequest r) => $"{r.From:dd-MM-yyyy} to {r.To:dd-MM-yyyy}";

    /// <summary>
    /// Dispatches a report by key. Unknown keys and a From after To are rejected before any
    /// database work; reports driven by AsOn or Season get no date check here.
    /// </summary>
    public virtual async Task<ReportResult> RunAsync(SessionInfo s, string key, ReportRequest r)
    {
        // The lookup is an exact, case-sensitive match on the catalog key.
        var def = Catalog.FirstOrDefault(c => c.Key == key) ??
            throw new BusinessRuleException("Unknown report.");
        // The permission code comes from the catalog entry and is checked before any query runs.
        DocHelpers.Require(s, def.Permission);
        // Only reports with the DateRange flag compare the dates; equal From and To are allowed
        // and give a one-day period.
        if (def.Params.HasFlag(ReportParams.DateRange) && r.From > r.To)
            throw new BusinessRuleException("'From' date is after the 'To' date.");

        // Most arms filter by the session's branch, while outstanding and trial filter by company
        // and read every account of it. Document tables are limited to POSTED rows (COMPLETED for
        // weighments). Quantities are stored as integer grams (_g) and amounts as integers scaled
        // by 100 (_p). Gate times are stored as UTC and turned into local time by SQLite's
        // 'localtime' modifier. The gate-out time also carries day and month. The default arm is
        // reached only if a catalog key has no arm here.
        return key switch
        {
            "weighments" => await TableAsync(
                def, Period(r),
                "SELECT w.slip_no, w.business_date, g.vehicle_number, g.purpose, COALESCE(p.name, a.name) AS party, i.name AS item,\n       w.gross_g, w.tare_g, w.net_g, CASE WHEN w.gross_mode = 'MANUAL' OR w.tare_mode IN ('MANUAL','PRETARE') THEN 'Manual / fixed' ELSE '' END AS note\nFROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id\nLEFT JOIN agencies a ON a.id = g.agency_id LEFT JOIN items i ON i.id = g.item_id\nWHERE w.branch_id = @b AND w.status = 'COMPLETED' AND w.business_date BETWEEN @from AND @to ORDER BY w.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Slip", "slip_no"), Dt("Date", "business_date"), Col("Vehicle", "vehicle_number"), Col("Purpose", "purpose"), Col("Party", "party"), Col("Item", "item"), Kg("Gross kg", "gross_g", false), Kg("Tare kg", "tare_g", false), Kg("Net kg", "net_g"), Col("Note", "note")]),

            "gate" => await TableAsync(
                def, Period(r),
                "SELECT g.gate_in_no, g.business_date, g.vehicle_number, g.purpose, COALESCE(p.name, a.name) AS party,\n       strftime('%H:%M', g.in_at_utc, 'localtime') AS t_in, g.gate_out_no, strftime('%d-%m %H:%M', g.out_at_utc, 'localtime') AS t_out, g.status\nFROM gate_entries g LEFT JOIN parties p ON p.id = g.party_id LEFT JOIN agencies a ON a.id = g.agency_id\nWHERE g.branch_id = @b AND g.business_date BETWEEN @from AND @to ORDER BY g.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Gate in", "gate_in_no"), Dt("Date", "business_date"), Col("Vehicle", "vehicle_number"), Col("Purpose", "purpose"), Col("Party", "party"), Col("In", "t_in"), Col("Gate out", "gate_out_no"), Col("Out", "t_out"), Col("Status", "status")]),

            "purchase" => await TableAsync(
                def, Period(r),
                "SELECT pb.bill_no, pb.bill_date, sp.name AS supplier, sp.village, pb.vehicle_number, COALESCE(v.name, i.name) AS variety, pb.bags,\n       pb.gross_g, pb.bag_deduction_g + pb.moisture_deduction_g + pb.tharugu_deduction_g + pb.other_deduction_g AS ded_g,\n       pb.net_g, pb.rate_p, pb.amount_p, pb.hamali_p + pb.other_charges_p AS charges_p, pb.payable_p\nFROM purchase_bills pb JOIN parties sp ON sp.id = pb.supplier_id JOIN items i ON i.id = pb.item_id LEFT JOIN varieties v ON v.id = pb.variety_id\nWHERE pb.branch_id = @b AND pb.status = 'POSTED' AND pb.bill_date BETWEEN @from AND @to ORDER BY pb.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Bill", "bill_no"), Dt("Date", "bill_date"), Col("Supplier", "supplier"), Col("Village", "village"), Col("Vehicle", "vehicle_number"), Col("Variety", "variety"), Int("Bags", "bags"), Kg("Weight kg", "gross_g"), Kg("Deduction kg", "ded_g"), Qtl("Net qtl", "net_g"), Money("Rate", "rate_p", false), Money("Amount ₹", "amount_p"), Money("Charges ₹", "charges_p"), Money("Payable ₹", "payable_p")]),

            "purchase_party" => await TableAsync(
                def, Period(r),
                "SELECT sp.name AS supplier, sp.village, COUNT(*) AS bills, SUM(pb.bags) AS bags, SUM(pb.net_g) AS net_g, SUM(pb.amount_p) AS amount_p,\n       SUM(pb.payable_p) AS payable_p, CAST(ROUND(SUM(pb.amount_p) * 100000.0 / SUM(pb.net_g)) AS INTEGER) AS avg_rate_p\nFROM purchase_bills pb JOIN parties sp ON sp.id = pb.supplier_id\nWHERE pb.branch_id = @b AND pb.status = 'POSTED' AND pb.bill_date BETWEEN @from AND @to\nGROUP BY pb.supplier_id ORDER BY SUM(pb.net_g) DESC",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Supplier", "supplier"), Col("Village", "village"), Int("Bills", "bills"), Int("Bags", "bags"), Qtl("Net qtl", "net_g"), Money("Amount ₹", "amount_p"), Money("Payable ₹", "payable_p"), Money("Avg rate/qtl", "avg_rate_p", false)]),

            "sales" => await TableAsync(
                def, Period(r),
                "SELECT si.invoice_no, si.invoice_date, p.name AS customer, si.customer_gstin, si.place_of_supply, si.vehicle_number,\n       (SELECT SUM(qty_g) FROM sales_invoice_lines l WHERE l.invoice_id = si.id) AS qty_g,\n       si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.total_p\nFROM sales_invoices si JOIN parties p ON p.id = si.customer_id\nWHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @from AND @to ORDER BY si.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Invoice", "invoice_no"), Dt("Date", "invoice_date"), Col("Customer", "customer"), Col("GSTIN", "customer_gstin"), Col("POS", "place_of_supply"), Col("Vehicle", "vehicle_number"), Qtl("Qty qtl", "qty_g"), Money("Taxable ₹", "taxable_p"), Money("CGST ₹", "cgst_p"), Money("SGST ₹", "sgst_p"), Money("IGST ₹", "igst_p"), Money("Total ₹", "total_p")]),

            "hsn" => await TableAsync(
                def, Period(r),
                "SELECT COALESCE(l.hsn_code, '') AS hsn, i.name AS item, l.gst_rate_bp, SUM(l.qty_g) AS qty_g, SUM(l.taxable_p) AS taxable_p,\n       SUM(l.cgst_p) AS cgst_p, SUM(l.sgst_p) AS sgst_p, SUM(l.igst_p) AS igst_p, SUM(l.taxable_p + l.cgst_p + l.sgst_p + l.igst_p) AS value_p\nFROM sales_invoice_lines l JOIN sales_invoices si ON si.id = l.invoice_id JOIN items i ON i.id = l.item_id\nWHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @from AND @to\nGROUP BY l.hsn_code, l.item_id, l.gst_rate_bp ORDER BY l.hsn_code, i.name",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("HSN", "hsn"), Col("Item", "item"), Pct("GST %", "gst_rate_bp"), Qtl("Qty qtl", "qty_g"), Money("Taxable ₹", "taxable_p"), Money("CGST ₹", "cgst_p"), Money("SGST ₹", "sgst_p"), Money("IGST ₹", "igst_p"), Money("Total value ₹", "value_p")]),

            "stock" => await TableAsync(
                def, $"As on {r.AsOn:dd-MM-yyyy}",
                "SELECT i.name AS item, v.name AS variety, g.name AS godown, SUM(m.bags_in - m.bags_out) AS bags, SUM(m.qty_in_g - m.qty_out_g) AS qty_g,\n       SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END) AS value_p\nFROM stock_movements m JOIN items i ON i.id = m.item_id JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id\nWHERE m.branch_id = @b AND m.move_date <= @asOn\nGROUP BY m.item_id, m.variety_id, m.godown_id HAVING SUM(m.qty_in_g - m.qty_out_g) <> 0 ORDER BY i.name, v.name, g.name",
                new { b = s.BranchId, asOn = D(r.AsOn) },
                [Col("Item", "item"), Col("Variety", "variety"), Col("Godown", "godown"), Int("Bags", "bags"), Kg("Kg", "qty_g"), Qtl("Quintals", "qty_g"), Money("Value ₹", "value_p")]),

            "stock_movement" => await TableAsync(
                def, Period(r),
                "SELECT i.name AS item,\n       SUM(CASE WHEN m.move_date < @from THEN m.qty_in_g - m.qty_out_g ELSE 0 END) AS open_g,\n       SUM(CASE WHEN m.move_date >= @from AND m.doc_type IN ('PURCHASE','CMR_RECEIPT','OPENING') THEN m.qty_in_g ELSE 0 END) AS received_g,\n       SUM(CASE WHEN m.move_date >= @from AND m.doc_type = 'MILLING' THEN m.qty_in_g ELSE 0 END) AS produced_g,\n       SUM(CASE WHEN m.move_date >= @from AND m.doc_type = 'MILLING' THEN m.qty_out_g ELSE 0 END) AS milled_g,\n       SUM(CASE WHEN m.move_date >= @from AND m.doc_type IN ('SALES','CMR_DELIVERY') THEN m.qty_out_g ELSE 0 END) AS sold_g,\n       SUM(m.qty_in_g - m.qty_out_g) AS close_g\nFROM stock_movements m JOIN items i ON i.id = m.item_id\nWHERE m.branch_id = @b AND m.move_date <= @to GROUP BY m.item_id ORDER BY i.name",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Item", "item"), Qtl("Opening qtl", "open_g", false), Qtl("Received qtl", "received_g", false), Qtl("Produced qtl", "produced_g", false), Qtl("Milled qtl", "milled_g", false), Qtl("Sold / delivered qtl", "sold_g", false), Qtl("Closing qtl", "close_g", false)],
                ["Received = purchase + CMR receipt + opening stock. Produced / milled = milling output / paddy input. Quantities of different items are not added up."]),

            "milling" => await TableAsync(
                def, Period(r),
                "SELECT mb.batch_no, mb.batch_date, mb.process, mb.input_g,\n       SUM(CASE WHEN i.category IN ('RAW_RICE','STEAM_RICE') THEN mo.qty_g ELSE 0 END) AS rice_g,\n       SUM(CASE WHEN i.category = 'BROKEN_RICE' THEN mo.qty_g ELSE 0 END) AS broken_g,\n       SUM(CASE WHEN i.category = 'RICE_BRAN' THEN mo.qty_g ELSE 0 END) AS bran_g,\n       SUM(CASE WHEN i.category IN ('RICE_HUSK','PADDY_HUSK') THEN mo.qty_g ELSE 0 END) AS husk_g,\n       mb.input_g - mb.output_g AS loss_g,\n       CAST(ROUND(SUM(CASE WHEN i.category IN ('RAW_RICE','STEAM_RICE') THEN mo.qty_g ELSE 0 END) * 10000.0 / mb.input_g) AS INTEGER) AS outturn_bp\nFROM milling_batches mb JOIN milling_outputs mo ON mo.milling_batch_id = mb.id JOIN items i ON i.id = mo.item_id\nWHERE mb.branch_id = @b AND mb.status = 'POSTED' AND mb.batch_date BETWEEN @from AND @to GROUP BY mb.id ORDER BY mb.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Col("Batch", "batch_no"), Dt("Date", "batch_date"), Col("Process", "process"), Qtl("Paddy qtl", "input_g"), Qtl("Rice qtl", "rice_g"), Qtl("Broken qtl", "broken_g"), Qtl("Bran qtl", "bran_g"), Qtl("Husk qtl", "husk_g"), Qtl("Loss qtl", "loss_g"), Pct("Outturn %", "outturn_bp")]),

            "cmr" => await CmrStatementAsync(def, s, r),

            "daybook" => await TableAsync(
                def, Period(r),
                "SELECT v.voucher_date, v.voucher_no, v.voucher_type, a.name AS account, l.debit_p, l.credit_p, v.narration\nFROM vouchers v JOIN voucher_lines l ON l.voucher_id = v.id JOIN accounts a ON a.id = l.account_id\nWHERE v.branch_id = @b AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to ORDER BY v.voucher_date, v.id, l.credit_p, l.id",
                new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                [Dt("Date", "voucher_date"), Col("Voucher", "voucher_no"), Col("Type", "voucher_type"), Col("Account", "account"), Money("Debit ₹", "debit_p"), Money("Credit ₹", "credit_p"), Col("Narration", "narration")]),

            "ledger" => await LedgerAsync(def, s, r),

            "outstanding" => await TableAsync(
                def, $"As on {r.AsOn:dd-MM-yyyy}",
                "SELECT * FROM (\n  SELECT a.name, p.village, p.phone,\n         a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id\n                                 WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOn), 0) AS bal\n  FROM accounts a LEFT JOIN parties p ON p.id = a.party_id WHERE a.company_id = @c AND a.kind = 'PARTY')\nWHERE bal <> 0 ORDER BY name",
                new { c = s.CompanyId, asOn = D(r.AsOn) },
                [Col("Party", "name"), Col("Village", "village"), Col("Phone", "phone"), DrCr("To receive ₹", "bal", true), DrCr("To pay ₹", "bal", false)]),

            "trial" => await TableAsync(
                def, $"As on {r.AsOn:dd-MM-yyyy}",
                "SELECT * FROM (\n  SELECT a.name, a.kind,\n         a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id\n                                 WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOn), 0) AS bal\n  FROM accounts a WHERE a.company_id = @c)\nWHERE bal <> 0 ORDER BY kind, name",
                new { c = s.CompanyId, asOn = D(r.AsOn) },
                [Col("Account", "name"), Col("Type", "kind"), DrCr("Debit ₹", "bal", true), DrCr("Credit ₹", "bal", false)]),

            "pl" => await ProfitLossAsync(def, s, r),

            _ => throw new BusinessRuleException("Unknown report.")
        };
    }

    #region Columns and value conversion

    /// <summary>
    /// Text column, never totalled; the raw value is returned as a string.
    /// </summary>
    private static ReportColumn Col(string h, string f) => new(h, f, ColKind.Text, false);
    /// <summary>
    /// Date column; the stored date string is shown as it comes from the database, not re-parsed.
    /// </summary>
    private static ReportColumn Dt(string h, string f) => new(h, f, ColKind.Date, false);
    /// <summary>
    /// Whole counts such as bags or bills; totalled unless told otherwise.
    /// </summary>
    private static ReportColumn Int(string h, string f, bool total = true) => new(h, f, ColKind.Int, total);
    /// <summary>
    /// Grams shown as kilograms; weighments passes false for gross and tare so that only net kg is
    /// totalled.
    /// </summary>
    private static ReportColumn Kg(string h, string f, bool total = true) => new(h, f, ColKind.Kg, total);
    /// <summary>
    /// Grams shown as quintals (grams / 100000). Stock shows qty_g twice, as Kg and as Qtl, and
    /// stock_movement turns totals off because it mixes different items.
    /// </summary>
    private static ReportColumn Qtl(string h, string f, bool total = true) => new(h, f, ColKind.Qtl, total);
    /// <summary>
    /// Amount scaled by 100. Example for the supplier-wise average rate: amount 1,250,000 over
    /// 500,000 g gives 1,250,000 × 100000 / 500,000 = 250,000, shown as 2500.00 per quintal. That
    /// rate is not totalled.
    /// </summary>
    private static ReportColumn Money(string h, string f, bool total = true) => new(h, f, ColKind.Money, total);
    /// <summary>
    /// Basis points shown as percent, e.g. a GST rate of 500 becomes 5.00, and a milling outturn of
    /// 6650 (rice 6,650,000 g from 10,000,000 g paddy) becomes 66.50.
    /// </summary>
    private static ReportColumn Pct(string h, string f) => new(h, f, ColKind.Percent, false);
    /// <summary>Balance column: field name prefixed with + (debit side) or - (credit side).</summary>
    private static ReportColumn DrCr(string h, string f, bool debit) => new(h, (debit ? "+" : "-") + f, ColKind.Money, true);

    /// <summary>
    /// Turns one raw field of a Dapper row into the display value for column c. A missing or NULL
    /// value becomes 0 for a numeric column, so it still counts in totals, and null otherwise.
    /// Prefixed balance fields are split by side before the kind switch.
    /// </summary>
    private static object? Convert(ReportColumn c, IDictionary<string, object?> row)
    {
        // The prefix only marks a side, so the row is read by the bare field name; this lets two
        // columns read the same field, as outstanding and trial do with bal.
        var name = c.Field.TrimStart('+', '-');
        // A field absent from the row leaves raw null and is treated like NULL rather than
        // failing.
        row.TryGetValue(name, out var raw);
        if (raw is null || raw is DBNull) return c.IsNumeric ? 0m : null;

        if (c.Field[0] is '+' or '-')
        {
            var v = System.Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            // Example: bal = -12345 gives 0 in the '+' (debit) column and 123.45 in the '-'
            // (credit) column; a positive balance fills only the '+' column, and a zero balance
            // shows 0 in both.
            return c.Field[0] == '+' ? (v > 0 ? v / 100m : 0m) : (v < 0 ? -v / 100m : 0m);
        }

        // Kg divides grams by 1000, Qtl by 100000, Money and Percent by 100; Int keeps the number
        // as a decimal, and Text and Date fall through to a string.
        return c.Kind switch
        {
            ColKind.Int => System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture),
            ColKind.Kg => System.Convert.ToInt64(raw, CultureInfo.InvariantCulture) / 1000m,
            ColKind.Qtl => System.Convert.ToInt64(raw, CultureInfo.InvariantCulture) / 100000m,
            ColKind.Money => System.Convert.ToInt64(raw, CultureInfo.InvariantCulture) / 100m,
            ColKind.Percent => System.Convert.ToInt64(raw, CultureInfo.InvariantCulture) / 100m,
            _ => System.Convert.ToString(raw, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Builds the totals row by summing each column marked Total and leaving the other cells null.
    /// It returns null when no column is totalled or there are no rows, so an empty report has no
    /// totals row.
    /// </summary>
    private static object?[]? TotalsOf(IReadOnlyList<ReportColumn> cols, IReadOnlyList<object?[]> rows)
    {
        if (!cols.Any(c => c.Total) || rows.Count == 0) return null;
        var t = new object?[cols.Count];
        // If the first column were totalled, the loop below would replace this label with its sum;
        // every first column in these reports is text or date.
        t[0] = "Total";
        // Cells that are not decimals count as 0, so a totalled column may hold blanks.
        for (int i = 0; i < cols.Count; i++)
            if (cols[i].Total)
                t[i] = rows.Sum(r => r[i] is decimal x ? x : 0m);
        return t;
    }

    /// <summary>
    /// Runs sql with Dapper's dynamic mapping and converts each row cell by cell in the order of
    /// cols. Cells therefore always line up with the headings, whatever order the SELECT lists its
    /// fields in. Notes default to an empty list.
    /// </summary>
    private async Task<ReportResult> TableAsync(ReportDefinition def, string subtitle, string sql, object? args, IReadOnlyList<ReportColumn> cols, IReadOnlyList<string>? notes = null)
    {
        using var conn = await db.OpenAsync();
        var raw = await conn.QueryAsync(sql, args);
        // Dynamic rows are read as dictionaries keyed by the SELECT's column names or aliases, so
        // each column's Field must match an alias in the SQL; a mismatch shows blanks or zeros
        // rather than an error.
        var rows = raw.Select(x => (IDictionary<string, object?>)x).Select(x => cols.Select(c => Convert(c, x)!).ToArray()).ToList();
        // Totals are taken from the converted values, so they are already in display units.
        return new ReportResult(def.Title, subtitle, cols, rows, TotalsOf(cols, rows), notes ?? []);
    }

    #endregion

    /// <summary>The account statement with a running balance.</summary>
    private async Task<ReportResult> LedgerAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        // A ledger needs exactly one account; without AccountId the report stops before opening a
        // connection.
        if (r.AccountId is not { } accountId) throw new BusinessRuleException("Select the account.");

        using var conn = await db.OpenAsync();
        // When no row matches, QuerySingleOrDefaultAsync returns a default tuple with a null name
        // and zeros, which is why the next check tests every field.
        var acc = await conn.QuerySingleOrDefaultAsync<(string? Name, long CompanyId, long Opening)>(
            "SELECT name, company_id, opening_p FROM accounts WHERE id = @id", new { id = accountId });
        // A missing account and an account of another company get the same 'not found' error; a
        // missing row also has CompanyId 0, which differs from the session's.
        if (acc.Name is null && acc.CompanyId == 0 && acc.Opening == 0 || acc.CompanyId != s.CompanyId) throw new BusinessRuleException("Account not found.");

        var fromD = D(r.From);
        // Posted debits minus credits dated strictly before From; added to the account's own
        // opening amount, this gives the balance carried into the period.
        var before = await conn.ExecuteScalarAsync<long>(
            "SELECT COALESCE(SUM(l.debit_p - l.credit_p), 0) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id WHERE l.account_id = @id AND v.status = 'POSTED' AND v.voucher_date < @from",
            new { id = accountId, from = fromD });

        // Posted lines of this account within the period, by date and then voucher id. Particulars
        // joins, with commas, the names of the other accounts on the same voucher. An account on
        // two lines of one voucher yields two rows.
        var movs = await conn.QueryAsync<(string D, string No, string Other, string? Nar, long Dr, long Cr)>(
            "SELECT v.voucher_date, v.voucher_no,\n       (SELECT group_concat(a.name, ', ') FROM voucher_lines o JOIN accounts a ON a.id = o.account_id WHERE o.voucher_id = v.id AND o.account_id <> l.account_id),\n       v.narration, l.debit_p, l.credit_p\nFROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id\nWHERE l.account_id = @id AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to ORDER BY v.voucher_date, v.id",
            new { id = accountId, from = fromD, to = D(r.To) });

        // Rows are built by hand below, so these field names are never looked up; only the
        // headings and kinds are used. Balance is text because BalanceOf formats it.
        var cols = new List<ReportColumn> { Dt("Date", "d"), Col("Voucher", "n"), Col("Particulars", "o"), Col("Narration", "x"), Money("Debit ₹", "dr"), Money("Credit ₹", "cr"), Col("Balance", "b") };

        // Example: an opening of 50000 plus 20000 before From starts bal at 70000, which BalanceOf
        // shows as a Dr balance.
        long bal = acc.Opening + before;
        // The opening row carries 0m in the debit and credit cells so the hard casts in the totals
        // row hold for every row.
        var rows = new List<object?[]> { new object?[] { null, "", "Opening balance", null, 0m, 0m, BalanceOf(bal) } };
        foreach (var m in movs)
        {
            // Debits raise the balance and credits lower it: a line of Dr 0 and Cr 30000 takes
            // 70000 to 40000.
            bal += m.Dr - m.Cr;
            // Date and voucher number are the stored strings as read; amounts are scaled here by
            // 100 instead of through Convert.
            rows.Add(new object?[] { m.D, m.No, m.Other, m.Nar, m.Dr / 100m, m.Cr / 100m, BalanceOf(bal) });
        }
        // The debit and credit totals cover only the period's lines, since the opening row adds
        // zero, and the balance cell repeats the closing balance.
        var totals = new object?[] { "Total", null, null, null, rows.Sum(x => (decimal)x[4]!), rows.Sum(x => (decimal)x[5]!), BalanceOf(bal) };

        return new ReportResult($"{def.Title} — {acc.Name}", Period(r), cols, rows, totals, []);
    }

    /// <summary>
    /// Formats a signed balance as its magnitude followed by Dr when positive or Cr when negative;
    /// zero is the plain text 0.00 with no side.
    /// </summary>
    internal static string BalanceOf(long p) => p == 0 ? "0.00" : $"{new WeldaNor.Domain.Money(Math.Abs(p))} {(p > 0 ? "Dr" : "Cr")}";

    /// <summary>
    /// Season summary: paddy received and rice owed (per the season's outturn) against
    /// rice already delivered, and the running rice balance.
    /// </summary>
    private async Task<ReportResult> CmrStatementAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        // The statement covers one season, so SeasonId is required.
        if (r.SeasonId is not { } seasonId) throw new BusinessRuleException("Select the CMR season.");

        using var conn = await db.OpenAsync();
        var season = await conn.QuerySingleOrDefaultAsync<(string? Agency, string? SeasonName, long Outturn, long BranchId)>(
            "SELECT a.name, cs.name, cs.outturn_bp, cs.branch_id FROM cmr_seasons cs JOIN agencies a ON a.id = cs.agency_id WHERE cs.id = @seasonId", new { seasonId });
        // A missing season, which comes back as a default tuple, and a season of another branch
        // both get 'Season not found'.
        if (season.Agency is null && season.SeasonName is null && season.Outturn == 0 && season.BranchId == 0 || season.BranchId != s.BranchId)
            throw new BusinessRuleException("Season not found.");

        // Receipts and deliveries of the season in one list, ordered by date and then by number.
        // The literal 'Paddy in' or 'Rice out' tags each row and is compared below. Both halves
        // share one tuple shape: truck sheet or ack number, and centre or depot.
        var raw = await conn.QueryAsync<(string D, string No, string Kind, string? Ts, string? Centre, string? Veh, long Bags, long QtyG)>(
            "SELECT receipt_date, receipt_no, 'Paddy in', truck_sheet_no, centre, vehicle_number, bags, qty_g FROM cmr_receipts WHERE season_id = @seasonId AND status = 'POSTED'\nUNION ALL\nSELECT delivery_date, delivery_no, 'Rice out', ack_no, depot, vehicle_number, bags, qty_g FROM cmr_deliveries WHERE season_id = @seasonId AND status = 'POSTED'\nORDER BY 1, 2",
            new { seasonId });

        // Rows are built by hand, so only headings, kinds and Total flags matter here; bags and
        // the running balance are not totalled.
        var cols = new List<ReportColumn> { Dt("Date", "d"), Col("No", "n"), Col("Type", "k"), Col("TS / ACK", "r"), Col("Centre / depot", "p"), Col("Vehicle", "v"),
            Int("Bags", "bags", false), Qtl("Paddy qtl", "paddy"), Qtl("Rice due qtl", "due"), Qtl("Rice delivered qtl", "rice"), Qtl("Rice balance qtl", "bal", false) };

        var rows = new List<object?[]>();
        // Running grams of rice due and rice delivered, carried across rows in date order.
        long cumDue = 0; long cumRice = 0;
        foreach (var m in raw)
        {
            // Each row feeds one side only: a receipt gives paddy and rice due, a delivery gives
            // rice delivered.
            long paddy = m.Kind == "Paddy in" ? m.QtyG : 0;
            // The rice due for a receipt is its paddy weight taken at the season's outturn basis
            // points; a delivery has paddy 0 and so nothing due.
            long dueG = new Weight(paddy).Percent(new BasisPoints((int)season.Outturn)).Grams;
            long rice = m.Kind == "Rice out" ? m.QtyG : 0;
            // cumDue adds up rice due, so the balance column is rice still owed, in grams.
            cumDue += dueG;
            cumRice += rice;
            // Example: a receipt with 6,700,000 g due followed by a delivery of 2,000,000 g gives
            // balances of 67.00 and then 47.00 quintals. Every numeric cell is a decimal so
            // TotalsOf can sum it.
            rows.Add(new object?[] { m.D, m.No, m.Kind, m.Ts, m.Centre, m.Veh, (decimal)m.Bags, paddy / 100000m, dueG / 100000m, rice / 100000m, (cumDue - cumRice) / 100000m });
        }

        // TotalsOf sums paddy, due and delivered. A sum of running balances means nothing, so slot
        // 10 is set to the final balance instead; with no rows, totals stays null and this is
        // skipped.
        var totals = TotalsOf(cols, rows);
        if (totals != null) totals[10] = (cumDue - cumRice) / 100000m;
        // The title names the agency and season, and the subtitle shows the outturn used for every
        // due figure.
        return new ReportResult($"{def.Title} — {season.Agency}, {season.SeasonName}",
            $"Outturn {new BasisPoints((int)season.Outturn)}", cols, rows, totals, []);
    }

    /// <summary>
    /// Builds a trading account and a profit &amp; loss account for the whole company over the
    /// period, using stock values from stock movements across all of its branches.
    /// </summary>
    private async Task<ReportResult> ProfitLossAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        using var conn = await db.OpenAsync();
        // Sums signed stock values, positive when qty_in_g > 0 and negative otherwise, over every
        // branch of the company. The comparison is spliced into the SQL text, and the two calls
        // below pass only '<' or '<='.
        async Task<long> stockAt(string beforeOrOn, string date) =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COALESCE(SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END), 0) FROM stock_movements m JOIN branches b ON b.id = m.branch_id WHERE b.company_id = @c AND m.move_date " + beforeOrOn + " @date",
                new { c = s.CompanyId, date });

        // Opening stock excludes movements on the From date itself, and closing stock includes
        // those on the To date.
        long openingStock = await stockAt("<", D(r.From));
        long closingStock = await stockAt("<=", D(r.To));

        // One line per account of the six P&L kinds, with net debit minus credit for the period.
        // Debit-heavy accounts come out positive and credit-heavy ones such as sales negative.
        // Because of the inner joins, accounts with no posted lines in the period do not appear.
        var lines = (await conn.QueryAsync<(string Kind, string Name, long Amount)>(
            "SELECT a.kind, a.name, COALESCE(SUM(l.debit_p - l.credit_p), 0)\nFROM accounts a JOIN voucher_lines l ON l.account_id = a.id JOIN vouchers v ON v.id = l.voucher_id\nWHERE a.company_id = @c AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to\n  AND a.kind IN ('PURCHASE','SALES','DIRECT_EXPENSE','INDIRECT_EXPENSE','DIRECT_INCOME','INDIRECT_INCOME')\nGROUP BY a.id ORDER BY a.kind, a.name",
            new { c = s.CompanyId, from = D(r.From), to = D(r.To) })).ToList();

        // No column is totalled and the result passes null totals; the profit lines take the place
        // of a totals row.
        var cols = new List<ReportColumn> { Col("Particulars", "p"), Money("Debit ₹", "dr", false), Money("Credit ₹", "cr", false) };
        var rows = new List<object?[]>();
        // Adds one amount row, scaling both sides by 100.
        void add(string label, long dr, long cr) => rows.Add(new object?[] { label, dr / 100m, cr / 100m });
        // Heading rows leave both amount cells null.
        void head(string label) => rows.Add(new object?[] { label, null, null });

        head("TRADING ACCOUNT");
        add("Opening stock", openingStock, 0);
        var debits = lines.Where(x => x.Kind is "PURCHASE" or "DIRECT_EXPENSE");
        var credits = lines.Where(x => x.Kind is "SALES" or "DIRECT_INCOME");
        foreach (var x in debits) add("  " + x.Name, x.Amount, 0);
        // Credit-side accounts carry negative amounts, so they are negated to show as positive
        // credits.
        foreach (var x in credits) add("  " + x.Name, 0, -x.Amount);
        add("Closing stock", 0, closingStock);
        // Example: opening 1,000,000 and purchases 5,000,000 give debitTotal 6,000,000; sales of
        // -7,000,000 and closing 2,000,000 give creditTotal 9,000,000, so gross is 3,000,000,
        // shown as a gross profit of 30000.00.
        long debitTotal = openingStock + debits.Sum(x => x.Amount);
        long creditTotal = closingStock - credits.Sum(x => x.Amount);
        long gross = creditTotal - debitTotal;
        // The result always sits in the credit column with its sign, so a loss appears as a
        // negative credit.
        add(gross >= 0 ? "Gross profit" : "Gross loss", 0, gross);

        head("PROFIT & LOSS ACCOUNT");
        foreach (var x in lines.Where(x => x.Kind == "INDIRECT_EXPENSE")) add("  " + x.Name, x.Amount, 0);
        foreach (var x in lines.Where(x => x.Kind == "INDIRECT_INCOME")) add("  " + x.Name, 0, -x.Amount);
        // Indirect expenses are positive and reduce the net figure; indirect income is negative,
        // so subtracting it adds to the profit.
        long net = gross - lines.Where(x => x.Kind is "INDIRECT_EXPENSE" or "INDIRECT_INCOME").Sum(x => x.Amount);
        add(net >= 0 ? "NET PROFIT" : "NET LOSS", 0, net);

        return new ReportResult(def.Title, Period(r), cols, rows, null, ["Stock is valued at cost (purchase value carried through milling by weight). By-product pricing and depreciation are not included yet."]);
    }
}
