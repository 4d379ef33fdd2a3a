using WeldaNor.Domain;

namespace WeldaNor.Services.Milling;

/// <summary>
/// A milling-in line: the paddy input, with its kilos and bags as recorded.
/// </summary>
public sealed record MillingInputRow(long BatchId, string BatchNo, long GodownId,
    string GodownName, string ItemName, string VarietyName, decimal Kg, int Bags);

/// <summary>
/// A milling-out line (OUT): rice/by-product produced, with the lot it was stored under.
/// </summary>
public sealed record MillingOutputRow(long ItemId, string ItemName, string Category,
    long? VarietyId, string VarietyName, long GodownId, string GodownName, decimal Kg,
    int Bags, string LotNo);

/// <summary>
/// A milling header aggregate with its input and output lines.
/// <c>LossKg</c> = input − output.
/// </summary>
public sealed record MillingBatch(long Id, string BatchNo, string BatchDate, string Process,
    long? MachineId, string MachineName, decimal InputKg, decimal OutputKg, string Status,
    string? Remarks, string? CancelReason, long RowVersion,
    IReadOnlyList<MillingInputRow> Inputs, IReadOnlyList<MillingOutputRow> Outputs)
{
    /// <summary>Input kilos minus output kilos: the milling loss.</summary>
    public decimal LossKg => InputKg - OutputKg;
}

/// <summary>Pure milling math, shared by the service and its tests.</summary>
public static class MillingCalc
{
    /// <summary>
    /// The outturn of milling output over input, in whole basis points.
    /// </summary>
    public static int OutturnBp(long outputG, long inputG)
        => new Weight(outputG).ShareOf(new Weight(inputG)).Value;

    /// <summary>
    /// Distributes <paramref name="totalP"/> over parts proportionally to their gram weights.
    /// Each part but the last is rounded half away from zero; the last part takes the
    /// remainder, so the parts always add up to the total. A zero total weight yields all zeros.
    /// </summary>
    public static long[] SplitByWeight(long totalP, IReadOnlyList<long> grams)
    {
        // LINQ's long Sum is checked, so weights whose sum exceeds long throw OverflowException.
        var denom = grams.Sum();
        var result = new long[grams.Count];
        // An empty list or weights summing to zero returns all zeros, even when totalP is not
        // zero.
        if (denom == 0) return result;
        long allocated = 0;
        for (int i = 0; i < grams.Count; i++)
        {
            // Each part is computed in decimal so totalP times a weight cannot overflow long. The
            // last part takes whatever is left, so the parts always sum to totalP. For example,
            // 100 over [1,1,1] gives 33, 33, 34, and 1 over [1,1] gives 1, 0.
            result[i] = i == grams.Count - 1
                ? totalP - allocated
                : (long)Math.Round((decimal)totalP * grams[i] / denom,
                    MidpointRounding.AwayFromZero);
            allocated += result[i];
        }
        return result;
    }
}
