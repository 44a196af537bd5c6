using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Compact mail row for the list and the dashboard.
/// </summary>
public sealed record MailListItem(
    long Id,
    long ThreadId,
    string Sender,
    string SenderShort,
    string Subject,
    string Summary,
    DateTime Date,
    PriorityLevel Priority,
    int Score,
    ImportanceLevel Importance,
    MailCategory Categories,
    bool IsNew,
    bool IsHandled,
    string ReplyState,
    bool Phishing,
    bool IsExternal,
    bool HasAttachments,
    string CaseName);

/// <summary>Daily buckets for the inbound/outbound history.</summary>
public sealed record DailyCount(DateTime Day, int Inbound, int Outbound);

/// <summary>One item of the importance list.</summary>
public sealed record UrgentItem(
    DateTime? When,
    bool HasTime,
    string Label,
    string Text,
    bool IsTeams,
    string? Link,
    PriorityLevel Level);

/// <summary>
/// Aggregate of the dashboard tiles.
/// </summary>
public sealed class DashboardVm
{
    /// <summary>Start of the chosen period.</summary>
    public DateTime PeriodFrom { get; init; }

    /// <summary>
    /// End of the chosen period, paired with PeriodFrom. Like every property here it is init-only,
    /// so the aggregate cannot change once it is built.
    /// </summary>
    public DateTime PeriodTo { get; init; }

    /// <summary>
    /// Counts single messages, while Threads counts conversations. MailListItem carries a ThreadId,
    /// so several messages can share one thread.
    /// </summary>
    public int Messages { get; init; }

    public int Threads { get; init; }

    public int ImportantOpen { get; init; }

    /// <summary>
    /// Unanswered count, shown as its own tile beside ImportantOpen.
    /// </summary>
    public int Unanswered { get; init; }

    /// <summary>Open tasks with high priority.</summary>
    public int HighTasks { get; init; }

    public int OpenTasks { get; init; }

    /// <summary>Deadlines in the next 7 days.</summary>
    public int Deadlines7 { get; init; }

    public int SecurityAlerts { get; init; }

    public int ToArchive { get; init; }

    public int OpenCases { get; init; }

    /// <summary>Waiting for others.</summary>
    public int WaitingFor { get; init; }

    /// <summary>Waiting for me.</summary>
    public int AwaitingMe { get; init; }

    public int Clarifications { get; init; }

    public int Commitments { get; init; }

    public int Delegations { get; init; }

    /// <summary>Distribution by importance.</summary>
    public (int High, int Medium, int Low) ThreadsByImportance { get; init; }

    /// <summary>Share per source (Robot/Chat/Mail).</summary>
    public (int Robot, int Chat, int Mail) Sources { get; init; }

    /// <summary>Analysis pipeline: how many mails are waiting, how many have failed.</summary>
    public int PendingAnalysis { get; init; }

    /// <summary>
    /// Failed analyses, counted separately from PendingAnalysis above. Together the two show how
    /// much of the pipeline is stuck.
    /// </summary>
    public int FailedAnalysis { get; init; }

    /// <summary>Inbound/outbound history per day.</summary>
    public IReadOnlyList<DailyCount> Daily { get; init; } = Array.Empty<DailyCount>();

    /// <summary>Importance list.</summary>
    public IReadOnlyList<UrgentItem> Urgent { get; init; } = Array.Empty<UrgentItem>();
}
