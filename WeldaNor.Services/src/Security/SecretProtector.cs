using System.Security.Cryptography;
using System.Text;

namespace WeldaNor.Services.Security;

/// <summary>
/// Keeps a secret (the server's pairing code, camera passwords) at rest on this machine with
/// Windows DPAPI, machine scope, as LicenseService keeps its state: the stored text is useless
/// on any other PC.
/// </summary>
public static class SecretProtector
{
    private static readonly byte[] Entropy = "WeldaNor.Secret.v1"u8.ToArray();

    public static string Protect(string secret)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine));

    /// <summary>The secret, or null when there is none or it cannot be read on this machine.</summary>
    public static string? TryUnprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
            return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
