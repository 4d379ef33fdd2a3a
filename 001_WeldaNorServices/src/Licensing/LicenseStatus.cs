namespace WeldaNor.Services.Licensing;

/// <summary>The outcome of checking the stored licence against this machine.</summary>
public enum LicenseStatus
{
    Valid,
    Missing,
    Invalid,
    WrongProduct,
    MachineMismatch,
    Expired,
    /// <summary>
    /// Both read-only statuses still allow login but never transactions.
    /// </summary>
    ReadOnlyExpiredDemo,
    ReadOnlyExpired,
}
