using WeldaNor.Domain;

namespace WeldaNor.Services.Purchase;

/// <summary>All values are integers: grams for weight/deductions, paise for money, basis points for moisture.</summary>
public sealed record PurchaseCalcInput(
    long GrossG,
    int Bags,
    long BagTareG,
    int? MoistureBp,         // null = no sample, no moisture deduction
    int StdMoistureBp,
    long MoistureFactorG,    // deduction per 1% above the standard, per 100 kg
    string TharuguBasis,     // "PER_QTL" | "PER_BAG"
    long TharuguG,
    long OtherDeductionG,
    long RateP,
    long HamaliPerBagP,
    long OtherChargesP);

public sealed record PurchaseCalcResult(
    long BagDeductionG,
    long MoistureDeductionG,
    long TharuguDeductionG,
    long OtherDeductionG,
    long NetG,
    long AmountP,
    long HamaliP,
    long OtherChargesP,
    long RoundOffP,         // signed
    long PayableP)
{
    public long TotalDeductionG => BagDeductionG + MoistureDeductionG + TharuguDeductionG + OtherDeductionG;
}

/// <summary>
/// Purchase rules:
/// <para>• Weight chain: bag-deducted → moisture% → tharugu → other.</para>
/// <para>• Charges: hamali = bags × per-bag rate; other charges = flat →
///    payable = round(amount − hamali − other charges).</para>
/// </summary>
public static class PurchaseCalc
{
    /// <summary>
    /// Validation runs before any arithmetic, and the steps run in a fixed order.
    /// </summary>
    public static PurchaseCalcResult Compute(PurchaseCalcInput i)
    {
        if (i.GrossG <= 0) throw new BusinessRuleException("Weight must be more than zero.");
        if (i.Bags < 0 || i.BagTareG < 0 || i.TharuguG < 0 || i.OtherDeductionG < 0 || i.MoistureFactorG < 0)
            throw new BusinessRuleException("Bags and deductions cannot be negative.");
        if (i.RateP <= 0) throw new BusinessRuleException("Enter the rate per quintal.");
        if (i.HamaliPerBagP < 0 || i.OtherChargesP < 0) throw new BusinessRuleException("Charges cannot be negative.");

        // Step 1 — bag weight: deducted FIRST, then percentages apply on the net weight.
        var bagDeductionG = checked(i.Bags * i.BagTareG);
        // Tare comes off first because the moisture and per-quintal tharugu deductions are both
        // worked on this bag-deducted weight.
        var netAfterBagsG = i.GrossG - bagDeductionG;
        if (netAfterBagsG <= 0)
            throw new BusinessRuleException("Bag weight is more than the total weight. Check the number of bags and bag weight.");

        // Step 2 — moisture: (actual − std) × factor per 100 kg of the bag-deducted weight; 0 at or below std.
        int excessBp = Math.Max(0, i.MoistureBp.GetValueOrDefault() - i.StdMoistureBp);
        // Dividing by 10,000,000 converts basis points to percent (÷100) and grams to hundreds of
        // kilograms (÷100,000). For example, 1,000,000 g with 200 bp excess and a 1,000 g factor
        // gives 20,000 g. A null moisture counts as 0, so a non-negative standard gives no
        // deduction.
        var moistureDeductionG = RoundKg((decimal)netAfterBagsG * excessBp * i.MoistureFactorG / 10000000m);

        // Step 3 — tharugu: per bag (flat per bag) or per quintal of the bag-deducted weight.
        var tharuguDeductionG = i.TharuguBasis switch
        {
            "PER_BAG" => checked(i.Bags * i.TharuguG),
            "PER_QTL" => RoundKg((decimal)netAfterBagsG * i.TharuguG / Weight.GramsPerQuintal),
            _ => throw new BusinessRuleException("Choose how tharugu is deducted (per quintal or per bag).")
        };

        // Step 4 — other deduction: flat grams, applied to the net weight.
        var netQtlG = netAfterBagsG - moistureDeductionG - tharuguDeductionG - i.OtherDeductionG;
        // The remaining weight must stay positive because it prices the bill.
        if (netQtlG <= 0) throw new BusinessRuleException("Deductions are more than the weight. Check moisture, tharugu and other deduction.");

        // Step 5 — amount on the net weight.
        var amountP = new Weight(netQtlG).AmountAtRatePerQuintal(new Money(i.RateP)).Paise;

        // Steps 6–7 — charges, then round to a rupee.
        var hamaliP = checked(i.Bags * i.HamaliPerBagP);
        var raw = new Money(amountP - hamaliP - i.OtherChargesP);
        // The sign is checked before rounding, so a small negative amount is rejected rather than
        // rounded.
        if (raw.Paise < 0) throw new BusinessRuleException("Charges are more than the bill amount.");
        var payable = raw.RoundToRupee();

        // RoundOffP is payable minus raw, so it is negative when rounding went down.
        return new PurchaseCalcResult(
            bagDeductionG, moistureDeductionG, tharuguDeductionG, i.OtherDeductionG, netQtlG,
            amountP, hamaliP, i.OtherChargesP,
            RoundOffP: payable.Paise - raw.Paise,
            PayableP: payable.Paise);
    }

    /// <summary>Grams → whole kilograms (half away from zero), back to grams.</summary>
    private static long RoundKg(decimal grams) => checked((long)Math.Round(grams / Weight.GramsPerKg, 0, MidpointRounding.AwayFromZero) * Weight.GramsPerKg);
}
