/*
 * Maps each account-kind code to its display label, and falls back to the raw code when a kind is
 * unknown.
 */
namespace WeldaNor.Services.Accounts;

/// <summary>The chart-of-accounts groups, each with its code and the label the UI shows for it.</summary>
public static class AccountKinds
{
    public static readonly IReadOnlyList<(string Code, string Label)> All =
    [
        ("CASH", "Cash"), ("BANK", "Bank account"), ("PARTY", "Party (supplier / customer)"),
        ("PURCHASE", "Purchase"), ("SALES", "Sales"), ("DUTIES_TAXES", "Duties & taxes"),
        ("DIRECT_EXPENSE", "Direct expense (wages, power, hamali)"), ("INDIRECT_EXPENSE", "Indirect expense (office, rent)"),
        ("DIRECT_INCOME", "Direct income"), ("INDIRECT_INCOME", "Indirect income"), ("CAPITAL", "Capital"),
        ("LOAN", "Loan"), ("FIXED_ASSET", "Fixed asset"), ("OTHER", "Other"),
    ];

    /// <summary>
    /// An unmatched kind yields the default tuple, whose Label is null, so the code itself is
    /// returned: "BANK" gives "Bank account", while "XYZ" stays "XYZ".
    /// </summary>
    public static string Label(string kind) => All.FirstOrDefault(k => k.Code == kind).Label ?? kind;
}
