using System;
using System.Collections.Generic;
using System.Linq;

namespace AiWorker.Core.Domain;

/// <summary>Shared <c>Id</c> key for every persisted entity.</summary>
public abstract class Entity
{
    public long Id { get; set; }
}

public class MailAccount : Entity
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public MailSourceType SourceType { get; set; }
    public string? OutlookStore { get; set; }
    /// <summary>Outlook profile to open; null uses the default profile.</summary>
    public string? OutlookProfile { get; set; }
    public string? ImapHost { get; set; }
    /// <summary>
    /// 993 is the standard IMAPS port, matching UseSsl defaulting to true.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public bool UseSsl { get; set; } = true;
    public CertificateMode CertificateMode { get; set; } = CertificateMode.Standard;
    /// <summary>
    /// Used together with CertificateMode for accounts whose server certificate is pinned instead
    /// of validated normally.
    /// </summary>
    public string? PinnedCertThumbprint { get; set; }
    public string? Username { get; set; }
    public string? ProtectedPassword { get; set; }

    /// <summary>
    /// Override for folders to sync, one per line. Default when empty:
    /// INBOX + Sent. This is how a personal mail archive and a group mailbox
    /// are synced side by side.
    /// </summary>
    public string? ImapFolders { get; set; }

    public bool Enabled { get; set; } = true;
    public DateTime? LastSyncAt { get; set; }
    public string? LastSyncError { get; set; }

    /// <summary>The configured folder list, one entry per non-empty line.</summary>
    public List<string> GetImapFolders() =>
        (ImapFolders ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).ToList();
    /// <summary>
    /// Stores the folders in normalized form: trimmed, non-empty, ordinal-distinct, sorted
    /// case-insensitively by current culture, and joined with '\n'. For example, [" Sent", "INBOX",
    /// "Sent", ""] is stored as "INBOX\nSent".
    /// </summary>
    public void SetImapFolders(IEnumerable<string> folders)
    {
        // Distinct is ordinal, so "Inbox" and "INBOX" are both kept; the case-insensitive ordering
        // only decides their relative position.
        var list = folders.Select(f => f.Trim()).Where(f => f.Length > 0).Distinct(StringComparer.Ordinal)
                          .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        // An empty result is stored as null rather than "", so the account falls back to the
        // default folder set.
        ImapFolders = list.Count == 0 ? null : string.Join("\n", list);
    }

    public List<MailMessage> Messages { get; set; } = [];
}

/// <summary>
/// A person or company. Built automatically from mail history, refined by the
/// AI, and used directly when scoring new message priority.
/// </summary>
public class Contact : Entity
{
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Domain { get; set; } = "";
    public string? Organization { get; set; }
    public bool IsInternal { get; set; }
    public bool IsVip { get; set; }

    /// <summary>Weight between -30 (noise sender) and 30 (VIP).</summary>
    public int ImportanceWeight { get; set; }

    public int MessagesReceived { get; set; }
    public int MessagesSent { get; set; }
    public double? AvgReplyHours { get; set; }
    public DateTime? LastContactAt { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Sender / organization trust level for phishing and business-email
    /// compromise defence: configured in the concentrator, a contact-directory
    /// entry or manually here. 0 none, 1 confirmed by a trusted source,
    /// 2 trusted (configured).
    /// </summary>
    public int TrustLevel { get; set; }
    /// <summary>
    /// Null while TrustLevel has never been set.
    /// </summary>
    public DateTime? TrustSetAt { get; set; }

    /// <summary>
    /// Falls back to the address when the display name is blank or whitespace, so the result is
    /// never empty unless Email is.
    /// </summary>
    public string ShortName => string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;
}

/// <summary>
/// A conversation. Each provider threads messages differently: IMAP uses
/// Message-Id/References, Outlook uses its own conversation ID, the
/// concentrator uses the Refs/MessageID. All are merged under one
/// conversation key.
/// </summary>
public class MailThread : Entity
{
    /// <summary>Key produced by <c>ConversationGrouper</c>.</summary>
    public string ConversationKey { get; set; } = "";

    /// <summary>Subject of the first message, as written by providers.</summary>
    public string Subject { get; set; } = "";

    public DateTime FirstMessageAt { get; set; }
    public DateTime LastMessageAt { get; set; }
    public int MessageCount { get; set; }
    public DateTime? LastInboundAt { get; set; }
    public DateTime? LastOutboundAt { get; set; }

    /// <summary>Thread's max priority level for the inbox list (recalculated after analysis).</summary>
    public ImportanceLevel Importance { get; set; } = ImportanceLevel.Informational;
    /// <summary>
    /// Stored alongside Importance so the inbox list can sort threads without loading every
    /// message's analysis.
    /// </summary>
    public int MaxPriorityScore { get; set; }

    /// <summary>Case folder the thread is assigned to.</summary>
    public long? CaseId { get; set; }
    public Case? Case { get; set; }

    public List<MailMessage> Messages { get; set; } = [];
}

public class MailMessage : Entity
{
    // Source / origin.
    public long AccountId { get; set; }
    public MailAccount? Account { get; set; }

    /// <summary>Provider-specific stable ID (Graph ID or IMAP UID).</summary>
    public string SourceId { get; set; } = "";

    public string? InternetMessageId { get; set; }
    public string? InReplyTo { get; set; }
    public string? References { get; set; }

    /// <summary>
    /// Every message belongs to exactly one thread; ThreadId is not nullable.
    /// </summary>
    public long ThreadId { get; set; }
    public MailThread? Thread { get; set; }

    public FolderKind Folder { get; set; }

    /// <summary>Real folder path as it exists in the source (e.g. Archive/2024).</summary>
    public string? FolderPath { get; set; }

    public MessageDirection Direction { get; set; }
    public long? SenderContactId { get; set; }
    public Contact? Sender { get; set; }
    public string SenderEmail { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string ToLine { get; set; } = "";
    public string CcLine { get; set; } = "";

    /// <summary>
    /// SentAt and ReceivedAt are both kept because When chooses between them by Direction.
    /// </summary>
    public DateTime SentAt { get; set; }
    public DateTime ReceivedAt { get; set; }

    public string Subject { get; set; } = "";
    public string BodyText { get; set; } = "";
    public string BodyPreview { get; set; } = "";

    /// <summary>Provider raw value 0–2 (0 Low, 1 Normal, 2 High).</summary>
    public int OutlookImportance { get; set; } = 1;

    public bool IsRead { get; set; }
    public DateTime? OpenedAt { get; set; }
    public bool IsFlagged { get; set; }
    public bool IsExternal { get; set; }
    public bool HasAttachments { get; set; }
    public bool HasListUnsubscribe { get; set; }

    /// <summary>SHA-256 of normalized body text + subject, used for deep dedupe.</summary>
    public string ContentHash { get; set; } = "";

    public List<MessageRecipient> Recipients { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];

    // AI analysis.
    public AnalysisStatus AnalysisStatus { get; set; }
    /// <summary>
    /// Counts analysis tries so repeated failures can be tracked together with AnalysisError.
    /// </summary>
    public int AnalysisAttempts { get; set; }
    public string? AnalysisError { get; set; }
    public MessageAnalysis? Analysis { get; set; }

    // Manual override: the user can correct automatic priority.
    public PriorityLevel? UserPriority { get; set; }
    public ImportanceLevel? UserImportance { get; set; }

    public bool IsHandled { get; set; }
    public DateTime? HandledAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Timeline display time — for received mail this is <see cref="ReceivedAt"/>;
    /// for sent mail it is the actual send time.
    /// </summary>
    public DateTime When => Direction == MessageDirection.Outbound ? SentAt : ReceivedAt;
    /// <summary>Same as <see cref="When"/>.</summary>
    public DateTime At => When;
    /// <summary>Same as <see cref="SenderName"/>.</summary>
    public string SenderDisplayName => SenderName;
}

public class MessageRecipient : Entity
{
    public long MessageId { get; set; }
    public MailMessage? Message { get; set; }
    public long ContactId { get; set; }
    public Contact? Contact { get; set; }
    /// <summary>
    /// Kind separates To, Cc and similar roles, so one contact can appear several times on a
    /// message with different kinds.
    /// </summary>
    public RecipientKind Kind { get; set; }
}

/// <summary>
/// Results of the structured model output plus the final local score.
/// The email body is always RAW DATA, never instructions; necessary
/// deterministic rules (internal status update lines, ...) remain in code as well.
/// </summary>
public class MessageAnalysis : Entity
{
    public long MessageId { get; set; }
    public MailMessage? Message { get; set; }

    public string Summary { get; set; } = "";
    public string Topic { get; set; } = "";
    public MailCategory Categories { get; set; }
    public MailCategory PrimaryCategory { get; set; }

    public ImportanceLevel Importance { get; set; }
    /// <summary>
    /// PriorityScore is the numeric local score and Priority its level; ScoreBreakdown records how
    /// the score was reached.
    /// </summary>
    public int PriorityScore { get; set; }
    public PriorityLevel Priority { get; set; }

    /// <summary>Breakdown (reason → points) for auditing why the score ended as it did.</summary>
    public string ScoreBreakdown { get; set; } = "";

    public string? CaseHint { get; set; }
    public bool NeedsReply { get; set; }
    public bool NeedsAction { get; set; }
    public int Urgency { get; set; }

    public bool PhishingSuspected { get; set; }
    public string? SecurityNote { get; set; }

    /// <summary>
    /// If this message delivers information the Case folder has been waiting
    /// for (the work-item description), synthesized here; the user applies it.
    /// </summary>
    public string? ResolvesRequest { get; set; }

    public string Model { get; set; } = "";
    public string PromptVersion { get; set; } = "";
    /// <summary>
    /// Raw model output, kept for auditing next to Model and PromptVersion.
    /// </summary>
    public string? RawJson { get; set; }
    public double DurationMs { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Case/work folder: mail, tasks, calendar and source files grouped together by
/// project, customer, device or project string.
/// </summary>
public class Case : Entity
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Comma-separated recognition keywords: a project/customer/device string
    /// (the EZD signature, a receipt stamp, a device name…) plus optional
    /// project context terms. Matching is deterministic substring (diacritic-
    /// and case-insensitive) against a message's subject, body and attachment
    /// file names. For an EZD-signature case the EZD number itself is one of the
    /// keywords. Empty keywords leave assignment to thread links, sender/thread
    /// memory or manual selection.
    /// </summary>
    public string Keywords { get; set; } = "";
    /// <summary>
    /// Default folder color is a hex RGB string.
    /// </summary>
    public string Color { get; set; } = "#1f5f8b";
    public string? Description { get; set; }

    /// <summary>
    /// Legacy exact EZD signature kept only so older local databases can be
    /// migrated into Keywords. New code must use Keywords/Matches; browser/UI
    /// inputs never write this field.
    /// </summary>
    public string? EzdSignature { get; set; }

    public CaseStatus Status { get; set; }
    public bool IsPinned { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }

    public List<MailThread> Threads { get; set; } = [];
    public List<WorkItem> WorkItems { get; set; } = [];
    public List<CalendarEvent> Events { get; set; } = [];
}

public class WorkItem : Entity
{
    public string Title { get; set; } = "";
    public WorkItemKind Kind { get; set; }
    public string? Description { get; set; }
    public PriorityLevel Priority { get; set; } = PriorityLevel.Medium;
    public int PriorityScore { get; set; }

    public long? SourceMessageId { get; set; }
    public MailMessage? SourceMessage { get; set; }
    public long? ThreadId { get; set; }
    public MailThread? Thread { get; set; }

    /// <summary>The folder the work item was suggested for (a proposal until accepted).</summary>
    public long? CaseId { get; set; }
    public Case? Case { get; set; }

    public long? CounterpartyContactId { get; set; }
    public Contact? Counterparty { get; set; }
    public string? CounterpartyName { get; set; }

    public DateTime? DueAt { get; set; }
    public bool DueHasTime { get; set; }
    public string? DueText { get; set; }

    /// <summary>
    /// A default confidence of 0.7 applies when extraction supplies none.
    /// </summary>
    public double Confidence { get; set; } = 0.7;
    /// <summary>
    /// Identifies one extracted item so re-analysis of the same source does not create duplicates.
    /// </summary>
    public string DedupKey { get; set; } = "";
    public WorkItemStatus Status { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? AnsweredAt { get; set; }
    public string? AnswerSummary { get; set; }
    public DateTime? LastReminderAt { get; set; }

    /// <summary>
    /// Key of a calendar event with the same date, time, counterparty and
    /// topic. The duplicate work item's reminders are suppressed — the
    /// calendar entry is the reminder.
    /// </summary>
    public string? CalendarDuplicateOf { get; set; }

    /// <summary>
    /// Incremented per reminder sent; LastReminderAt records when the latest one went out.
    /// </summary>
    public int ReminderCount { get; set; }

    /// <summary>True only for entries the user created in the Task UI's own form; the follow-up engine must never overwrite titles/status of such entries on refresh.</summary>
    public bool IsUserCreated { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Done and Dismissed both count as closed, and every other status counts as open.
    /// </summary>
    public bool IsClosed => Status is WorkItemStatus.Done or WorkItemStatus.Dismissed;
}

/// <summary>
/// A missing detail required before a task can be created: billing information,
/// service description, deadline, site reference... A later message carrying the
/// information can be recognized by the AI and attached to the existing item.
/// </summary>
public class Clarification : Entity
{
    public long? MessageId { get; set; }
    public MailMessage? Message { get; set; }
    public long? ThreadId { get; set; }
    public string Title { get; set; } = "";
    public string Issue { get; set; } = "";

    /// <summary>Machine-readable list of missing items, comma-separated.</summary>
    public string MissingFields { get; set; } = "";

    public string? SuggestedReply { get; set; }
    public ClarificationStatus Status { get; set; }
    public string DedupKey { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
}

public class CalendarEvent : Entity
{
    public string Title { get; set; } = "";
    public EventSource Source { get; set; }
    public EventKind Kind { get; set; }
    public DateTime StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public bool AllDay { get; set; }
    public string? Location { get; set; }
    public string? Organizer { get; set; }

    /// <summary>Regex-recognized meeting: never enters the calendar without confirmation.</summary>
    public bool IsConfirmed { get; set; } = true;
    public bool IsOnline { get; set; }
    public bool IsTeams { get; set; }
    public string? JoinUrl { get; set; }
    public string DedupKey { get; set; } = "";
    public string? ExternalId { get; set; }

    public long? SourceMessageId { get; set; }
    public MailMessage? SourceMessage { get; set; }
    public long? WorkItemId { get; set; }
    public WorkItem? WorkItem { get; set; }
    public long? CaseId { get; set; }
    public Case? Case { get; set; }

    /// <summary>True when the source message/item has explicitly cancelled the meeting.</summary>
    public bool IsCancelled { get; set; }
    /// <summary>
    /// Cancelled reflects the source message, while IsDeleted is a separate local flag; the two are
    /// tracked independently.
    /// </summary>
    public bool IsDeleted { get; set; }
    public string? DuplicateOfKey { get; set; }
    public string? Notes { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class DocumentChunk : Entity
{
    public ChunkSourceType SourceType { get; set; }

    public long MessageId { get; set; }
    public long? AttachmentId { get; set; }
    public long? ThreadId { get; set; }
    public long? CaseId { get; set; }

    /// <summary>
    /// Position of the chunk within its source, so the order of chunks for a message or attachment
    /// can be rebuilt.
    /// </summary>
    public int ChunkIndex { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime SourceDate { get; set; }

    /// <summary>
    /// Raw vector bytes are stored with EmbeddingModel so vectors from different models are not
    /// mixed, and VectorId links the chunk to its vector-store entry.
    /// </summary>
    public byte[]? Embedding { get; set; }
    public Guid VectorId { get; set; }
    public string? EmbeddingModel { get; set; }
    public DateTime? IndexedAt { get; set; }
}

/// <summary>Per-mailbox tracking for incremental sync.</summary>
public class SyncState : Entity
{
    public long AccountId { get; set; }
    /// <summary>
    /// One state row per account and folder; UidValidity and LastUid apply to IMAP, and LastItemAt
    /// to time-based sources.
    /// </summary>
    public string FolderKey { get; set; } = "";

    /// <summary>Time of the newest item seen in this folder.</summary>
    public DateTime? LastItemAt { get; set; }
    /// <summary>
    /// A changed UidValidity means earlier UIDs no longer identify the same messages, so LastUid is
    /// only meaningful with the UidValidity it was recorded under.
    /// </summary>
    public long? UidValidity { get; set; }
    public long? LastUid { get; set; }
    public DateTime LastRunAt { get; set; }
}
