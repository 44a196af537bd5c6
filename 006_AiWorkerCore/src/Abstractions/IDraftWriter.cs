using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

public interface IDraftWriter
{
    /// <summary>
    /// The result tuple pairs a success flag with the created draft's IMAP UID.
    /// </summary>
    Task<(bool ok, string imapUid)> CreateDraftAsync(MailAccount account, string to, string subject, string body, string replyToSourceId, CancellationToken ct);
}
