namespace WeldaNor.Services.Accounts;

/// <summary>An account as the UI lists it. <see cref="Display"/> is "Name — Village" when it has a village,
/// so two accounts with the same name are told apart.</summary>
public sealed record AccountInfo(long Id, string Name, string Kind, long? PartyId, string? SystemKey, string? Village, string? Phone, decimal Opening, bool IsActive, long RowVersion)
{
    /// <summary>
    /// Only null leaves the village out. An empty village still gives "Name — ". For example,
    /// Ramesh with village Kota shows as "Ramesh — Kota".
    /// </summary>
    public string Display => Village is null ? Name : $"{Name} — {Village}";
    /// <summary>
    /// A kind missing from AccountKinds shows its raw code instead of a label.
    /// </summary>
    public string KindText => AccountKinds.Label(Kind);
    /// <summary>True for CASH and BANK accounts.</summary>
    public bool IsCashOrBank => Kind is "CASH" or "BANK";
}

/// <summary>Input for a cash or bank voucher: the cash side, the other account, the amount and its details.</summary>
public sealed record CashVoucherInput(long Id, long RowVersion, string Type, DateOnly Date,
    long CashAccountId, long PartyAccountId, decimal Amount, string Mode, string? Reference, string? Narration);

/// <summary>A voucher row as the vouchers list shows it.</summary>
public sealed record VoucherRow(long Id, string VoucherNo, string Date, string Type, string Status, long? CashAccountId, long? PartyAccountId, string Particulars, decimal Amount, string? Mode, string? Reference, string? Narration, string? SourceDocType, long RowVersion);
