namespace WeldaNor.Services.Weighing;

/// <summary>Which value slot a weighing occupies: gross (1st weighing) or tare (2nd). Net is derived.</summary>
public enum WeighSide
{
    /// <summary>
    /// Net has no slot of its own and is always computed as Gross minus Tare.
    /// </summary>
    Gross,
    Tare,
}
