using AiWorker.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Works with the mail set up locally in Outlook (COM/MAPI); mail, calendar and drafts go through
/// Outlook.
/// </summary>
public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    // The sender's real SMTP address. Depending on the Outlook version, SenderEmailAddress gives an
    // Exchange server address (/o=.../cn=... or /ex/...) or the mail type "EX", which cannot answer
    // "whose mailbox did this mail come from?" when matching styles and aliases. Order: 1) the mail's
    // PR_SENDER_SMTP_ADDRESS / PR_SENT_REPRESENTING_SMTP_ADDRESS, 2) the sender's Exchange user,
    // 3) the sender's PR_SMTP_ADDRESS, 4) the sender's Exchange distribution list.
    private static string ResolveSender(dynamic m)
    {
        // A missing sender address becomes an empty string, so the method never returns null and
        // later calls on raw cannot fail.
        string raw = SafeGet(() => (string)m.SenderEmailAddress) ?? "";
        // If the type cannot be read, it is treated as SMTP, and only an Exchange-style address
        // then forces the lookup chain.
        string emailType = SafeGet(() => (string)m.SenderEmailType) ?? "SMTP";
        if (emailType != "EX" && !IsExchangeDn(raw)) return raw.ToLowerInvariant();

        // Each step is tried only when the one before yields null or throws, so the earlier
        // sources win.
        string? smtp = SafeGet(() => (string)m.PropertyAccessor.GetProperty(PrSenderSmtp))
                    ?? SafeGet(() => (string)m.PropertyAccessor.GetProperty(PrSentRepresentingSmtp))
                    ?? SafeGet(() => (string)m.Sender.GetExchangeUser().PrimarySmtpAddress)
                    ?? SafeGet(() => (string)m.Sender.PropertyAccessor.GetProperty(PrSmtpAddress))
                    ?? SafeGet(() => (string)m.Sender.GetExchangeDistributionList().PrimarySmtpAddress);
        // A result without '@' is not taken as an SMTP address, and the lowercased raw value is
        // returned instead.
        return (smtp != null && smtp.Contains('@')) ? smtp.ToLowerInvariant() : raw.ToLowerInvariant();
    }
}
