using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Mail;

/// <summary>Wynik weryfikacji certyfikatu: czy przyjąć, opis odmowy, odcisk do zapamiętania (TOFU).</summary>
public sealed record CertificateDecision(bool Accept, string? Error, string? PinToStore);

/// <summary>
/// Weryfikacja certyfikatu serwera IMAP wg trybu konta:
/// Standard – zaufany łańcuch i zgodna nazwa; Strict – to samo, a klient sprawdza też unieważnienie;
/// AcceptAny – każdy certyfikat (także samopodpisany), ale jego odcisk SHA-256 zapamiętujemy przy
/// pierwszym połączeniu (trust-on-first-use) i później wymagamy tego samego.
/// </summary>
public static class ImapCertificatePolicy
{
    public static CertificateDecision Validate(CertificateMode mode, string? pinnedThumbprint, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (cert is null) return new(false, "Serwer IMAP nie przedstawił certyfikatu.", null);

        if (mode == CertificateMode.AcceptAny)
        {
            var thumb = Thumbprint(cert);
            if (string.IsNullOrWhiteSpace(pinnedThumbprint)) return new(true, null, thumb);
            if (string.Equals(Normalize(pinnedThumbprint), thumb, StringComparison.Ordinal)) return new(true, null, null);
            return new(false,
                $"Certyfikat serwera IMAP zmienił się od ostatniego połączenia (zapamiętany SHA-256 {Short(Normalize(pinnedThumbprint))}…, teraz {Short(thumb)}…). " +
                "Jeśli administrator poczty wymienił certyfikat, usuń zapamiętany certyfikat w ustawieniach konta i połącz się ponownie; w przeciwnym razie połączenie może być przechwytywane.", null);
        }

        if (errors == SslPolicyErrors.None) return new(true, null, null);
        return new(false, Describe(cert, chain, errors, mode), null);
    }

    /// <summary>Zrozumiały opis nieudanego uzgadniania TLS (gdy weryfikacja nie zostawiła własnego opisu).</summary>
    public static string Explain(Exception ex, CertificateMode mode)
    {
        // A certificate rejected by Validate already carries its own text; this covers handshakes
        // that failed for other reasons (wrong port, protocol or cipher mismatch).
        return "Nie udało się nawiązać szyfrowanego połączenia (TLS) z serwerem IMAP. Sprawdź port (993 – SSL, 143 – STARTTLS) " +
               "i ustawienie SSL konta" + (mode == CertificateMode.Strict ? " (tryb ścisły wymaga też sprawdzenia unieważnienia certyfikatu)" : "") +
               ". Szczegóły: " + (ex.InnerException?.Message ?? ex.Message);
    }

    /// <summary>Odcisk SHA-256 certyfikatu: 64 znaki szesnastkowe, wielkie litery, bez separatorów.</summary>
    public static string Thumbprint(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    private static string Normalize(string pin) => pin.Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();

    private static string Short(string s) => s.Length > 16 ? s[..16] : s;

    private static string Describe(X509Certificate cert, X509Chain? chain, SslPolicyErrors errors, CertificateMode mode)
    {
        if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            return "Serwer IMAP nie przedstawił certyfikatu.";
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            return $"Certyfikat serwera IMAP wystawiono dla innej nazwy ({cert.Subject}) niż adres serwera w ustawieniach konta. Sprawdź adres serwera.";

        var status = chain?.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (acc, s) => acc | s.Status) ?? X509ChainStatusFlags.NoError;
        if ((status & X509ChainStatusFlags.NotTimeValid) != 0)
            return $"Certyfikat serwera IMAP jest nieważny (ważny od {cert.GetEffectiveDateString()} do {cert.GetExpirationDateString()}).";
        if ((status & X509ChainStatusFlags.Revoked) != 0)
            return "Certyfikat serwera IMAP został unieważniony przez wystawcę.";
        if (mode == CertificateMode.Strict && (status & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
            return "Tryb ścisły: nie udało się sprawdzić, czy certyfikat serwera IMAP nie został unieważniony (brak dostępu do listy CRL/OCSP).";

        var selfSigned = cert.Subject == cert.Issuer;
        return (selfSigned
                   ? $"Serwer IMAP przedstawił certyfikat samopodpisany ({cert.Subject}), któremu system nie ufa."
                   : $"Certyfikat serwera IMAP wystawił urząd, któremu system nie ufa ({cert.Issuer}).") +
               " Jeśli to serwer Twojej organizacji, wybierz tryb certyfikatu „Akceptuj każdy, także samopodpisany” – " +
               "odcisk certyfikatu zostanie zapamiętany przy pierwszym połączeniu i sprawdzany przy kolejnych.";
    }
}
