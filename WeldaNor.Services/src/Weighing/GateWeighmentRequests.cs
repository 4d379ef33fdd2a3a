/*
 * Holds two immutable request records: one with vehicle, party and load details for entering the
 * gate, and one with a weight reading for a gate entry on a weighbridge.
 */
namespace WeldaNor.Services.Weighing;

public sealed record GateInRequest(
    string VehicleNumber,
    string Purpose,
    long? PartyId,
    long? AgencyId,
    long? ItemId,
    long? VarietyId,
    int?  Bags,
    string? DriverName,
    string? DriverPhone,
    string? ReferenceNo,
    string? Remarks);

/// <summary>
/// Side, Kg and RawText are nullable, so a capture may leave out any of them.
/// </summary>
public sealed record CaptureRequest(
    long GateEntryId,
    long WeighbridgeId,
    WeighSide? Side,
    CaptureMode Mode,
    decimal? Kg,
    string? RawText,
    string? Reason);
