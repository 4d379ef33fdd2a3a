namespace WeldaNor.Services.Purchase;

/// <summary>Tharugu basis: PER_QTL = per quintal; PER_BAG = per bag.</summary>
public static class TharuguBasis
{
    /// <summary>
    /// These basis codes are persisted, so changing a string orphans rows that already hold the old
    /// value.
    /// </summary>
    public const string PerQuintal = "PER_QTL";
    public const string PerBag = "PER_BAG";
}
