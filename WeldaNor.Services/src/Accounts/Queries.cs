namespace WeldaNor.Services.Accounts;

using WeldaNor.Domain;

/// <summary>One row of an account's ledger, with the running balance after it posts.</summary>
/// <param name="Date">The day the line posts, as yyyy-MM-dd.</param>
/// <param name="VoucherNo">The voucher the line belongs to.</param>
/// <param name="Type">The voucher type.</param>
/// <param name="Particulars">The other account on the other side of the voucher.</param>
/// <param name="Narration">The lines narration, or the vouchers when the line has none.</param>
/// <param name="Debit">The debit amount the account carries, not the signed flow.</param>
/// <param name="Credit">The credit amount the account carries, not the signed flow.</param>
/// <param name="Balance">The signed running balance after posting, positive a debit.</param>
public sealed record LedgerRow(
    string Date,
    string VoucherNo,
    string Type,
    string Particulars,
    string Narration,
    decimal Debit,
    decimal Credit,
    decimal Balance)
{
    /// <summary>The balance shown in money, with Dr or Cr, 0.00 when it is zero.</summary>
    public string BalanceText
        => Balance == 0 ? "0.00" : $"{new Money((long)(Math.Abs(Balance) * 100m))} {(Balance > 0 ? "Dr" : "Cr")}";
}

/// <summary>One account's standing balance, for trial balance and the accounts list.</summary>
/// <param name="AccountId">The account id.</param>
/// <param name="Name">The account nickname the user types.</param>
/// <param name="Kind">The account kind: a ledger, a member, or a broker.</param>
/// <param name="Village">The village the account falls under, empty when it has none.</param>
/// <param name="Phone">The phone number, empty when it has none.</param>
/// <param name="Balance">The signed balance, positive a debit standing.</param>
public sealed record BalanceRow(
    long AccountId,
    string Name,
    string Kind,
    string Village,
    string Phone,
    decimal Balance)
{
    /// <summary>The balance carried as a debit, never negative.</summary>
    public decimal Debit => Balance > 0 ? Balance : 0;

    /// <summary>The balance carried as a credit, never negative.</summary>
    public decimal Credit => Balance < 0 ? -Balance : 0;

    /// <summary>The account kind in the clerk's words.</summary>
    public string KindText => AccountKinds.Label(Kind);
}
