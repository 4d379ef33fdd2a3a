namespace WeldaNor.Services.Licensing;

/// <summary>
/// What the customer sends to us to be licensed: just the machine.
/// No commercial details, no signature of their own — they are proving nothing,
/// only identifying the machine to be authorised.
/// </summary>
public sealed record LicenseRequest(string Product, int FormatVersion, string MachineName, MachineFingerprint Fingerprint);
