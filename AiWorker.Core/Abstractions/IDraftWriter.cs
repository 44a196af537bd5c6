using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

public interface IDraftWriter
{
    /// <summary>
    /// The result tuple pairs a success flag with a message for the user.
    /// </summary>
    Task<(bool ok, string message)> CreateDraftAsync(MailAccount account, string to, string subject, string body, string? replyToSourceId, CancellationToken ct);
}
