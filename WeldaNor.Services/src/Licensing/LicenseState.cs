namespace WeldaNor.Services.Licensing;

/// <summary>The licence column as checked against this machine's fingerprint.</summary>
/// <param name="Status">How well the stored key matches this machine, and whether it is valid.</param>
/// <param name="License">The decoded key. Null when no valid key is present.</param>
/// <param name="Message">A plain-language line for the UI.</param>
public sealed record LicenseState(LicenseStatus Status, LicensePayload? License, string Message)
{
    /// <summary>True when transactions may be added.</summary>
    public bool AllowsTransactions => Status == LicenseStatus.Valid;

    /// <summary>True when the user may still log in, read-only when expired or payment-locked.</summary>
    public bool AllowsLogin => Status is LicenseStatus.Valid or LicenseStatus.Expired or LicenseStatus.PaymentLocked;
}
