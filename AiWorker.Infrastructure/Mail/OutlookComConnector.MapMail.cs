/*
 * Converts one Outlook mail item, reached through late-bound COM, into a RawMail. It takes the
 * plain body, or HTML turned into text when the plain body is blank, then reads raw headers and
 * MAPI properties through one PropertyAccessor. Recipients are sorted into To and Cc, placeholder
 * dates are repaired, and attachments are copied through temporary files. Each recipient and
 * attachment COM object is released in a finally block, and reads wrapped in SafeGet fall back to
 * defaults when they yield null.
 */
using System.Linq;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Konektor Outlook COM (późne wiązanie przez dynamic).
/// </summary>
public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    /// <summary>
    /// Przepisuje element MailItem z Outlooka na <see cref="RawMail"/>. Załączniki większe niż
    /// <paramref name="maxAttachmentBytes"/> trafiają do listy bez zawartości.
    /// </summary>
    private RawMail Map(dynamic m, FolderKind kind, string path, long maxAttachmentBytes)
    {
        string body = SafeGet<string>(() => (string)m.Body) ?? "";
        if (string.IsNullOrWhiteSpace(body))
            body = TextUtil.HtmlToText(SafeGet<string>(() => (string)m.HTMLBody) ?? "");

        var pa = m.PropertyAccessor;
        // The raw header text is used only to detect a List-Unsubscribe header; when it cannot be
        // read, the empty string makes that flag false.
        string headers = SafeGet<string>(() => (string)pa.GetProperty(PrHeaders)) ?? "";

        var to = new List<MailAddress>();
        var cc = new List<MailAddress>();
        foreach (var r in m.Recipients)
        {
            try
            {
                int type = r.Type;
                MailAddress addr = new MailAddress(ResolveSmtp(r), (string)r.Name);
                // Type 2 goes to Cc and type 1 to To; any other recipient type, such as Bcc, is
                // dropped.
                if (type == 2)
                {
                    cc.Add(addr);
                    continue;
                }
                if (type == 1) to.Add(addr);
            }
            finally
            {
                // Runs on continue and on exceptions alike; there is no catch here, so a failure
                // in ResolveSmtp leaves Map.
                Release(r);
            }
        }

        // Outlook oznacza brak daty rokiem 4501.
        DateTime received = SafeGet<DateTime?>(() => (DateTime?)m.ReceivedTime) ?? DateTime.Now;
        DateTime sent = SafeGet<DateTime?>(() => (DateTime?)m.SentOn) ?? received;
        // Sent is repaired first so that received can borrow it. If both dates are placeholders,
        // sent comes from LastModificationTime, and received then copies that value.
        if (sent.Year > 4000)
            sent = SafeGet<DateTime?>(() => (DateTime?)m.LastModificationTime) ?? received;
        if (received.Year > 4000) received = sent;

        var attachments = new List<RawAttachment>();
        int count = SafeGet<int?>(() => (int?)m.Attachments.Count) ?? 0;
        // Outlook collections are 1-based, so indexes run from 1 to Count.
        for (int i = 1; i <= count; i++)
        {
            var att = m.Attachments.Item(i);
            try
            {
                string name = att.FileName;
                long size = att.Size;
                int attType = att.Type;
                // Only type 1 attachments whose extension is not in SkipAttachmentExt are kept;
                // skipped ones are not listed at all.
                if (attType != 1 || SkipAttachmentExt.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                    continue;

                byte[]? data = null;
                // A size equal to the limit is still loaded; larger attachments are listed with
                // null data.
                if (size <= maxAttachmentBytes)
                {
                    // A GUID keeps parallel saves apart, and the original extension is kept on the
                    // temp file.
                    var tmp = Path.Combine(Path.GetTempPath(), "aiworker_" + Guid.NewGuid().ToString("N") + Path.GetExtension(name));
                    try
                    {
                        att.SaveAsFile(tmp);
                        data = File.ReadAllBytes(tmp);
                    }
                    finally
                    {
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                }
                attachments.Add(new RawAttachment(name, MimeFromName(name), size, data));
            }
            catch (Exception ex)
            {
                // A failure drops only this attachment; the rest of the mail still maps.
                _log.LogDebug(ex, "Nie zapisano załącznika");
            }
            finally
            {
                Release(att);
            }
        }

        // A missing UnRead counts as read, a missing Importance becomes 1, and the mail is flagged
        // only when FlagStatus is 2.
        return new RawMail
        {
            SourceId = m.EntryID,
            InternetMessageId = SafeGet<string>(() => (string)pa.GetProperty(PrMessageId)),
            InReplyTo = SafeGet<string>(() => (string)pa.GetProperty(PrInReplyTo)),
            References = SafeGet<string>(() => (string)pa.GetProperty(PrReferences)),
            ConversationId = SafeGet<string>(() => (string)m.ConversationID),
            ConversationTopic = SafeGet<string>(() => (string)m.ConversationTopic),
            Folder = kind,
            FolderPath = path,
            From = new MailAddress(ResolveSender(m), SafeGet<string>(() => (string)m.SenderName) ?? ""),
            To = to,
            Cc = cc,
            Subject = SafeGet<string>(() => (string)m.Subject) ?? "",
            Body = body,
            SentAt = sent,
            ReceivedAt = received,
            IsRead = !(SafeGet<bool?>(() => (bool?)m.UnRead) ?? false),
            IsFlagged = (SafeGet<int?>(() => (int?)m.FlagStatus) ?? 0) == 2,
            Importance = SafeGet<int?>(() => (int?)m.Importance) ?? 1,
            HasListUnsubscribe = headers.Contains("List-Unsubscribe:", StringComparison.OrdinalIgnoreCase),
            Attachments = attachments,
        };
    }
}
