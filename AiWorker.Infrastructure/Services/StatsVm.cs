namespace AiWorker.Infrastructure.Services;

/// <summary>One row of the top threads list.</summary>
public sealed record StatThread(long MessageId, string Subject, int Messages, int People, DateTime LastAt);

/// <summary>
/// Snapshot of the "performance report" for a period.
/// </summary>
public sealed class StatsVm
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }

    public int Received { get; init; }
    public int Sent { get; init; }
    public int Threads { get; init; }
    public int Correspondents { get; init; }
    public int WithAttachments { get; init; }
    /// <summary>
    /// Percent values are doubles with no range enforced by this type.
    /// </summary>
    public double ExternalPct { get; init; }

    /// <summary>Median hours of my replies (to other people's inbound mail).</summary>
    public double? MyReplyMedianHours { get; init; }
    public int MyReplies { get; init; }

    public double AfterHoursSentPct { get; init; }
    public int AfterHoursSent { get; init; }

    /// <summary>
    /// Defaults to empty lists, never null, so views can enumerate without checks.
    /// </summary>
    public IReadOnlyList<StatPerson> TopSenders { get; init; } = Array.Empty<StatPerson>();
    public IReadOnlyList<StatPerson> TopRecipients { get; init; } = Array.Empty<StatPerson>();
    public IReadOnlyList<StatValue> TopDomains { get; init; } = Array.Empty<StatValue>();
    public IReadOnlyList<StatPerson> TopNewsletters { get; init; } = Array.Empty<StatPerson>();

    /// <summary>
    /// Null when the period has no messages, so readers must check HasValue before using Day.
    /// </summary>
    public (DateTime Day, int Messages)? BusiestDay { get; init; }

    /// <summary>
    /// Indexed [day, hour]: 7 rows by 24 columns, so a day index must be 0..6 and an hour 0..23 or
    /// writes throw. The 7 is not tied to any DayOfWeek order here.
    /// </summary>
    public int[,] Heat { get; init; } = new int[7, 24];
    public int[] ByHourIn { get; init; } = new int[24];
    public int[] ByHourOut { get; init; } = new int[24];

    public int TasksCreated { get; init; }
    public int TasksDone { get; init; }
    public int DelegationsCreated { get; init; }
    public int DelegationsAnswered { get; init; }
    public int CommitmentsCreated { get; init; }
    public int CommitmentsDone { get; init; }
    public int NotesCreated { get; init; }

    public IReadOnlyList<StatValue> Categories { get; init; } = Array.Empty<StatValue>();

    /// <summary>Longest threads in the period (by message count).</summary>
    public IReadOnlyList<StatThread> LongestThreads { get; init; } = Array.Empty<StatThread>();

    /// <summary>Correspondents answered fastest (median hours).</summary>
    public IReadOnlyList<StatPerson> FastestRepliers { get; init; } = Array.Empty<StatPerson>();

    /// <summary>Correspondents answered slowest.</summary>
    public IReadOnlyList<StatPerson> SlowestRepliers { get; init; } = Array.Empty<StatPerson>();

    public StatsVm() { }

    /// <summary>
    /// Builds the snapshot from the raw counters of <see cref="StatsService.GetAsync(int, CancellationToken)"/>, in the
    /// order that call passes them. Percentages are computed here: external share of received mail,
    /// after-hours share of sent mail. Correspondents are the distinct senders of received mail.
    /// </summary>
    public StatsVm(int days, DateTime now, int received, int sent, int human, int threads, int correspondents,
        int recipients, int withAttachments, int external, int afterHoursSent,
        IReadOnlyList<StatPerson> topSenders, IReadOnlyList<StatPerson> topRecipients, IReadOnlyList<StatPerson> topNewsletters,
        IReadOnlyList<StatValue> topDomains, IReadOnlyList<StatValue> categories,
        int myReplies, double? myReplyMedianHours,
        IReadOnlyList<StatPerson> fastestRepliers, IReadOnlyList<StatPerson> slowestRepliers,
        int[,] heat, int[] byDay, int[] byHourIn, int heatMax, DateTime busiestDay, int busiestCount,
        IReadOnlyList<StatThread> longestThreads,
        int tasksCreated, int tasksDone, int commitmentsCreated, int commitmentsDone,
        int delegationsCreated, int delegationsAnswered, int open)
    {
        From = now.AddDays(-days);
        To = now;
        Received = received;
        Sent = sent;
        Threads = threads;
        Correspondents = correspondents;
        WithAttachments = withAttachments;
        ExternalPct = received == 0 ? 0 : 100.0 * external / received;
        MyReplies = myReplies;
        MyReplyMedianHours = myReplyMedianHours;
        AfterHoursSent = afterHoursSent;
        AfterHoursSentPct = sent == 0 ? 0 : 100.0 * afterHoursSent / sent;
        TopSenders = topSenders;
        TopRecipients = topRecipients;
        TopDomains = topDomains;
        TopNewsletters = topNewsletters;
        BusiestDay = busiestCount > 0 ? (busiestDay, busiestCount) : null;
        Heat = heat;
        ByHourIn = byHourIn;
        TasksCreated = tasksCreated;
        TasksDone = tasksDone;
        DelegationsCreated = delegationsCreated;
        DelegationsAnswered = delegationsAnswered;
        CommitmentsCreated = commitmentsCreated;
        CommitmentsDone = commitmentsDone;
        Categories = categories;
        LongestThreads = longestThreads;
        FastestRepliers = fastestRepliers;
        SlowestRepliers = slowestRepliers;
    }
}
