using System.Reflection;

namespace WeldaNor.Services.Licensing;

/// <summary>
/// The public keys baked into the app, used to <i>verify</i> a signed activation key.
/// Holds no private material.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>Online public key (P-256).</summary>
    public const string OnlinePem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZHKg7kpcyLPN5YdUb9Spxo3z2b2g\n" +
        "6DCo4Jl5w9JkpKa+AXmsO9sfmvd8lWvIhzk+gJDM6pUpWDl7ewOacfOINA==\n" +
        "-----END PUBLIC KEY-----";

    private static string Load()
    {
        var asm = typeof(LicensePublicKey).Assembly;
        // Matched by suffix because manifest names carry the default namespace and folder path.
        // Pem loads during type initialization, so a missing resource fails on first use of this
        // class.
        var resource = asm.GetManifestResourceNames()
                          .FirstOrDefault(n => n.EndsWith("license-public.pem", StringComparison.Ordinal))
                       ?? throw new InvalidOperationException(
                              "License public key resource is missing from the build.");

        // Cannot be null here: the name came from GetManifestResourceNames.
        using var stream = asm.GetManifestResourceStream(resource)!;
        using var reader = new System.IO.StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The public key embedded in the build as a resource.</summary>
    public static string Pem { get; } = Load();

    /// <summary>Candidate keys to try when verifying a key.</summary>
    public static IReadOnlyList<string> Trusted { get; } =
    [
        Pem,
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZHKg7kpcyLPN5YdUb9Spxo3z2b2g\n" +
        "6DCo4Jl5w9JkpKa+AXmsO9sfmvd8lWvIhzk+gJDM6pUpWDl7ewOacfOINA==\n" +
        "-----END PUBLIC KEY-----",
    ];
}
