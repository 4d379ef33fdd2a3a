namespace WeldaNor.Services.Reports;

/// <summary>One CMR season's committed-vs-delivered position.</summary>
public sealed record DashCmr(string Season, decimal DueQtl, decimal DeliveredQtl,
    decimal BalanceQtl, decimal Percent);

/// <summary>One business day's procurement and sales volume.</summary>
public sealed record DashDay(DateOnly Date, decimal PurchaseQtl, decimal SalesQtl);

/// <summary>
/// Home-page dashboard rollup. Quantities are in quintals; the money and pending
/// sections may be <c>null</c>.
/// </summary>
public sealed record Dashboard(DashToday Today, DashMonth Month,
    IReadOnlyList<DashStock> Stock, DashMoney? Money, DashPending? Pending,
    IReadOnlyList<DashCmr> Cmr, IReadOnlyList<DashDay> Days);
