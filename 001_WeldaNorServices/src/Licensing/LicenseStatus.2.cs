namespace WeldaNor.Services.Licensing;

/// <summary>State of the installed license.</summary>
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
    PaymentLocked
}
