/*
 * Immutable records that carry dashboard figures: today's activity, month totals, stock lines,
 * money positions and pending counts, each compared by value.
 */
namespace WeldaNor.Services.Reports;

/// <summary>Live numbers for the dashboard.</summary>
public sealed record DashToday(
    int VehiclesInside,
    int Weighments,
    decimal WeighedQtl,
    int PurchaseBills,
    decimal PurchaseQtl,
    decimal PurchaseAmount,
    int SalesInvoices,
    decimal SalesQtl,
    decimal SalesAmount,
    decimal MilledQtl,
    decimal RiceQtl);

/// <summary>
/// OutturnPercent is nullable, so a month can carry totals with no percentage.
/// </summary>
public sealed record DashMonth(
    decimal PurchaseQtl,
    decimal PurchaseAmount,
    decimal SalesQtl,
    decimal SalesAmount,
    decimal MilledQtl,
    decimal? OutturnPercent);

/// <summary>
/// One stock line per Label, giving its Qtl and Bags together.
/// </summary>
public sealed record DashStock(string Label, decimal Qtl, int Bags);

public sealed record DashMoney(decimal Cash, decimal Bank, decimal ToReceive, decimal ToPay);

public sealed record DashPending(int PurchaseWeighments, int Dispatches, int CmrWeighments);
