/*
 * Contract for a mail source type that fetches raw messages for an account and tests its
 * connection.
 */
using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

public interface IMailConnector
{
    MailSourceType SourceType { get; }
    Task<IReadOnlyList<RawMail>> FetchAsync(MailAccount account, SyncRequest request, CancellationToken ct);
    Task<(bool Ok, string Message)> TestAsync(MailAccount account, CancellationToken ct);
}
