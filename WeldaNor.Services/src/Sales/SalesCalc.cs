using WeldaNor.Domain;

namespace WeldaNor.Services.Sales;

/// <summary>A completed OUTWARD_SALES weighment that has no POSTED invoice yet.</summary>
public sealed record PendingDispatch(long WeighmentId, string SlipNo, long GateEntryId, string VehicleNumber, string BusinessDate,
    long? PartyId, string? PartyName, long? ItemId, long? VarietyId, int? Bags, decimal NetKg);

/// <summary>One line's amounts, in paise.</summary>
public sealed record SalesLineCalc(long TaxableP, long CgstP, long SgstP, long IgstP);

/// <summary>An invoice's amounts, in paise; <see cref="Lines"/> follows the input order.</summary>
public sealed record SalesCalcResult(long TaxableP, long CgstP, long SgstP, long IgstP, long RoundOffP, long TotalP, IReadOnlyList<SalesLineCalc> Lines);

/// <summary>
/// The pure GST arithmetic of a sales invoice. Each line: taxable = kg-in-grams × rate per
/// quintal, rounded to the paisa; GST at the item's rate, intra-state as equal CGST and SGST
/// halves, inter-state as IGST. The total is rounded to the rupee and the difference is the
/// (signed) round-off.
/// </summary>
public static class SalesCalc
{
    /// <summary>The two-digit GST state code: the one given, else the GSTIN's first two digits.</summary>
    public static string? StateOf(string? stateCode, string? gstin)
    {
        if (!string.IsNullOrWhiteSpace(stateCode))
            return stateCode.Trim().PadLeft(2, '0');
        string g = gstin?.Trim() ?? "";
        return g.Length >= 2 && char.IsDigit(g[0]) && char.IsDigit(g[1]) ? g[..2] : null;
    }

    public static SalesCalcResult Compute(IReadOnlyList<(long QtyG, long RateP, int Bp)> lines, bool interState)
    {
        var calc = new List<SalesLineCalc>(lines.Count);
        foreach ((long qtyG, long rateP, int bp) in lines)
        {
            var taxable = new Money((long)Math.Round((decimal)qtyG * rateP / Weight.GramsPerQuintal, 0, MidpointRounding.AwayFromZero));
            if (interState)
            {
                calc.Add(new SalesLineCalc(taxable.Paise, 0, 0, taxable.Percent(new BasisPoints(bp)).Paise));
            }
            else
            {
                long half = taxable.MultiplyBy(bp / 20_000m).Paise;
                calc.Add(new SalesLineCalc(taxable.Paise, half, half, 0));
            }
        }
        long taxableP = calc.Sum(l => l.TaxableP), cgst = calc.Sum(l => l.CgstP), sgst = calc.Sum(l => l.SgstP), igst = calc.Sum(l => l.IgstP);
        var raw = new Money(taxableP + cgst + sgst + igst);
        Money total = raw.RoundToRupee();
        return new SalesCalcResult(taxableP, cgst, sgst, igst, total.Paise - raw.Paise, total.Paise, calc);
    }
}
