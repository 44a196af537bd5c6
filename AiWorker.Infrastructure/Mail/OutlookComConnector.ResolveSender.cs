using AiWorker.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Arbeitet mit der lokal in Outlook eingerichteten E-Mail (COM/MAPI). Mail, Kalender und Entwuerfe
/// laufen ueber Outlook.
/// </summary>
public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    // Die tatsaechliche SMTP-Adresse des Absenders -- je nach Outlook-Version liefert SenderEmailAddress eine
    // Exchange-Serveradresse (/o=.../cn=... bzw. /ex/...) oder einen E-Mail-Typ "EX", sodass man damit den
    // Stil-/Alias-Abgleich "von wessen Postfach stammt die Mail?" nicht machen kann. Reihenfolge:
    // 1) PR_SENDER_SMTP_ADDRESS / PR_SENT_REPRESENTING_SMTP_ADDRESS der Mail, 2) Exchange-Benutzer des
    // Absenders, 3) PR_SMTP_ADDRESS des Absenders, 4) Exchange-Verteilerliste des Absenders.
    private static string ResolveSender(dynamic m)
    {
        // A missing sender address becomes an empty string, so the method never returns null and
        // later calls on raw cannot fail.
        string raw = (string?)SafeGet(() => (string)m.SenderEmailAddress) ?? "";
        // If the type cannot be read, it is treated as SMTP, and only an Exchange-style address
        // then forces the lookup chain.
        string emailType = (string?)SafeGet(() => (string)m.SenderEmailType) ?? "SMTP";
        if (emailType != "EX" && !IsExchangeDn(raw)) return raw.ToLowerInvariant();

        // Each step is tried only when the one before yields null or throws, so the earlier
        // sources win.
        string? smtp = (string?)SafeGet(() => (string)m.PropertyAccessor.GetProperty(PrSenderSmtp))
                    ?? (string?)SafeGet(() => (string)m.PropertyAccessor.GetProperty(PrSentRepresentingSmtp))
                    ?? (string?)SafeGet(() => (string)m.Sender.GetExchangeUser().PrimarySmtpAddress)
                    ?? (string?)SafeGet(() => (string)m.Sender.PropertyAccessor.GetProperty(PrSmtpAddress))
                    ?? (string?)SafeGet(() => (string)m.Sender.GetExchangeDistributionList().PrimarySmtpAddress);
        // A result without '@' is not taken as an SMTP address, and the lowercased raw value is
        // returned instead.
        return (smtp != null && smtp.Contains('@')) ? smtp.ToLowerInvariant() : raw.ToLowerInvariant();
    }
}
