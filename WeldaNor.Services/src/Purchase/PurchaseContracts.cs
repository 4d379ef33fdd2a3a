using WeldaNor.Domain;

// Contracts for the purchase weighment -> purchase bill flow.
// The purchase module owns its own shapes, separate from Billing's weighment types.
namespace WeldaNor.Services.Purchase;

/// <summary>A purchase weighment eligible for bill linking.</summary>
public sealed record PendingWeighment(
    long WeighmentId, string SlipNo, long GateEntryId, string VehicleNumber,
    string BusinessDate, long? PartyId, string? PartyName, long? ItemId, long? VarietyId,
    int? Bags, decimal NetKg);

/// <summary>Editable purchase-bill fields. ItemId/VarietyId/PartyId are carry-forwards from
/// the weighment, editable here because a purchase bill is where the item/variety is entered
/// under the purchase module. TharuguBasis is nullable.</summary>
public sealed record PurchaseBillInput(
    long Id,
    long RowVersion,
    long? WeighmentId,
    long SupplierId,
    long? BrokerId,
    long GodownId,
    long ItemId,
    long? VarietyId,
    int Bags,
    decimal GrossKg,
    decimal BagTareKg,
    decimal? MoisturePercent,
    decimal StdMoisturePercent,
    decimal MoistureFactorKg,
    string? TharuguBasis,
    decimal TharuguKg,
    decimal OtherDeductionKg,
    decimal RatePerQtl,
    decimal HamaliPerBag,
    decimal OtherCharges,
    string? OtherChargesNote,
    string? Remarks);
