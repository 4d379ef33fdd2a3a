using System.Text.Json.Serialization;

namespace WeldaNor.Services.Licensing;

/// <summary>
/// What a signed activation key carries. Signed wholesale as JSON, so the customer
/// can read it back in support and the signature covers exactly these values.
/// </summary>
/// <param name="LicenseId">The licence number, or RSDEMO-* for demos.</param>
/// <param name="Product">The product code, e.g. "WELDANOR".</param>
/// <param name="CustomerName">The licensed customer.</param>
/// <param name="CustomerGstin">The customer's tax registration number, if any.</param>
/// <param name="Fingerprint">The machine the key is issued for.</param>
/// <param name="IssuedOn">Date of issue.</param>
/// <param name="ExpiresOn">Date the licence expires.</param>
/// <param name="PaymentLockOn">Optional reminder date, independent of <paramref name="ExpiresOn"/>.</param>
/// <param name="Modules">Enabled module codes. Strings, not an enum — a new module is a new string, not a new binary.</param>
/// <param name="MaxWeighbridges">Number of weighbridges allowed.</param>
/// <param name="MaxClientPcs">Number of client PCs allowed.</param>
public sealed record LicensePayload(
    string LicenseId,
    string Product,
    string CustomerName,
    string? CustomerGstin,
    MachineFingerprint Fingerprint,
    DateOnly IssuedOn,
    DateOnly ExpiresOn,
    DateOnly? PaymentLockOn,
    IReadOnlyList<string> Modules,
    int MaxWeighbridges,
    int MaxClientPcs)
{
    /// <summary>Licence id prefix of a demo activation key.</summary>
    public const string DemoPrefix = "RSDEMO-";

    /// <summary>
    /// Derived from LicenseId rather than carried as its own field, so demo status is always
    /// covered by the signature. JsonIgnore keeps it out of the signed JSON. The ordinal comparison
    /// means "rsdemo-" is not a demo.
    /// </summary>
    [JsonIgnore] public bool IsDemo => LicenseId.StartsWith(DemoPrefix, StringComparison.Ordinal);
}
