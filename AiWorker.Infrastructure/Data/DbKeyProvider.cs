using System.Security.Cryptography;
using System.Text;

namespace AiWorker.Infrastructure.Data;

/// <summary>Klucz szyfrowania bazy SQLite: losowe 32 bajty, zapisane w katalogu danych jako
/// <c>db.key</c> zaszyfrowane DPAPI bieżącego użytkownika. Utrata pliku (lub profilu) oznacza
/// utratę dostępu do bazy.</summary>
public static class DbKeyProvider
{
    public const string FileName = "db.key";

    /// <summary>
    /// Extra entropy for DPAPI; changing these bytes makes the stored key, and so the database,
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIWA/db-key/v1");

    /// <summary>Zwraca klucz jako 64 znaki hex (bezpieczne w connection stringu), tworząc go przy
    /// pierwszym wywołaniu.</summary>
    public static string GetOrCreateKey(string dataDirectory)
    {
        var file = Path.Combine(dataDirectory, FileName);
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(dataDirectory);
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = file + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, file, false);
            return Convert.ToHexString(key);
        }
        return Convert.ToHexString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser));
    }
}
