using WeldaNor.Domain;

namespace WeldaNor.Tests;

/// <summary>The rounding and conversion rules money and weight rest on.</summary>
public class DomainTests
{
    [Fact]
    public void MoneyRoundsHalfAwayFromZeroToThePaisaAndToTheRupee()
    {
        Assert.Equal(1235, Money.FromRupees(12.345m).Paise);
        Assert.Equal(-1235, Money.FromRupees(-12.345m).Paise);
        Assert.Equal(1300, new Money(1250).RoundToRupee().Paise);
        Assert.Equal(1200, new Money(1249).RoundToRupee().Paise);
        Assert.Equal(625, new Money(12500).Percent(new BasisPoints(500)).Paise);
    }

    [Fact]
    public void WeightConvertsBetweenGramsKgAndQuintalsAndPricesPerQuintal()
    {
        Assert.Equal(1234568, Weight.FromKg(1234.5675m).Grams);
        Assert.Equal(2.5m, Weight.FromQuintals(2.5m).Quintals);
        Assert.Equal(250m, Weight.FromQuintals(2.5m).Kg);
        // 2,500.5 kg at Rs 2,150.00 per quintal = Rs 53,760.75
        Assert.Equal(5376075, Weight.FromKg(2500.5m).AmountAtRatePerQuintal(new Money(215000)).Paise);
    }

    [Fact]
    public void ShareAndPercentAreInBasisPointsAndAZeroTotalGivesZero()
    {
        Assert.Equal(6700, new Weight(6_700_000).ShareOf(new Weight(10_000_000)).Value);
        Assert.Equal(0, new Weight(5).ShareOf(Weight.Zero).Value);
        Assert.Equal(1250, BasisPoints.FromPercent(12.5m).Value);
        Assert.Equal(17_000, new Weight(100_000).Percent(new BasisPoints(1700)).Grams);
    }
}
