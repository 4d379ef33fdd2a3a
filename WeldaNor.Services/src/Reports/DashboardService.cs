using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Reports;

/// <summary>
/// Everything the Dashboard shows, from one read pass. All derived from what
/// was posted — no snapshot table to drift — which is the whole point: the figures
/// here match the registers, movements, invoices and vouchers they're summed from.
///
/// This is a landing page, not a report: it's rebuilt on every visit, and each region is only
/// read when the session is allowed to see it.
/// </summary>
public class DashboardService
{
	private readonly SqliteConnectionFactory                 db;
	private readonly IClock                                  clock;

	public DashboardService(SqliteConnectionFactory db, IClock clock)
	{
		this.db    = db;
		this.clock = clock;
	}

	// quantities are grams, amounts are paise
	private static decimal Qtl(long g) => new Weight(g).Quintals;
	private static decimal Rs(long p)  => new Money(p).Rupees;

	/// Bucket an item category into a stock card.
	internal static string StockLabel(string cat) => cat switch
	{
		"PADDY"        => "Paddy",
		"RAW_RICE"     => "Raw rice",
		"STEAM_RICE"   => "Steam rice",
		"BROKEN_RICE"  => "Broken rice",
		"RICE_BRAN"    => "Bran",
		"PADDY_HUSK" or
		"RICE_HUSK"    => "Husk",
		"FRK"          => "FRK",
		_              => "Other"
	};

	public virtual async Task<Dashboard> GetAsync(SessionInfo s)
	{
		var today = clock.Today;
		// Month-to-date runs from the 1st through today, both ends included.
		var monthStart = new DateOnly(today.Year, today.Month, 1);
		// Dates are compared as text, so BETWEEN only holds if DbFormat.Date gives a form that
		// sorts in date order.
		var t = DbFormat.Date(today);
		var from = DbFormat.Date(monthStart);
		var branch = s.BranchId;
		await using var c = await db.OpenAsync();

		// ── In the yard now — gate entries still OPEN + weighments taken today ────────────────
		var inYard = s.Has("GATE.ENTRY") || s.Has("WEIGHMENT.CAPTURE")
			? await c.ExecuteScalarAsync<int>(
				"SELECT COUNT(*) FROM gate_entries WHERE branch_id = @b AND status = 'OPEN'",
				new { b = branch })
			: 0;
		// Counts completed weighments dated today whatever their purpose; the weight is 0, not
		// null, when there are none.
		var weighed = await c.QuerySingleAsync<(long Count, long NetG)>(
				"SELECT COUNT(*), COALESCE(SUM(net_g), 0) FROM weighments "
			  + "WHERE branch_id = @b AND status = 'COMPLETED' AND business_date = @t",
			new { b = branch, t });

		var canPurchase = s.Has("PURCHASE.VIEW");
		var canSales    = s.Has("SALES.VIEW");
		var canMilling  = s.Has("MILLING.VIEW");

		// Each stream returns zeros when the session lacks its permission, so today's card always
		// exists and hidden figures read as zero.
		async Task<(long n, long g, long p)> purchases(string from, string to)
		{
			if (!canPurchase) return default;
			return await c.QuerySingleAsync<(long, long, long)>(
				"SELECT COUNT(*), COALESCE(SUM(net_g), 0), COALESCE(SUM(payable_p), 0) FROM purchase_bills "
			  + "WHERE branch_id = @b AND status = 'POSTED' AND bill_date BETWEEN @from AND @to",
				new { b = branch, from, to });
		}
		async Task<(long n, long g, long p)> sales(string from, string to)
		{
			if (!canSales) return default;
			// a sale's weight lives on its lines, not the header, so the quintals total needs the join
			return await c.QuerySingleAsync<(long, long, long)>(
				"SELECT COUNT(*), COALESCE(SUM((SELECT SUM(qty_g) FROM sales_invoice_lines l WHERE l.invoice_id = si.id)), 0), "
			  + "COALESCE(SUM(total_p), 0) "
			  + "FROM sales_invoices si WHERE branch_id = @b AND status = 'POSTED' AND invoice_date BETWEEN @from AND @to",
				new { b = branch, from, to });
		}
		// Broken rice and FRK outputs are left out of the yield too; only raw and steam rice
		// count.
		async Task<(long input, long yield)> milling(string from, string to)
		{
			if (!canMilling) return default;
			// outturn = milled rice only — bran and husk don't count towards it
			return await c.QuerySingleAsync<(long, long)>(
				"SELECT COALESCE(SUM(mb.input_g), 0), "
			  + "COALESCE((SELECT SUM(mo.qty_g) FROM milling_outputs mo JOIN milling_batches x ON x.id = mo.milling_batch_id "
			  + "         JOIN items i ON i.id = mo.item_id "
			  + "         WHERE x.branch_id = @b AND x.status = 'POSTED' AND x.batch_date BETWEEN @from AND @to "
			  + "           AND i.category IN ('RAW_RICE','STEAM_RICE')), 0) "
			  + "FROM milling_batches mb WHERE mb.branch_id = @b AND mb.status = 'POSTED' AND mb.batch_date BETWEEN @from AND @to",
				new { b = branch, from, to });
		}

		var pur = await purchases(t, t);
		var sal = await sales(t, t);
		var mil = await milling(t, t);
		var today_ = new DashToday(
			VehiclesInside: inYard,
			Weighments: (int)weighed.Count, WeighedQtl: Qtl(weighed.NetG),
			PurchaseBills: (int)pur.n, PurchaseQtl: Qtl(pur.g), PurchaseAmount: Rs(pur.p),
			SalesInvoices: (int)sal.n, SalesQtl: Qtl(sal.g), SalesAmount: Rs(sal.p),
			MilledQtl: Qtl(mil.input), RiceQtl: Qtl(mil.yield));

		// Month is null only when all three streams are hidden; a single hidden stream still reads
		// as zero inside it.
		DashMonth? month = null;
		if (canPurchase || canSales || canMilling)
		{
			var purMonth = await purchases(from, t);
			var salMonth = await sales(from, t);
			var milMonth = await milling(from, t);
			// Yield is rice out over paddy in, so 6,700,000 g from 10,000,000 g gives 67.00. It
			// stays null when nothing was milled, which keeps "no milling" apart from 0%.
			month = new DashMonth(
				PurchaseQtl: Qtl(purMonth.g), PurchaseAmount: Rs(purMonth.p),
				SalesQtl: Qtl(salMonth.g), SalesAmount: Rs(salMonth.p),
				MilledQtl: Qtl(milMonth.input),
				OutturnPercent: milMonth.input > 0 ? Math.Round(milMonth.yield * 100m / milMonth.input, 2) : null);
		}

		// ── Stock on hand, by kind — weight and bag count side by side ──
		var stock = new List<DashStock>();
		if (s.Has("STOCK.VIEW"))
		{
			var rows = await c.QueryAsync<(string Cat, long Qty, long Bags)>(
				"SELECT i.category, SUM(m.qty_in_g - m.qty_out_g), SUM(m.bags_in - m.bags_out) "
			  + "FROM stock_movements m JOIN items i ON i.id = m.item_id WHERE m.branch_id = @b GROUP BY i.category",
				new { b = branch });
			// fold the categories into a kind, and drop kinds that net to nothing
			stock = rows.GroupBy(r => StockLabel(r.Cat))
				.Select(g => new DashStock(g.Key, Qtl(g.Sum(r => r.Qty)), (int)g.Sum(r => r.Bags)))
				.Where(x => x.Qtl != 0m)
				.OrderBy(x => x.Label switch
				{
					"Paddy" => 0, "Raw rice" => 1, "Steam rice" => 2, "Broken rice" => 3, "Bran" => 4, "Husk" => 5, _ => 6
				})
				.ToList();
		}

		// ── Accounts — CASH/BANK are debit-credit relative, PARTY is a signed receivable balance ──
		DashMoney? money = null;
		if (s.Has("ACCOUNTS.VIEW"))
		{
			// Balances are company-wide, not per branch: opening plus posted debits minus credits.
			var bals = await c.QueryAsync<(string Kind, long BalanceP)>(
				"SELECT a.kind, a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id "
			  + "                                       WHERE l.account_id = a.id AND v.status = 'POSTED'), 0) "
			  + "FROM accounts a WHERE a.company_id = @c AND a.kind IN ('CASH','BANK','PARTY')",
				new { c = s.CompanyId });
			var b = bals.ToList();
			// A party at zero is in neither list. Creditors are negated so both totals show
			// positive: +6,000 and −2,000 paise give Rs 60 debtors and Rs 20 creditors.
			var debtors = b.Where(x => x.Kind == "PARTY" && x.BalanceP > 0);
			var creditors = b.Where(x => x.Kind == "PARTY" && x.BalanceP < 0);
			money = new DashMoney(
				Cash: Rs(b.Where(x => x.Kind == "CASH").Sum(x => x.BalanceP)),
				Bank: Rs(b.Where(x => x.Kind == "BANK").Sum(x => x.BalanceP)),
				ToReceive: Rs(debtors.Sum(x => x.BalanceP)),
				ToPay: Rs(-creditors.Sum(x => x.BalanceP)));
		}

		// ── Things waiting on someone — completed weighments with no posted bill/invoice/receipt yet ──
		async Task<int> queued(string purpose, string table, bool allowed)
		{
			if (!allowed) return 0;
			// The table name is spliced into the SQL text, so it may only be one of the fixed
			// names passed below. A weighment stays pending until a POSTED document points at it,
			// so a draft does not clear it.
			return await c.ExecuteScalarAsync<int>(
				"SELECT COUNT(*) FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id "
			  + "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = @purpose AND g.status <> 'CANCELLED' "
			  + $"  AND NOT EXISTS (SELECT 1 FROM {table} d WHERE d.weighment_id = w.id AND d.status = 'POSTED')",
				new { b = branch, purpose });
		}
		var pending = new DashPending(
			await queued("INWARD_PURCHASE", "purchase_bills", canPurchase),
			await queued("OUTWARD_SALES", "sales_invoices", canSales),
			await queued("INWARD_CMR", "cmr_receipts", s.Has("CMR.VIEW")));

		// ── Open CMR seasons — deliverable = received × outturn ──────────────────────────────────────────
		var cmr = new List<DashCmr>();
		if (s.Has("CMR.VIEW"))
		{
			var rows = await c.QueryAsync<(string Agency, string Name, long Outturn, long Received, long Delivered)>(
				"SELECT a.name, cs.name, cs.outturn_bp, "
			  + "       COALESCE((SELECT SUM(qty_g) FROM cmr_receipts r WHERE r.season_id = cs.id AND r.status = 'POSTED'), 0), "
			  + "       COALESCE((SELECT SUM(qty_g) FROM cmr_deliveries d WHERE d.season_id = cs.id AND d.status = 'POSTED'), 0) "
			  + "FROM cmr_seasons cs JOIN agencies a ON a.id = cs.agency_id WHERE cs.branch_id = @b AND cs.status = 'OPEN' ORDER BY cs.id",
				new { b = branch });
			foreach (var r in rows)
			{
				// Deliverable is received paddy times the season's outturn in basis points, 10,000
				// being 100%. For example, 100,000,000 g received at 6,700 bp gives 67,000,000 g,
				// shown as 670 quintals.
				var deliverable = new Weight(r.Received).Percent(new BasisPoints((int)r.Outturn)).Grams;
				// The balance goes negative once deliveries pass the deliverable. Progress is 0
				// instead of a division by zero when the deliverable is zero.
				cmr.Add(new DashCmr(
					$"{r.Agency} — {r.Name}",
					Qtl(deliverable),
					Qtl(r.Delivered),
					Qtl(deliverable - r.Delivered),
					deliverable == 0 ? 0m : Math.Round(r.Delivered * 100m / deliverable, 1)));
			}
		}

		// ── Last seven days by day, purchase and sales side by side — only for someone who can see either side ──
		var days = new List<DashDay>();
		if (canPurchase || canSales)
		{
			// Six days back plus today makes seven.
			var first = today.AddDays(-6);
			var buy = canPurchase
				? (await c.QueryAsync<(string D, long G)>(
					"SELECT bill_date, SUM(net_g) FROM purchase_bills WHERE branch_id = @b AND status = 'POSTED' "
				  + "AND bill_date BETWEEN @f AND @t GROUP BY bill_date", new { b = branch, f = DbFormat.Date(first), t })).ToDictionary(x => x.D, x => x.G)
				: new Dictionary<string, long>();
			var sell = canSales
				? (await c.QueryAsync<(string D, long G)>(
					"SELECT si.invoice_date, SUM(l.qty_g) FROM sales_invoices si JOIN sales_invoice_lines l ON l.invoice_id = si.id "
				  + "WHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @f AND @t GROUP BY si.invoice_date", new { b = branch, f = DbFormat.Date(first), t })).ToDictionary(x => x.D, x => x.G)
				: new Dictionary<string, long>();
			// Every day is emitted, so a day with nothing posted shows zero. Keys line up only
			// because DbFormat.Date formats both the query results and the lookups.
			for (var d = first; d <= today; d = d.AddDays(1))
			{
				var id = DbFormat.Date(d);
				days.Add(new DashDay(d, Qtl(buy.GetValueOrDefault(id)), Qtl(sell.GetValueOrDefault(id))));
			}
		}

		return new Dashboard(today_, month, stock, money, pending, cmr, days);
	}
}
