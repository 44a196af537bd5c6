/*
 * Builds two dashboard lists from the database context. GetUrgentAsync collects up to four kinds
 * of entries: open NIS2 incidents (only when that feature is enabled), at most five overdue open
 * work items, calendar events from today to two days ahead, and at most three unanswered messages.
 * It then orders them by time, with undated entries last. GetWaitingAsync loads obligations with
 * their counterparty, finds the latest non-draft message of each linked thread, and adds a
 * working-day waiting count. Its list puts unanswered obligations first, longest waiting on top.
 */
using System.Collections.Concurrent;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
    /// <summary>Twoje aktualne sprawy wymagające uwagi: po terminie, dziś, jutro + najbliższe wydarzenia, nowa wiadomość bez odpowiedzi.</summary>
    public async Task<IReadOnlyList<UrgentItem>> GetUrgentAsync(CancellationToken ct = default)
    {
        var items = new List<UrgentItem>();
        var today = Now.Date;
        // The window ends at the start of the day after tomorrow.
        var soon = today.AddDays(2);

        // obowiązki NIS2 z bliskim lub minionym terminem
        if (await Features.IsNis2EnabledAsync(db, ct))
        foreach (var inc in await db.Incidents.AsNoTracking().Where(i => i.Status != IncidentStatus.FinalSent && i.Status != IncidentStatus.Closed).ToListAsync(ct))
        {
            // Each open status maps to its next reporting step and deadline; any other status not
            // filtered out falls back to the final report.
            var due = inc.Status switch
            {
                IncidentStatus.Detected => ("wczesne ostrzeżenie (24 h)", inc.EarlyWarningDue),
                IncidentStatus.EarlyWarningSent => ("zgłoszenie incydentu (72 h)", inc.NotificationDue),
                _ => ("raport końcowy", inc.FinalReportDue)
            };
            // Cutoff is midnight after the window's last day. With today the 10th, soon is the
            // 12th, so any deadline before the 13th 00:00 is shown, including past ones.
            if (due.Item2 < soon.AddDays(1))
                items.Add(new(due.Item2, true, "NIS2 " + Labels.ShortDue(due.Item2, true), inc.Title + " – " + due.Item1, false, "/nis2", PriorityLevel.Critical));
        }

        // własne zadania, obowiązki, sprawy – już po terminie
        var overdueWork = await db.WorkItems.AsNoTracking()
            .Where(w => w.Status == WorkItemStatus.Open && w.DueAt != null && w.DueAt < today)
            .OrderBy(w => w.DueAt).Take(5).ToListAsync(ct);
        // The query already excludes null DueAt, so the null-forgiving access holds; the link
        // picks the commitments page or the tasks page by kind.
        items.AddRange(overdueWork.Select(w => new UrgentItem(w.DueAt, w.DueHasTime,
            $"Po terminie ({w.DueAt!.Value:dd.MM})", Labels.Label(w.Kind) + ": " + w.Title, false,
            w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : "/zadania", PriorityLevel.Critical)));

        // nadchodzące terminy (2 dni) i dzisiejsze wydarzenia – w tym z Outlooka
        var events = await GetCalendarAsync(today, soon, ct);
        foreach (var e in events.Where(e => !e.IsCancelled && e.Kind != EventKind.ReminderOnly))
        {
            // The skip only applies once more than 12 items exist, so the outcome depends on how
            // many entries were added before this event.
            if (e.Kind == EventKind.Other && !e.IsTeams && e.Source == "Outlook" && !e.Title.Contains("ważn", StringComparison.OrdinalIgnoreCase) && items.Count > 12)
                continue; // powtarzające się urodziny itp. nie każdy dzień
            var day = e.Start.Date == today ? Labels.DayShort(e.Start) + $" {e.Start:dd.MM}" : $"{Labels.DayShort(e.Start)} {e.Start:dd.MM}";
            // All-day events show only the date and are flagged as having no time.
            var when = e.AllDay ? day : $"{day}, {e.Start:HH:mm}";
            // Events without their own link open the calendar page; deadlines and meetings get
            // High priority.
            items.Add(new(e.Start, !e.AllDay, when, e.Title, e.IsTeams, e.Link ?? "/kalendarz", e.Kind is EventKind.Deadline or EventKind.Meeting ? PriorityLevel.High : PriorityLevel.Normal));
        }

        // nowa wiadomość bez odpowiedzi
        var awaiting = (await GetAwaitingMeAsync(ct)).Where(a => a.Risk <= PriorityLevel.High).Take(3);
        // The three-item limit is applied after the risk filter; these entries have no time, so
        // they sort to the end.
        items.AddRange(awaiting.Select(a => new UrgentItem(null, false, "Nowy, bez odpowiedzi", TextUtil.ShortPersonName(a.Sender) + " – " + a.Subject, false, $"/mail/{a.MessageId}", a.Risk)));

        // Dated items get key 0 and undated ones key 1; the sort is stable, so undated entries
        // keep the order they were added in.
        return items.OrderBy(i => i.When is null ? 1 : 0).ThenBy(i => i.When).ToList();
    }

    /// <summary>Obowiązki i sprawy, na które czekasz: do akcji i oczekujące, z ostatnim zdaniem z korespondencji.</summary>
    public async Task<IReadOnlyList<WaitingItem>> GetWaitingAsync(bool includeAnswered, CancellationToken ct = default)
    {
        var q = db.WorkItems.AsNoTracking().Where(w => w.Kind == WorkItemKind.Obligation);
        q = includeAnswered
            ? q.Where(w => w.Status == WorkItemStatus.ActionRequired || w.Status == WorkItemStatus.Waiting || w.Status == WorkItemStatus.Answered)
            : q.Where(w => w.Status == WorkItemStatus.ActionRequired || w.Status == WorkItemStatus.Waiting);
        // The counterparty is loaded to supply the display-name and email fallbacks.
        var list = await q.Include(w => w.Counterparty).ToListAsync(ct);

        // Items without a thread contribute no id and end up with no last contact.
        var threadIds = list.Where(i => i.ThreadId.HasValue).Select(i => i.ThreadId!.Value).Distinct().ToList();
        // Drafts are excluded, so text that was never sent is not shown as the last contact.
        var lastMsgs = await db.Messages.AsNoTracking()
            .Where(m => threadIds.Contains(m.ThreadId) && m.Folder != FolderKind.Drafts)
            .Select(m => new { m.ThreadId, m.SentAt, m.SenderName, m.BodyPreview })
            .ToListAsync(ct);
        // ostatnia wiadomość wątku: tę wybieramy w pamięci (np. GroupBy…Last nie tłumaczy się w EF Core)
        var lastByThread = lastMsgs
            .GroupBy(m => m.ThreadId)
            .Select(g => g.OrderByDescending(m => m.SentAt).First())
            .ToList();

        return list.Select(w =>
        {
            // lastByThread holds at most one message per thread, so this list has zero or one
            // entry.
            var updates = w.ThreadId is long t ? lastByThread.Where(m => m.ThreadId == t).ToList() : new();
            var latest = updates.OrderByDescending(m => m.SentAt).FirstOrDefault();
            string? lastContact = latest is null ? null :
                $"{latest.SenderName} ({latest.SentAt:dd.MM}): {(latest.BodyPreview is { Length: > 0 } b ? b : "bez treści")}";
            // Waiting time counts working days since the item was created, from its local
            // date up to today.
            int days = WorkingDays(w.CreatedAt.Date, Today);
            // The name falls back from the stored counterparty name to the counterparty's display
            // name, then to an empty string.
            return new WaitingItem(w.Id, w.Title, w.Description, w.CounterpartyName ?? w.Counterparty?.DisplayName ?? "", w.Counterparty?.Email, w.CreatedAt,
                days, w.Status, w.AnswerSummary, latest?.SentAt, latest?.SenderName, lastContact, w.ReminderCount, w.LastReminderAt, w.DueAt, w.Priority, w.SourceMessageId);
        })
        .OrderBy(x => x.Status == WorkItemStatus.Answered)               // oczekujące u góry
        .ThenByDescending(x => x.WorkingDaysWaiting).ToList();
    }
}
