namespace WeldaNor.Services.Cmr;

/// <summary>A CMR-relevant weighment that has no CMR row yet.</summary>
public sealed record PendingCmrWeighment(
    long WeighmentId,
    string SlipNo,
    string VehicleNumber,
    string BusinessDate,
    long? AgencyId,
    string AgencyName,
    long? ItemId,
    long? VarietyId,
    int? Bags,
    string ReferenceNo,
    decimal NetKg);

/// <summary>Minimal editable shape for <see cref="CmrService.SaveReceiptAsync"/>.</summary>
public sealed record CmrReceiptInput(
    long Id,
    long RowVersion,
    long SeasonId,
    long? WeighmentId,
    string? VehicleNumber,
    string? TruckSheetNo,
    string? Centre,
    long GodownId,
    long ItemId,
    long? VarietyId,
    int Bags,
    decimal Kg,
    string? Remarks);

/// <summary>Minimal editable shape for <see cref="CmrService.SaveDeliveryAsync"/>.</summary>
public sealed record CmrDeliveryInput(
    long Id,
    long RowVersion,
    long SeasonId,
    string? AckNo,
    string? Depot,
    string? VehicleNumber,
    long GodownId,
    long ItemId,
    long? VarietyId,
    int Bags,
    decimal Kg,
    string? Remarks);
