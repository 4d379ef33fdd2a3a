using System.Collections.Generic;

namespace WeldaNor.Services.Sales;

/// <summary>
/// A live store position that stock can be sold from (bags &amp; kg), with the names needed for display
/// and weighment matching.
/// </summary>
public sealed record SaleableStock(
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    long GodownId,
    string GodownName,
    int Bags,
    decimal Kg)
{
    /// <summary>
    /// The variety segment is left out when VarietyName is null. Kg shows group separators and up
    /// to three decimals with trailing zeros dropped, so 1250.5 gives "1,250.5 kg" and 40 gives "40
    /// kg", using current-culture separators.
    /// </summary>
    public string Display => $"{ItemName}{(VarietyName is null ? "" : " · " + VarietyName)}  ·  {GodownName}  ·  {Kg:#,##0.###} kg";
}

/// <summary>A sales line: move <c>Kg</c> of stock worth <c>Bags</c> bags, sold at <c>RatePerQtl</c> (₹/qtl).</summary>
public sealed record SalesLineInput(
    long ItemId,
    long? VarietyId,
    long GodownId,
    int Bags,
    decimal Kg,
    decimal RatePerQtl);

/// <summary>
/// A sales invoice: a customer, the originating weighment (if any), the seller's own vehicle number,
/// and one or more lines.
/// </summary>
public sealed record SalesInvoiceInput(
    long Id,
    long RowVersion,
    long CustomerId,
    long? WeighmentId,
    string? VehicleNumber,
    string? Remarks,
    IReadOnlyList<SalesLineInput> Lines);
