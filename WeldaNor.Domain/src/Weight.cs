using System.Globalization;

namespace WeldaNor.Domain;

/// <summary>
///     A weight, held as whole grams. The user-facing unit is kilograms and quintals
///     (1 quintal = 100 kg); tonnes are available for display where that helps.
/// </summary>
public readonly record struct Weight(long Grams) : IComparable<Weight>
{
    public const long GramsPerKg = 1000;
    public const long GramsPerQuintal = 100_000;
    public const long GramsPerTonne = 1_000_000;

    public static readonly Weight Zero = new(0);

    public decimal Kg => Grams / 1000m;

    public decimal Quintals => Grams / 100_000m;

    public decimal Tonnes => Grams / 1_000_000m;

    public static Weight FromKg(decimal kg)
    {
        // Input finer than a gram is rounded, so 1.0005 kg becomes 1001 g.
        return new Weight((long)Math.Round(kg * GramsPerKg, 0, MidpointRounding.AwayFromZero));
    }

    public static Weight FromQuintals(decimal quintals)
    {
        return new Weight((long)Math.Round(quintals * GramsPerQuintal, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    ///     The amount at `ratePerQuintal`. Arithmetic is kept exact in decimal, then rounded
    ///     half away from zero to the nearest paise.
    /// </summary>
    public Money AmountAtRatePerQuintal(Money ratePerQuintal)
    {
        // Multiplying before dividing keeps the rate whole. For 250 kg at ₹2,150.00 per quintal,
        // 250000 × 215000 / 100000 = 537500 paise, which is ₹5,375.00.
        var paise = (long)Math.Round(Grams * (decimal)ratePerQuintal.Paise / GramsPerQuintal,
            0, MidpointRounding.AwayFromZero);
        return new Money(paise);
    }

    /// <summary>This weight as a share of <paramref name="total" />, in basis points (10000 = 100%) —
    ///     how an overhead divides between the paddy and the rice sold against one PPV lot.</summary>
    public BasisPoints ShareOf(Weight total)
    {
        // A zero total gives a zero share instead of a division error.
        if (total.Grams == 0) return BasisPoints.Zero;
        // For example, 30 kg of 120 kg is 2500 points. Each share is rounded on its own, so three
        // equal thirds come to 3333 points each and total 9999.
        var bps = (long)Math.Round((decimal)Grams * 10_000 / total.Grams,
            0, MidpointRounding.AwayFromZero);
        return new BasisPoints((int)bps);
    }

    /// <summary>This weight <paramref name="rate" /> percent of itself — how paddy loss is taken:
    ///     3% of 130 kg of paddy is 3.90 kg. Rounds to the nearest gram.</summary>
    public Weight Percent(BasisPoints rate)
    {
        // The product is checked in long arithmetic, so an overflow throws. For example, 1001 g at
        // 250 points is 25.025 g, which rounds to 25 g.
        return new Weight((long)Math.Round((decimal)checked(Grams * rate.Value) / 10_000,
            0, MidpointRounding.AwayFromZero));
    }

    public static Weight operator +(Weight a, Weight b)
    {
        return new Weight(checked(a.Grams + b.Grams));
    }

    public static Weight operator -(Weight a, Weight b)
    {
        return new Weight(checked(a.Grams - b.Grams));
    }

    public static Weight operator -(Weight a)
    {
        return new Weight(checked(-a.Grams));
    }

    /// <summary>A per-item weight repeated over a count of items.</summary>
    public static Weight operator *(Weight a, int count)
    {
        // The product is checked, and a zero count gives zero.
        return new Weight(checked(a.Grams * count));
    }

    public static bool operator <(Weight a, Weight b)
    {
        return a.Grams < b.Grams;
    }

    public static bool operator >(Weight a, Weight b)
    {
        return a.Grams > b.Grams;
    }

    public static bool operator <=(Weight a, Weight b)
    {
        return a.Grams <= b.Grams;
    }

    public static bool operator >=(Weight a, Weight b)
    {
        return a.Grams >= b.Grams;
    }

    public int CompareTo(Weight other)
    {
        return Grams.CompareTo(other.Grams);
    }

    public override string ToString()
    {
        // Up to three decimals keep every gram visible while trailing zeros drop, so 1500 g shows
        // as "1.5 kg".
        return Kg.ToString("#,##0.###", CultureInfo.InvariantCulture) + " kg";
    }
}
