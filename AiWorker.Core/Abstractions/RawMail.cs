/*
 * Holds one incoming message as an immutable, init-only set of values: header identifiers for
 * threading, sender and recipients, subject and body, send and receive times, folder and read or
 * flag state, and attachments.
 */
using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

/// <summary>
/// The provider-neutral internal representation of one incoming message.
/// </summary>
public sealed class RawMail
{
    public string SourceId { get; init; } = "";
    public string? InternetMessageId { get; init; }
    public string? InReplyTo { get; init; }
    public string? References { get; init; }
    public string? ConversationId { get; init; }
    public string? ConversationTopic { get; init; }
    public MailAddress From { get; init; } = new MailAddress("", "");
    /// <summary>
    /// Recipient and attachment lists default to empty arrays, and From defaults to an empty
    /// address, so a message built without them still returns non-null values.
    /// </summary>
    public IReadOnlyList<MailAddress> To { get; init; } = Array.Empty<MailAddress>();
    public IReadOnlyList<MailAddress> Cc { get; init; } = Array.Empty<MailAddress>();
    public string Subject { get; init; } = "";
    public string Body { get; init; } = "";
    public DateTime SentAt { get; init; }
    public DateTime ReceivedAt { get; init; }
    public FolderKind Folder { get; init; }
    public string? FolderPath { get; init; }
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }
    public int Importance { get; init; } = 1;
    public bool HasListUnsubscribe { get; init; }
    public IReadOnlyList<RawAttachment> Attachments { get; init; } = Array.Empty<RawAttachment>();
}
