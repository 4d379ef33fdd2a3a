using System.Globalization;

namespace WeldaNor.Domain;

/// <summary>
///     A percentage held as whole basis points — 100 points per percent, 10,000 per whole — so a rate
///     is exact and never accumulates binary floating-point error: 12.5% is <c>1250</c>. Used for the
///     two percentages money and weight carry, a cash discount and paddy-transport loss, each entered
///     to two decimal places (0.01%).
/// </summary>
public readonly record struct BasisPoints(int Value) : IComparable<BasisPoints>
{
    public static readonly BasisPoints Zero = new(0);

    public decimal Percent => Value / 100m;

    /// <summary>A percentage as typed: <c>12.5</c> becomes 1250 points; rounds to the nearest whole point.</summary>
    public static BasisPoints FromPercent(decimal percent)
    {
        // Midpoints round away from zero, so 12.345 becomes 1235 points.
        return new BasisPoints((int)Math.Round(percent * 100m, 0, MidpointRounding.AwayFromZero));
    }

    public int CompareTo(BasisPoints other)
    {
        return Value.CompareTo(other.Value);
    }

    public override string ToString()
    {
        // The text always has two decimals in invariant culture, so 1250 points shows as "12.50
        // %".
        return Percent.ToString("0.00", CultureInfo.InvariantCulture) + " %";
    }
}
