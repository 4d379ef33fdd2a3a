/*
 * Holds an immutable row type describing one sales line.
 */
namespace WeldaNor.Services.Sales;

/// <summary>
/// Positional record with value equality over all fields; the nullable fields may be absent.
/// </summary>
public sealed record SalesLineRow(
    int LineNo,
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    long GodownId,
    string GodownName,
    string? HsnCode,
    int Bags,
    long QtyG,
    long RateP,
    long TaxableP,
    int GstRateBp,
    long CgstP,
    long SgstP,
    long IgstP,
    string? Lots);
