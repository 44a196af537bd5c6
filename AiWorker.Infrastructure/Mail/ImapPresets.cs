/*
 * Recognises Gmail from a server host name or an email address by comparing domains
 * case-insensitively.
 */
namespace AiWorker.Infrastructure.Mail;

/// <summary>Rozpoznawanie znanych dostawców IMAP (Gmail).</summary>
public static class ImapPresets
{
    private static readonly string[] GmailDomains = ["gmail.com", "googlemail.com"];

    /// <summary>Serwer Gmaila (imap.gmail.com, imap.googlemail.com).</summary>
    public static bool IsGmail(string? host)
    {
        var h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        // Matches the domain itself or any subdomain; "imap.gmail.com" matches, while
        // "notgmail.com" does not, because a dot must precede the domain.
        return GmailDomains.Any(d => h == d || h.EndsWith("." + d));
    }

    /// <summary>Adres w domenie Gmaila.</summary>
    public static bool IsGmailAddress(string email)
    {
        var at = email.LastIndexOf('@');
        // Uses the text after the last '@'; an address without '@' returns false.
        return at >= 0 && GmailDomains.Contains(email[(at + 1)..].Trim().ToLowerInvariant());
    }
}
