namespace WeldaNor.Services.Purchase;

/// <summary>
/// Defaults for a purchase entry. Percent/kg values are decimals; callers convert
/// them to the integer basis points and grams the engine works in.
/// </summary>
public sealed record PurchaseDefaults(
    decimal StdMoisturePercent = 17m,
    decimal MoistureFactorKg = 1.0m,    // deduction per % above the standard, per 100 kg
    decimal BagTareKg = 0.6m,           // 600 g
    string TharuguBasis = "PER_QTL",
    decimal TharuguKg = 0m,
    decimal HamaliPerBag = 0m,
    decimal RatePerQtl = 0m,
    long? GodownId = null);
