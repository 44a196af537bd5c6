/*
 * Builds the dashboard summary for the last given number of days. Messages from that window,
 * excluding the Sent folder, are loaded once with their analysis fields and then counted in memory
 * for the chart, thread and source figures. Work items, cases and clarifications are counted with
 * separate database queries. Each query is awaited in turn, which a single EF Core context
 * requires.
 */
using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
    public async Task<DashboardVm> GetDashboardAsync(int days = 7, CancellationToken ct = default)
    {
        var now = Now;
        var from = Now.Date.AddDays(-days);
        // Messages with no Analysis get null importance, no categories and false flags, so the
        // in-memory counts below need no null checks.
        var msgs = await db.Messages.AsNoTracking()
            .Where(m => m.ReceivedAt >= from && m.Folder != FolderKind.Sent)
            .Select(m => new
            {
                m.Id,
                m.ThreadId,
                m.Direction,
                m.ReceivedAt,
                m.SentAt,
                m.IsExternal,
                m.IsHandled,
                Imp = m.Analysis != null ? m.Analysis.Importance : (ImportanceLevel?)null,
                Cat = m.Analysis != null ? m.Analysis.Categories : MailCategory.None,
                NeedsReply = m.Analysis != null && m.Analysis.NeedsReply,
                NeedsAction = m.Analysis != null && m.Analysis.NeedsAction
            }).ToListAsync(ct);

        // Daily chart
        var daily = Enumerable.Range(0, days + 1)
            .Select(i => from.Date.AddDays(i))
            .Select(d => new DailyCount(d, msgs.Count(x => x.Direction == MessageDirection.Inbound && TimeDisplay.Local(x.ReceivedAt).Date == d), msgs.Count(x => x.Direction == MessageDirection.Outbound && TimeDisplay.Local(x.SentAt).Date == d)))
            .ToList();

        // One value per inbound thread: the highest importance among its messages, with unanalysed
        // messages treated as Unknown. This relies on the enum's numeric order.
        var imps = msgs.Where(m => m.Direction == MessageDirection.Inbound)
                       .GroupBy(m => m.ThreadId)
                       .Select(g => g.Max(x => x.Imp ?? ImportanceLevel.Unknown)).ToList();
        // This holds external messages, not threads; only SecurityAlerts counts them.
        var externalMsgs = msgs.Where(x => x.IsExternal).ToList();

        // Only open tasks are loaded, and only the two fields used later. HighTasks counts High
        // and Urgent priorities, and OpenTasks is the list's length.
        var tasks = await db.WorkItems.AsNoTracking()
            .Where(w => w.Kind == WorkItemKind.Task && w.Status == WorkItemStatus.Open)
            .Select(w => new { w.Priority, w.DueAt })
            .ToListAsync(ct);
        // This is an exclusive bound at midnight eight days ahead, so today plus the next seven
        // whole days are included. There is no lower bound, so overdue items are counted too.
        var deadlineLimit = Now.Date.AddDays(8);
        var deadlines7 = await db.WorkItems.AsNoTracking()
            .CountAsync(w => (w.Status == WorkItemStatus.Open || w.Status == WorkItemStatus.Waiting)
                          && w.DueAt != null && w.DueAt < deadlineLimit, ct);

        // The result's Count fills both Unanswered and AwaitingMe.
        var awaitingMe = await GetAwaitingMeAsync(ct);

        // This count is computed once and assigned to both WaitingFor and Delegations.
        var waitingDelegations = await db.WorkItems
            .CountAsync(w => w.Kind == WorkItemKind.Delegation
                     && (w.Status == WorkItemStatus.Waiting || w.Status == WorkItemStatus.WaitingClient), ct);

        // PendingAnalysis and FailedAnalysis count every message in the database, not only those
        // in the period. SecurityAlerts counts external messages tagged Phishing or Security. The
        // daily chart spans days + 1 dates, from the start of the period through today. For
        // example, days = 7 yields eight points. Inbound messages are dated by ReceivedAt and
        // outbound by SentAt, both converted with TimeDisplay.Local.
        return new DashboardVm
        {
            PeriodFrom = from,
            PeriodTo = now,
            Messages = msgs.Count,
            Threads = msgs.Select(x => x.ThreadId).Distinct().Count(),
            ImportantOpen = msgs.Where(x => x.Imp == ImportanceLevel.Important && !x.IsHandled).Select(x => x.ThreadId).Distinct()
                .Count(),
            Unanswered = awaitingMe.Count,
            HighTasks = tasks.Count(t => t.Priority is PriorityLevel.High or PriorityLevel.Urgent),
            OpenTasks = tasks.Count,
            Deadlines7 = deadlines7,
            SecurityAlerts = externalMsgs.Count(m => (m.Cat &
                (MailCategory.Phishing | MailCategory.Security)) != 0),
            ToArchive = imps.Count(i => i is ImportanceLevel.Low or ImportanceLevel.FYI),
            OpenCases = await db.Cases.CountAsync(c => c.Status == CaseStatus.Open, ct),
            WaitingFor = waitingDelegations,
            Delegations = waitingDelegations,
            AwaitingMe = awaitingMe.Count,
            Clarifications = await db.Clarifications.CountAsync(c => c.Status == ClarificationStatus.Open, ct),
            Commitments = await db.WorkItems.CountAsync(w => w.Kind == WorkItemKind.Commitment
                                                          && w.Status == WorkItemStatus.Open, ct),
            Daily = daily,
            ThreadsByImportance = (
                imps.Count(i => i == ImportanceLevel.Critical),
                imps.Count(i => i == ImportanceLevel.Informational),
                imps.Count(i => i <= ImportanceLevel.Low)
            ),
            Sources = (
                msgs.Count(m => m.Direction == MessageDirection.Inbound && !m.IsExternal && (m.Cat & MailCategory.Automated) == 0),
                msgs.Count(m => m.Direction == MessageDirection.Inbound && m.IsExternal && (m.Cat & MailCategory.Automated) == 0),
                msgs.Count(m => m.Direction == MessageDirection.Inbound && (m.Cat & MailCategory.Automated) != 0)
            ),
            Urgent = await GetUrgentAsync(ct),
            PendingAnalysis = await db.Messages.CountAsync(m =>
                m.AnalysisStatus == AnalysisStatus.NotStarted ||
                m.AnalysisStatus == AnalysisStatus.InProgress, ct),
            FailedAnalysis = await db.Messages.CountAsync(m =>
                m.AnalysisStatus == AnalysisStatus.Failed, ct)
        };
    }
}
