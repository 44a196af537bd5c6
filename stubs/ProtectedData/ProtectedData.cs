// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used here because the real package
// throws PlatformNotSupportedException on Linux. Referenced by AiWorker.Core instead of that package when the
// build OS is not Windows, so SecretProtector, DbKeyProvider and ClaudeConfigFile run unchanged.
//
// Same API as DPAPI; the data is really encrypted: AES-256-GCM under a random 32-byte key kept in a key file,
// the optional entropy bound in as associated data (wrong entropy, a wrong key or a damaged blob throw
// CryptographicException, as DPAPI does). Blob: 1 version byte | 12-byte nonce | 16-byte tag | ciphertext.
// Key files (created on first use, mode 0600 / 0644):
//   LocalMachine: /var/lib/aiwa-protecteddata/machine.key; when that folder cannot be written (not root),
//                 ~/.local/share/aiwa-protecteddata/machine.key
//   CurrentUser:  ~/.local/share/aiwa-protecteddata/user.key
// Losing or replacing a key file makes everything protected with it unreadable, as with a lost Windows profile.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[1 + 12 + 16 + userData.Length];
        blob[0] = Version;
        var nonce = blob.AsSpan(1, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), 16);
        aes.Encrypt(nonce, userData, blob.AsSpan(29), blob.AsSpan(13, 16), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 29 || encryptedData[0] != Version)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 29];
        using var aes = new AesGcm(Key(scope), 16);
        aes.Decrypt(encryptedData.AsSpan(1, 12), encryptedData.AsSpan(29), encryptedData.AsSpan(13, 16), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "aiwa-protecteddata");
        if (scope == DataProtectionScope.CurrentUser) return Load(Path.Combine(home, "user.key"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        try
        {
            return Load("/var/lib/aiwa-protecteddata/machine.key", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
        catch (UnauthorizedAccessException)
        {
            return Load(Path.Combine(home, "machine.key"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private static byte[] Load(string file, UnixFileMode mode)
    {
        lock (Gate)
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(tmp, key);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, mode);
            // Another process may have created the key meanwhile; the first file written wins.
            try { File.Move(tmp, file, false); }
            catch (IOException) { File.Delete(tmp); return File.ReadAllBytes(file); }
            return key;
        }
    }
}
