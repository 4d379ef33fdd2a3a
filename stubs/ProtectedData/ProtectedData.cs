// STAND-IN for System.Security.Cryptography.ProtectedData (Windows DPAPI), which does not exist
// off Windows. Used only when the solution is built on another OS; on Windows the real package
// is referenced instead. It really encrypts: AES-GCM under a random 256-bit key kept for this
// machine (LocalMachine) or this user (CurrentUser), with the entropy bound in as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[userData.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(KeyFor(scope), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(KeyFor(scope), TagSize))
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>
    /// The scope's key, made on first use and kept in a file only this account can read. The
    /// machine key lives in the common application data folder, or in this account's own folder
    /// when that one is not writable.
    /// </summary>
    private static byte[] KeyFor(DataProtectionScope scope)
    {
        try { return KeyIn(scope == DataProtectionScope.LocalMachine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData, scope); }
        catch (UnauthorizedAccessException) { return KeyIn(Environment.SpecialFolder.LocalApplicationData, scope); }
    }

    private static byte[] KeyIn(Environment.SpecialFolder root, DataProtectionScope scope)
    {
        string folder = Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create);
        string file = Path.Combine(folder, ".weldanor-dpapi", scope + ".key");
        lock (typeof(ProtectedData))
        {
            if (File.Exists(file))
                return File.ReadAllBytes(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            string temp = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(temp, key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            try { File.Move(temp, file, overwrite: false); }
            catch (IOException) { File.Delete(temp); }  // another process made it first: use theirs
            return File.ReadAllBytes(file);
        }
    }
}
