using System.Security.Cryptography;
using System.Text.Json;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Licensing;

/// <summary>
/// Offline license checking. Valid requires an ECDSA signature that verifies against a
/// trusted public key, a matching product, a matching machine fingerprint, and the fact that
/// today is inside the validity window.
///
/// Beyond a valid signature, the service defends against the obvious offline tricks:
///   - Demo keys carry an absolute expiry date.
///   - A licensed customer's key carries a renewal date (<see cref="LicensePayload.ExpiresOn"/>).
///     When the key goes past its date, <see cref="LicenseState.AllowsTransactions"/> becomes false
///     until a newer key is installed.
///   - A key may carry a payment-lock date after which new entries are disabled.
///   - The clock is monitored: the last time we saw "now" is remembered (DPAPI-protected);
///     if the PC's date is set earlier than that, the license is treated as tampered.
/// Time limits are ultimately compliance/commercial measures, not a cryptographic authority —
/// a determined user can always move the system date. The monitoring raises the bar.
/// </summary>
public class LicenseService : ILicenseGuard
{
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);
    /// <summary>
    /// If this changes, an existing state.dat no longer unprotects and is read as unknown, which
    /// resets clock monitoring.
    /// </summary>
    private static readonly byte[] Entropy = "WeldaNor.LastSeen.v1"u8.ToArray();

    /// <summary>Minimum number of matching hardware identifiers to accept a license.</summary>
    public const int RequiredFingerprintMatches = 3;

    private const string VendorPhone = "+00 00000 00000";

    private readonly AppPaths _paths;
    private readonly IMachineFingerprintProvider _fingerprints;
    private readonly IClock _clock;
    private readonly IReadOnlyList<string> _publicKeys;

    /// <summary>
    /// Throws BusinessRuleException unless transactions are allowed right now.
    /// </summary>
    public void EnsureTransactionsAllowed()
    {
        LicenseState state = Check();
        if (!state.AllowsTransactions)
        {
            throw new BusinessRuleException(state.Message);
        }
    }

    /// <summary>Entitled weighbridge count from the current license (at least 1).</summary>
    public int MaxWeighbridges => Math.Max(1, Check().License?.MaxWeighbridges ?? 1);

    public LicenseService(AppPaths paths, IMachineFingerprintProvider fingerprints, IClock clock, string? publicKeyPem = null)
    {
        _paths = paths;
        _fingerprints = fingerprints;
        _clock = clock;
        // A supplied key replaces the built-in trusted list rather than adding to it.
        _publicKeys = publicKeyPem is null ? LicensePublicKey.Trusted : [publicKeyPem];
    }

    private string LastSeenFile => Path.Combine(_paths.ProgramDataRoot, "state.dat");

    /// <summary>The Product ID string identifying this PC.</summary>
    public string GetProductId() => LicenseCodec.EncodeRequest(new LicenseRequest(
        "WELDANOR", 1, Environment.MachineName, _fingerprints.GetFingerprint()));

    /// <summary>Evaluates the installed license. No network.</summary>
    public virtual LicenseState Check()
    {
        if (!File.Exists(_paths.LicenseFile))
        {
            return new LicenseState(LicenseStatus.NotActivated, null, "WeldaNor is not activated on this PC.");
        }

        string key = File.ReadAllText(_paths.LicenseFile);
        return Evaluate(key, recordClock: true);
    }

    /// <summary>
    /// Validates an activation key and, if it is good, installs it. A demo key cannot replace
    /// an installed full (non-demo) license.
    /// </summary>
    public LicenseState Activate(string activationKey)
    {
        // Trying a key does not touch the last-seen value. It is recorded only once the key is
        // installed.
        LicenseState candidate = Evaluate(activationKey, recordClock: false);
        if (candidate.Status == LicenseStatus.Valid && candidate.License is { IsDemo: true }
            && File.Exists(_paths.LicenseFile))
        {
            // The payload is returned whenever the signature verifies, even for an expired or
            // mismatched key. An expired full license therefore still blocks a demo key.
            LicensePayload? existing = Evaluate(File.ReadAllText(_paths.LicenseFile), recordClock: false).License;
            if (existing is { IsDemo: false })
            {
                return new LicenseState(LicenseStatus.Invalid, candidate.License,
                    "This PC already has a full WeldaNor license; a demo key cannot replace it.");
            }
        }

        if (candidate.Status == LicenseStatus.Valid)
        {
            Directory.CreateDirectory(_paths.ProgramDataRoot);
            // Writing to a temporary file and then moving it over the license means an interrupted
            // write never leaves a partial license file.
            string tempPath = _paths.LicenseFile + ".tmp";
            File.WriteAllText(tempPath, activationKey.Trim());
            File.Move(tempPath, _paths.LicenseFile, overwrite: true);
            RecordLastSeen(_clock.UtcNow);
        }
        return candidate;
    }

    private LicenseState Evaluate(string key, bool recordClock)
    {
        LicensePayload? payload = null;
        // The first trusted key that verifies wins. Only the listed exception types move on to the
        // next key, and any other exception propagates. With an empty list, payload stays null.
        foreach (string trustedKey in _publicKeys)
        {
            try
            {
                using ECDsa verifier = ECDsa.Create();
                verifier.ImportFromPem(trustedKey);
                payload = LicenseCodec.Verify(key, verifier);
                break;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or ArgumentException)
            {
                // Try the next trusted key.
            }
        }

        if (payload is null)
        {
            return new LicenseState(LicenseStatus.Invalid, null, "The activation key is not valid. Please check it with Contoso Systems.");
        }
        if (payload.Product != "WELDANOR")
        {
            return new LicenseState(LicenseStatus.WrongProduct, payload, "This key is for a different product.");
        }

        if (payload.Fingerprint.MatchCount(_fingerprints.GetFingerprint()) < RequiredFingerprintMatches)
        {
            return new LicenseState(LicenseStatus.HardwareMismatch, payload, "This key was issued for a different PC.");
        }

        DateTime now = _clock.UtcNow;
        DateTime? lastSeen = ReadLastSeen();
        // Setting the date back by up to 24 hours is accepted. Example: last seen 10:00 on the 5th
        // and now 11:00 on the 4th gives 11:00 on the 5th after adding the tolerance, which is not
        // earlier, so this passes.
        if (lastSeen is { } previous && now + ClockTolerance < previous)
        {
            return new LicenseState(LicenseStatus.ClockTampered, payload,
                $"The PC date/time is earlier than when WeldaNor was last used ({previous.ToLocalTime():dd-MM-yyyy HH:mm}). "
                + "Please correct the system date and time.");
        }
        // Only Check records the time. It does so before the date checks, so an expired or locked
        // key still moves the last-seen value forward.
        if (recordClock)
        {
            RecordLastSeen(now);
        }

        DateOnly today = _clock.Today;

        if (payload.IsDemo)
        {
            if (today > payload.ExpiresOn)
            {
                return new LicenseState(LicenseStatus.Expired, payload,
                    $"The free demo ended on {payload.ExpiresOn:dd-MM-yyyy}. All your entries are safe — activate WeldaNor to continue "
                    + $"(Contoso Systems: {VendorPhone}).");
            }
            // Counts both today and the expiry day. With expiry on the 10th and today the 8th this
            // gives 3, and on the expiry day itself it gives 1.
            int daysLeft = payload.ExpiresOn.DayNumber - today.DayNumber + 1;
            return new LicenseState(LicenseStatus.Valid, payload,
                $"Demo version — {daysLeft} day{(daysLeft == 1 ? "" : "s")} left (until {payload.ExpiresOn:dd-MM-yyyy}).");
        }

        // Licensed customer: the renewal date must be honored.
        if (today > payload.ExpiresOn)
        {
            return new LicenseState(LicenseStatus.Expired, payload,
                $"License expired on {payload.ExpiresOn:dd-MM-yyyy}. Reports and backup are available; new entries are disabled. "
                + "Please renew.");
        }

        // A payment-locked key stays readable but accepts nothing until it is renewed.
        if (payload.PaymentLockOn is { } locked && today > locked)
        {
            return new LicenseState(LicenseStatus.PaymentLocked, payload,
                $"New entries are disabled pending payment. Please contact Contoso Systems: {VendorPhone}.");
        }

        return new LicenseState(LicenseStatus.Valid, payload, $"Licensed to {payload.CustomerName} until {payload.ExpiresOn:dd-MM-yyyy}.");
    }

    /// <summary>Highest "now" this PC has ever presented, protected so it cannot be edited by hand.</summary>
    private DateTime? ReadLastSeen()
    {
        try
        {
            if (!File.Exists(LastSeenFile))
            {
                return null;
            }
            byte[] sealedBytes = File.ReadAllBytes(LastSeenFile);
            byte[] raw = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.LocalMachine);
            // Fewer than 8 bytes makes ToInt64 throw ArgumentException, which counts as unknown.
            return new DateTime(BitConverter.ToInt64(raw), DateTimeKind.Utc);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or ArgumentException)
        {
            return null; // Missing/corrupt/cross-machine: treat as unknown rather than tampered.
        }
    }

    private void RecordLastSeen(DateTime utc)
    {
        DateTime? current = ReadLastSeen();
        // Keeping the highest value means a normal run with a slightly earlier clock never lowers
        // the reference point.
        if (current is not null && current.Value >= utc)
        {
            return; // Monitoring never moves backwards.
        }
        try
        {
            Directory.CreateDirectory(_paths.ProgramDataRoot);
            byte[] protectedBytes = ProtectedData.Protect(BitConverter.GetBytes(utc.Ticks), Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(LastSeenFile, protectedBytes);
        }
        catch (IOException)
        {
            // Non-fatal: clock monitoring degrades but the app keeps working.
        }
    }
}
