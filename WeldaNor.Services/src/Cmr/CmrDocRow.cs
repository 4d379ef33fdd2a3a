/*
 * Holds one document row as an immutable positional record that pairs each referenced godown and
 * item id with its name.
 */
namespace WeldaNor.Services.Cmr;

/// <summary>
/// Being a record, two rows are equal only when every property matches, RowVersion included.
/// </summary>
public sealed record CmrDocRow(
    long Id,
    string Kind,
    string No,
    string Date,
    long SeasonId,
    string Status,
    string? Reference,
    string? Place,
    string? VehicleNumber,
    long GodownId,
    string GodownName,
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    int Bags,
    decimal Kg,
    long? WeighmentId,
    string? SlipNo,
    string? Remarks,
    string? CancelReason,
    long RowVersion);
