namespace WeldaNor.Services.Licensing;

/// <summary>The outcome of checking the stored licence against this machine.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Only Valid is a usable state; every other member names a reason the license fails.
    /// </summary>
    Valid,
    NotActivated,
    Invalid,
    WrongProduct,
    HardwareMismatch,
    ClockTampered,
    Expired,
    PaymentLocked,
    /// <summary>
    /// Earlier names (of NotActivated, HardwareMismatch and the read-only Expired/PaymentLocked);
    /// LicenseService no longer produces them.
    /// </summary>
    Missing,
    MachineMismatch,
    ReadOnlyExpiredDemo,
    ReadOnlyExpired,
}
