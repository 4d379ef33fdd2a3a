using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WeldaNor.Services.Licensing;

/// <summary>
/// Encoding the two <c>WELDANOR</c> tokens: a <b>Product ID</b> the customer sends
/// to be licensed, and the signed <b>activation key</b> that comes back. Plain Base64URL around
/// JSON — small, copy-paste friendly, easy to verify in support. Not encryption:
/// the payload is signed, not secret, and the activation key is meant to be re-readable.
/// </summary>
public static class LicenseCodec
{
    public const string Product = "WELDANOR";

    private const string RequestPrefix  = "RSREQ1-";
    private const string KeyPrefix      = "RSKEY1-";

    /// <summary>
    /// Shared by both tokens. Property names are matched case-sensitively on reading, so changing
    /// the naming policy would leave fields of keys already issued unread.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // ---- Product ID ----

    /// <summary>Encode a request to the single-line token the customer copies out.</summary>
    public static string EncodeRequest(LicenseRequest request)
        => RequestPrefix + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(request, Json));

    /// <summary>Decode a request the customer sent, back to its fields. Throws if not one of ours.</summary>
    public static LicenseRequest DecodeRequest(string text)
    {
        text = Compact(text);
        if (!text.StartsWith(RequestPrefix, StringComparison.Ordinal))
            throw new FormatException("Not a WeldaNor Product ID.");

        return JsonSerializer.Deserialize<LicenseRequest>(Base64Url.DecodeFromChars(text.AsSpan(RequestPrefix.Length)), Json)
               ?? throw new FormatException("Product ID is empty.");
    }

    // ---- Activation key ----

    /// <summary>Sign the payload with the vendor's private key and encode it.</summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact bytes. Verify checks the same bytes before parsing, so
        // JSON formatting never has to be reproduced.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // P1363 gives a fixed-length r||s signature rather than DER, 64 bytes for P-256. Verify
        // must name the same format or every key fails.
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // '.' is outside the Base64URL alphabet, so it can only be the separator between payload
        // and signature.
        return KeyPrefix + Base64Url.EncodeToString(json) + "." + Base64Url.EncodeToString(sig);
    }

    /// <summary>
    /// Verify a key against the vendor public key and return its payload.
    /// Throws <see cref="CryptographicException"/> if the signature does not match
    /// (tampered, or never signed by the vendor) and <see cref="FormatException"/> if
    /// the text is not one of ours.
    /// </summary>
    public static LicensePayload Verify(string key, ECDsa publicKey)
    {
        // Whitespace goes before the prefix check, so a key wrapped or indented in a mail still
        // matches.
        key = Compact(key);
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            throw new FormatException("Not a WeldaNor activation key.");

        // A valid key has exactly one '.'. None or a second one gives a length other than two and
        // is rejected.
        var parts = key[KeyPrefix.Length..].Split('.');
        if (parts.Length != 2)
            throw new FormatException("Activation key is incomplete.");

        var json = Base64Url.DecodeFromChars(parts[0].AsSpan());
        var sig  = Base64Url.DecodeFromChars(parts[1].AsSpan());

        // The signature is checked before deserializing, so JSON from an unsigned key is never
        // parsed.
        if (!publicKey.VerifyData(json, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Activation key signature is not valid.");

        return JsonSerializer.Deserialize<LicensePayload>(json, Json)
               ?? throw new FormatException("Activation key is empty.");
    }

    /// <summary>Strip anything whitespace so a key pasted across lines still decodes.</summary>
    private static string Compact(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (!char.IsWhiteSpace(c))
                sb.Append(c);
        return sb.ToString();
    }
}
