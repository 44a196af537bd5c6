using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

/// <summary>
/// Generic mail access boundary. Every implementation owns one logical account.
/// </summary>
public interface IMailBackend
{
    /// <summary>
    /// Fetches messages from the requested logical folders.
    /// When <see cref="SyncRequest.FolderPaths"/> is populated, fetches from those exact paths
    /// (mapping each path back to the matching logical kind where possible).
    /// </summary>
    IAsyncEnumerable<MailMessageRaw> FetchMessagesAsync(
        SyncRequest request,
        CancellationToken cancellationToken
    );

    /// <summary>Moves a message to either a locally mirrored standard folder or an explicit remote folder path.</summary>
    Task MoveAsync(
        MessageId id,
        FolderKind destination,
        string? destinationRemoteFolderName,
        CancellationToken cancellationToken
    );

    /// <summary>Toggles a message flag such as <c>Seen</c> or <c>Flagged</c>.</summary>
    Task SetFlagAsync(
        MessageId id,
        string flag,
        bool value,
        CancellationToken cancellationToken
    );

    /// <summary>Enumerates all folders visible to the account, including user-created ones.</summary>
    Task<IReadOnlyList<ImapFolderInfo>> ListRemoteFoldersAsync(
        CancellationToken cancellationToken
    );

    /// <summary>Fetches a single message by its backend id (e.g. IMAP UID) from the specified remote folder.</summary>
    Task<MailMessageRaw?> FetchMessageAsync(
        string remoteFolderName,
        MessageId externalId,
        CancellationToken cancellationToken
    );
}

/// <summary>
/// Backend-neutral representation of an email address.
/// </summary>
public sealed record MailAddress(string Email, string? Name)
{
    /// <inheritdoc />
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
}

/// <summary>
/// Attachment contract produced by a backend before database persistence.
/// </summary>
public sealed record RawAttachment(
    string FileName,
    string ContentType,
    long Size,
    byte[]? Content
);

/// <summary>
/// Sync inputs independent of the mail backend implementation.
/// </summary>
public sealed record SyncRequest(
    DateTime Since,
    int MaxPerFolder,
    IReadOnlyCollection<FolderKind> Folders,
    long MaxAttachmentBytes,
    IReadOnlyCollection<string>? FolderPaths = null
);

/// <summary>
/// A folder as enumerated from the live IMAP account.
/// </summary>
public sealed record ImapFolderInfo(
    string FullName,
    string Name,
    int Depth,
    int? Count,
    bool Standard,
    string? Note
);
