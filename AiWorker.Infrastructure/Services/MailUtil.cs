using System.Net.Mail;

namespace AiWorker.Infrastructure.Services;

/// <summary>Pomocnicze operacje na adresach z nagłówków poczty.</summary>
public static class MailUtil
{
    /// <summary>
    /// Adres e-mail (małymi literami) z fragmentu nagłówka, np. „Jan Nowak &lt;J.Nowak@firma.pl&gt;”;
    /// null dla pustego fragmentu albo tekstu bez poprawnego adresu.
    /// </summary>
    public static string? ExtractEmail(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return MailAddress.TryCreate(raw.Trim(), out var a) ? a.Address.ToLowerInvariant() : null;
    }
}
