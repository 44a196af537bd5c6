using System.Security.Cryptography;
using System.Text;

namespace AiWorker.Infrastructure.Security;

/// <summary>Szyfruje sekrety zapisywane w bazie i w ustawieniach (hasła IMAP, klucz Claude)
/// kluczem DPAPI bieżącego użytkownika Windows. Wynik to Base64.</summary>
public static class SecretProtector
{
    /// <summary>
    /// Extra entropy for DPAPI; changing these bytes makes every stored secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIWA/secret/v1");

    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>Odszyfrowuje wartość z <see cref="Protect"/>; uszkodzona lub obca wartość
    /// (także nie-Base64) daje <see cref="CryptographicException"/>.</summary>
    public static string Unprotect(string protectedValue)
    {
        byte[] data;
        try { data = Convert.FromBase64String(protectedValue); }
        catch (FormatException ex) { throw new CryptographicException("Zaszyfrowana wartość jest uszkodzona.", ex); }
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
    }
}
