using System.Collections.Generic;

namespace WeldaNor.Services.Milling;

/// <summary>An available stock lot for pickers (batch + godown) with current stock.</summary>
public sealed record AvailableLot(long BatchId, string BatchNo, long GodownId, string GodownName,
    long ItemId, string ItemName, long? VarietyId, string? VarietyName, int Bags, decimal Kg)
{
    /// <summary>
    /// Shows the variety when known, else the item name; Kg keeps up to three decimals and drops
    /// trailing zeros, so 1234.500 reads "1,234.5 kg" (separators follow the current culture).
    /// </summary>
    public string Display => $"{BatchNo}  ·  {VarietyName ?? ItemName}  ·  {GodownName}  ·  {Kg:#,##0.###} kg";
}

/// <summary>
/// An item a batch can produce; Category is optional.
/// </summary>
public sealed record OutputItem(long Id, string Name, string? Category);

/// <summary>One input (Paddy in) line of a batch row.</summary>
public sealed record MillingInputLine(long BatchId, long GodownId, decimal Kg, int Bags);

/// <summary>One output (Rice/Bran out) line of a batch row.</summary>
public sealed record MillingOutputLine(long ItemId, long? VarietyId, long GodownId, decimal Kg, int Bags);

/// <summary>A milling batch row (grid item) with its input/output lines.</summary>
public sealed record MillingInput(long Id, long RowVersion, string? Process, long? MachineId, string? Remarks,
    IReadOnlyList<MillingInputLine> Inputs, IReadOnlyList<MillingOutputLine> Outputs);
