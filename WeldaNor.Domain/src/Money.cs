using System.Globalization;

namespace WeldaNor.Domain;

/// <summary>
///     An amount of rupees, held as whole paise so it never accumulates binary floating-point
///     error. Amounts here are small (payments, salaries, and -- never reachable -- land
///     purchase values in rupees), so 64-bit integer maths is enough.
/// </summary>
public readonly record struct Money(long Paise) : IComparable<Money>
{
    public static readonly Money Zero = new(0);

    private static readonly CultureInfo IndianCulture = CultureInfo.GetCultureInfo("en-IN");

    public decimal Rupees => Paise / 100m;

    public static Money FromRupees(decimal rupees)
    {
        // Midpoints round away from zero, so 0.005 rupees becomes 1 paise and -0.005 becomes -1
        // paise.
        return new Money((long)Math.Round(rupees * 100m, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>The same amount rounded to the nearest whole rupee (paise part zeroed). Receivable
    ///     amounts are set this way — the sub-rupee remainder is traded away — so every amount
    ///     the farmer owes is a round figure. Stays in paise, since
    ///     <see cref="Paise" /> is this type's storage.</summary>
    public Money RoundToRupee()
    {
        // Only the whole-rupee figure is scaled back to paise, so ₹12.50 becomes ₹13.00 and
        // ₹-12.50 becomes ₹-13.00. The checked multiply throws on overflow instead of wrapping.
        return new Money(checked((long)Math.Round(Rupees, 0, MidpointRounding.AwayFromZero) * 100));
    }

    public Money MultiplyBy(decimal factor)
    {
        return new Money((long)Math.Round(Paise * factor, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>This amount <paramref name="rate" /> percent of itself — how a percent discount or
    ///     overhead takes its cut. Exact at basis-point granularity (0.01%), rounded to the paise.</summary>
    public Money Percent(BasisPoints rate)
    {
        // For example, 150 points of ₹33.33 is 3333 × 0.015 = 49.995 paise, which rounds to 50
        // paise.
        return MultiplyBy(rate.Value / 10_000m);
    }

    public static Money operator +(Money a, Money b)
    {
        // Sums are checked, so an overflow throws instead of wrapping to an amount of the wrong
        // sign.
        return new Money(checked(a.Paise + b.Paise));
    }

    public static Money operator -(Money a, Money b)
    {
        return new Money(checked(a.Paise - b.Paise));
    }

    public static Money operator -(Money a)
    {
        return new Money(checked(-a.Paise));
    }

    public static bool operator <(Money a, Money b)
    {
        return a.Paise < b.Paise;
    }

    public static bool operator >(Money a, Money b)
    {
        return a.Paise > b.Paise;
    }

    public static bool operator <=(Money a, Money b)
    {
        return a.Paise <= b.Paise;
    }

    public static bool operator >=(Money a, Money b)
    {
        return a.Paise >= b.Paise;
    }

    public int CompareTo(Money other)
    {
        return Paise.CompareTo(other.Paise);
    }

    public override string ToString()
    {
        // The en-IN culture groups digits in lakhs and crores, so 1234567.80 shows as
        // 12,34,567.80.
        return Rupees.ToString("N2", IndianCulture);
    }
}
