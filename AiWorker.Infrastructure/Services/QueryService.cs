/*
 * Builds the read-only lists for the dashboard views: threads awaiting the user's reply, calendar
 * entries, daily mail counts, questions, mails needing a reaction, open work items, waiting
 * delegations, a timeline and thread participants. Most methods narrow rows with an Entity
 * Framework query, project only the needed columns, and then group, label and sort in memory.
 * Several methods compare against Now and the FollowUp thresholds, so results change as time
 * passes even when the data does not. Two methods run a second query for outgoing messages in the
 * same threads and match them to the first result set in memory.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
    /// <summary>
    /// Keeps incoming, unhandled messages from the last seven days whose analysis says a reply is
    /// needed, then collapses them into one item per thread.
    /// </summary>
    public async Task<IReadOnlyList<AwaitingMeItem>> GetAwaitingMeAsync(CancellationToken ct = default)
    {
        var since = Now.AddDays(-7);
        using var db = _dbf.Create();
        // The LastOutboundAt test drops any message the user has already answered: if the thread's
        // last outgoing mail is later than the message, the message is excluded.
        var rows = await db.Messages
            .Where(m => m.ReceivedAt >= since && !m.IsHandled && m.Analysis != null && m.Analysis.NeedsReply
                        && m.Direction == MessageDirection.Incoming && (m.Thread!.LastOutboundAt == null || m.Thread.LastOutboundAt < m.ReceivedAt))
            .Select(m => new
            {
                m.ThreadId, m.Id, m.SenderName, m.SenderEmail, m.Subject, m.ReceivedAt,
                m.Analysis!.Summary, m.Analysis.PriorityScore,
                Vip = m.Sender != null && m.Sender.IsVip,
            })
            .ToListAsync(ct);

        return rows.GroupBy(r => r.ThreadId)
            .Select(g =>
            {
                // Sender, subject and summary come from the newest message, while waiting time is
                // measured from the oldest.
                var last = g.OrderByDescending(x => x.ReceivedAt).First();
                var first = g.OrderBy(x => x.ReceivedAt).First();
                // Counting from the oldest unanswered message means a sender's follow-up mails do
                // not reset the waiting time.
                var wd = PriorityScorer.WorkingDays(first.ReceivedAt, Now);
                var score = g.Max(x => x.PriorityScore);
                // A VIP sender adds one working day to the risk input only, so 2 working days from
                // a VIP is scored as 3, while the item still reports 2.
                var risk = PriorityScorer.AwaitingRisk(wd + (last.Vip ? 1 : 0), score, _o.FollowUp.AwaitingMeHighRiskDays);
                // The count minus one gives the number of extra unanswered messages beyond the
                // newest, so a single-message thread reports 0.
                return new AwaitingMeItem(last.Id, last.SenderName, last.SenderEmail, last.Subject, last.Summary,
                    first.ReceivedAt, wd, risk, score, g.Count() - 1, last.Vip);
            })
            .OrderByDescending(x => x.Risk).ThenByDescending(x => x.WorkingDays).ThenByDescending(x => x.Score)
            .ToList();
    }

    /// <summary>Wydarzenia kalendarza i terminy zadań w podanym okresie (widok kalendarza).</summary>
    public async Task<IReadOnlyList<CalendarItemVm>> GetCalendarAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Events use a half-open range [from, to); deleted events are dropped, but cancelled ones
        // are kept and flagged through IsCancelled.
        var evs = await db.Events.AsNoTracking().Where(e => e.StartAt >= from && e.StartAt < to && !e.IsDeleted)
            .ToListAsync(ct);
        // Only open work items with a due date in the same half-open range are shown, and items
        // with CalendarDuplicateOf set are skipped so they do not appear beside the event they
        // point to.
        var wis = await db.WorkItems.AsNoTracking()
            .Where(w => w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.Cancelled && w.CalendarDuplicateOf == null && w.DueAt != null && w.DueAt >= from && w.DueAt < to)
            .Select(w => new
            {
                w.Id, w.Kind, w.Title, w.DueAt, w.DueHasTime, w.CounterpartyName, w.SourceMessageId,
                Sender = w.SourceMessage == null ? null : w.SourceMessage.SenderName,
                Date = w.SourceMessage == null ? null : (DateTime?)w.SourceMessage.ReceivedAt,
            })
            .ToListAsync(ct);

        var list = new List<CalendarItemVm>();
        list.AddRange(evs.Select(e =>
        {
            // Outlook events show Teams or organizer text as their detail, and events from other
            // sources show their notes.
            var detail = e.Source == EventSource.Outlook
                ? (e.IsTeams ? "Spotkanie w aplikacji Microsoft Teams" : e.Organizer == null ? null : "Organizator: " + e.Organizer)
                : e.Notes;
            // Link precedence: a note id parsed from the dedup key wins, then the source mail,
            // otherwise there is no link.
            var link = NoteService.NoteIdFromEventKey(e.DedupKey) is { } noteId ? $"/notatki?id={noteId}"
                : e.SourceMessageId is { } msgId ? $"/mail/{msgId}"
                : null;
            var source = e.Source switch
            {
                EventSource.Outlook => "Outlook",
                EventSource.Ai => "AI",
                EventSource.Manual => e.DedupKey.StartsWith("note:") ? "notatka" : "ręcznie",
                _ => e.Source.ToString(),
            };
            // The "ev" and "wi" prefixes keep an event and a work item with the same numeric id
            // distinct in the merged list.
            return new CalendarItemVm("ev" + e.Id, e.StartAt, e.EndAt, e.AllDay, e.Title, e.Kind,
                e.IsTeams, e.IsCancelled, e.IsConfirmed, detail, e.Location, e.JoinUrl, link, source);
        }));
        list.AddRange(wis.Select(w =>
        {
            var title = (w.Kind == WorkItemKind.Commitment ? "Obiecałem: "
                : w.Kind == WorkItemKind.Delegation ? "Oczekiwany termin: "
                : "Termin: ") + w.Title;
            var kind = w.Kind == WorkItemKind.Delegation ? EventKind.ExpectedDeadline : EventKind.Deadline;
            // With a source message, the detail shows a short sender name and the receive time;
            // otherwise it shows the stored counterparty name.
            var detail = w.Sender == null ? w.CounterpartyName : $"{TextUtil.ShortPersonName(w.Sender)}, {w.Date:dd.MM HH:mm}";
            var page = w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : w.Kind == WorkItemKind.Delegation ? "/zlecone" : "/zadania";
            // Work items have no end time, are all-day when the due date has no time part, and are
            // always treated as confirmed.
            return new CalendarItemVm("wi" + w.Id, w.DueAt!.Value, null, !w.DueHasTime, title, kind,
                false, false, true, detail, null, null, page, "zadanie");
        }));
        // Entries are grouped by day, with all-day entries before timed ones within a day, and
        // timed entries ordered by start.
        return list.OrderBy(e => e.Start.Date).ThenBy(e => e.AllDay ? 0 : 1).ThenBy(e => e.Start).ToList();
    }

    public sealed record DayTotals(int Received, int Sent);

    /// <summary>Liczba wiadomości wg dnia kalendarzowego (kalendarz, zakładka Podsumowanie).</summary>
    public async Task<IReadOnlyList<DailyCount>> GetMailVolumeAsync(DateTime from, DateTime toExclusive, CancellationToken ct = default)
    {
        using var db = _dbf.Create();
        // Incoming mail is counted by ReceivedAt and outgoing mail by SentAt, both over the
        // half-open range.
        var msgs = await db.Messages.Where(m =>
                ((m.Direction == MessageDirection.Incoming && m.ReceivedAt >= from && m.ReceivedAt < toExclusive)
                 || (m.Direction == MessageDirection.Outgoing && m.SentAt >= from && m.SentAt < toExclusive)))
            .Select(m => new { m.Direction, m.ReceivedAt, m.SentAt }).ToListAsync(ct);
        // One entry is produced per calendar day, including days with zero mail; from the 1st to
        // an exclusive 8th, both at midnight, gives 7 entries.
        var days = (int)(toExclusive.Date - from.Date).TotalDays;
        return Enumerable.Range(0, days).Select(i => from.AddDays(i)).Select(d => new DailyCount(d,
            msgs.Count(m => m.Direction == MessageDirection.Incoming && m.ReceivedAt.Date == d),
            msgs.Count(m => m.Direction == MessageDirection.Outgoing && m.SentAt.Date == d))).ToList();
    }

    public sealed record QuestionRow(long Id, DateTime ReceivedAt, string SenderName, string? SenderEmail, string? Subject,
        bool Handled, string? Summary, int? PriorityScore, long? ThreadId);

    /// <summary>
    /// Wszystkie pytania do usera z okresu (AI-owy wniosek "question" lub kategoria
    /// NeedsAnswer), niezależnie od tego, czy user odpowiedział. Do widoku klikalnych
    /// liczb w Przeglądzie statystyk.
    /// </summary>
    public async Task<IReadOnlyList<QuestionRow>> GetQuestionsAsync(DateTime from, DateTime toExclusive, CancellationToken ct = default)
    {
        using var db = _dbf.Create();
        // A message qualifies if the analysis flags NeedsReply or the NeedsAnswer bit is set in
        // the Categories flags, whether or not it was handled; results are newest first.
        var rows = await db.Messages.AsNoTracking()
            .Where(m => m.ReceivedAt >= from && m.ReceivedAt < toExclusive
                        && m.Direction == MessageDirection.Incoming
                        && m.Analysis != null
                        && (m.Analysis.NeedsReply
                            || (m.Analysis.Categories & MailCategory.NeedsAnswer) != 0))
            .OrderByDescending(m => m.ReceivedAt)
            .Select(m => new
            {
                m.Id, m.ReceivedAt, m.SenderName, m.SenderEmail, m.Subject,
                m.IsHandled,
                m.Analysis!.Summary, m.Analysis.PriorityScore, m.ThreadId,
            })
            .ToListAsync(ct);
        // Handled is the message's own handled flag.
        return rows.Select(r => new QuestionRow(r.Id, r.ReceivedAt, r.SenderName, r.SenderEmail, r.Subject,
                r.IsHandled, r.Summary, r.PriorityScore, r.ThreadId))
            .ToList();
    }

    /// <summary>
    /// Returns incoming mail since the given time that has the NeedsAction category and analysis
    /// flag. The importance threshold passes if either the AI importance or the user's own
    /// importance reaches it, and null disables the threshold.
    /// </summary>
    public async Task<IReadOnlyList<MailListItem>> GetRequireReactionMailsAsync(
        DateTime since, ImportanceLevel? minImportance = ImportanceLevel.Wysoka, CancellationToken ct = default)
    {
        var rows = await db.Messages.AsNoTracking().Where(m => m.ReceivedAt >= since
                        && (m.Analysis!.Categories & MailCategory.NeedsAction) != 0
                        && m.Direction == MessageDirection.Incoming
                        && m.Analysis != null && m.Analysis.NeedsAction
                        && (minImportance == null || m.Analysis.Importance >= minImportance || m.UserImportance >= minImportance))
            .OrderByDescending(m => m.ReceivedAt)
            .Select(m => new
            {
                m.Id, m.ThreadId, m.SenderName, Org = m.Sender != null ? m.Sender.Organization : null, m.Subject, m.ReceivedAt,
                m.IsHandled, m.IsExternal, m.HasAttachments, m.OpenedAt, m.IsRead, CaseName = m.Thread!.Case != null ? m.Thread.Case.Name : "",
                A = m.Analysis!,
            })
            .ToListAsync(ct);

        // Outgoing messages in the same threads are fetched in a second query, so reply status is
        // worked out in memory instead of with one query per mail.
        var threadIds = rows.Select(m => m.ThreadId).Distinct().ToList();
        var outbound = await db.Messages.AsNoTracking()
            .Where(m => m.Direction == MessageDirection.Outgoing && threadIds.Contains(m.ThreadId))
            .Select(m => new { m.ThreadId, m.SentAt, m.Subject })
            .ToListAsync(ct);

        return rows.Select(m =>
        {
            // Only outgoing mail sent after this message counts as a response to it.
            var replied = outbound.Where(o => o.ThreadId == m.ThreadId && o.SentAt > m.ReceivedAt).ToList();
            // Label precedence: handled, then forwarded or delegated (a reply subject starting
            // with FW or PD, ignoring case and leading spaces), then any reply, then still
            // awaiting reply or action, else empty.
            var handledLabel = m.IsHandled ? "załatwione"
                : replied.Any(o => o.Subject.TrimStart().StartsWith("FW", StringComparison.OrdinalIgnoreCase) || o.Subject.TrimStart().StartsWith("PD", StringComparison.OrdinalIgnoreCase)) ? "przekazane / zlecone"
                : replied.Count > 0 ? "odpowiedziałeś"
                : m.A.NeedsReply || m.A.NeedsAction ? "bez odpowiedzi" : "";

            // The organization is appended in parentheses only when it is not blank.
            var senderLabel = string.IsNullOrWhiteSpace(m.Org) ? TextUtil.ShortPersonName(m.SenderName) : $"{TextUtil.ShortPersonName(m.SenderName)} ({m.Org})";
            return new MailListItem(m.Id, m.ThreadId, m.SenderName, senderLabel,
                m.Subject, m.A.Summary, m.ReceivedAt, m.A.Priority, m.A.PriorityScore, m.A.Importance, m.A.Categories,
                IsNewMail(m.ReceivedAt, m.OpenedAt, m.IsRead), m.IsHandled, handledLabel,
                m.A.PhishingSuspected, m.IsExternal, m.HasAttachments, m.CaseName);
        }).ToList();
    }

    // --- Czeka na ciebie -------------------------------------------------------

    public async Task<IReadOnlyList<WorkItemVm>> GetOpenWorkItemsAsync(WorkItemKind kind, long? caseId = null, CancellationToken ct = default)
    {
        // Work items are open ones of the requested kind, optionally limited to one case.
        IQueryable<WorkItem> q = db.WorkItems.AsNoTracking()
            .Where(w => w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.Cancelled)
            .Where(w => w.Kind == kind);
        if (caseId is long cid)
            q = q.Where(w => w.CaseId == cid);
        // Sorting on DueAt == null puts dated items first, because false sorts before true; those
        // run earliest due first, and ties go newest created first.
        var rows = await q.OrderBy(w => w.DueAt == null).ThenBy(w => w.DueAt!.Value).ThenByDescending(w => w.CreatedAt)
            .Select(w => new
            {
                W = w,
                MsgSender = w.SourceMessage == null ? null : w.SourceMessage.SenderName,
                MsgDir = w.SourceMessage == null ? null : (MessageDirection?)w.SourceMessage.Direction,
                MsgSubject = w.SourceMessage == null ? null : w.SourceMessage.Subject,
                Cp = w.Counterparty == null ? null : w.Counterparty.DisplayName,
                CpOrg = w.Counterparty == null ? null : w.Counterparty.Organization,
                CaseName = db.Cases.Where(c => c.Id == w.CaseId).Select(c => (string?)c.Name).FirstOrDefault(),
            }).ToListAsync(ct);
        return rows.Select(r =>
        {
            // Without a source message the item reads as added manually when the user created it;
            // outgoing sources show the user's display name and subject, and incoming ones show
            // the short sender name and subject.
            var sender = r.MsgSender == null ? (r.W.IsUserCreated ? "dodane ręcznie" : null)
                : r.MsgDir == MessageDirection.Outgoing
                    ? $"{_o.Me.DisplayName} (Wysłane): {TextUtil.NormalizeSubject(r.MsgSubject)}"
                    : $"{TextUtil.ShortPersonName(r.MsgSender)}: {TextUtil.NormalizeSubject(r.MsgSubject)}";
            var cp = r.W.CounterpartyName ?? r.Cp;
            // The organization is appended only when the name does not already contain it, which
            // avoids output such as "Firm (Firm)".
            if (cp != null && r.CpOrg != null && !cp.Contains(r.CpOrg)) cp = $"{cp} ({r.CpOrg})";
            // An item counts as new while less than NewWindow has passed since it was created.
            return new WorkItemVm(r.W.Id, r.W.Kind, r.W.Title, r.W.Description, cp, sender,
                r.W.SourceMessageId, r.W.DueAt, r.W.DueHasTime, r.W.DueText, r.W.Priority, r.W.PriorityScore,
                r.W.Status, r.W.CreatedAt, Now - r.W.CreatedAt < NewWindow, r.W.AnswerSummary, r.CaseName, r.W.CaseId, r.W.Notes);
        }).ToList();
    }

    public async Task<IReadOnlyList<WaitingItem>> GetWaitingItemsAsync(CancellationToken ct = default)
    {
        // Includes the counterparty because name, organization and email are read from it after
        // loading.
        var items = await db.WorkItems.AsNoTracking()
            .Include(w => w.Counterparty).Where(w => w.Kind == WorkItemKind.Delegation
                      && w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.Cancelled)
            .ToListAsync(ct);

        var threadIds = items.Where(i => i.ThreadId != null).Select(i => i.ThreadId!.Value).Distinct().ToList();
        // Keeps only the latest outgoing message per thread; grouping happens in memory after
        // loading.
        var lastMsgs = (await db.Messages.AsNoTracking()
                .Where(m => m.Direction == MessageDirection.Outgoing && threadIds.Contains(m.ThreadId))
                .Select(m => new { m.ThreadId, m.SentAt, m.SenderName, m.BodyPreview })
                .ToListAsync(ct))
            .GroupBy(m => m.ThreadId)
            .Select(g => g.OrderByDescending(m => m.SentAt).First())
            .ToList();

        return items
            .Select(w =>
            {
                // Waiting time is counted in working days from the delegation's creation.
                var wd = PriorityScorer.WorkingDays(w.CreatedAt, Now);
                var last = lastMsgs.FirstOrDefault(l => l.ThreadId == w.ThreadId);
                // Risk ladder: an overdue due date or reaching AlertAfterDays gives critical, then
                // NoResponseAfterDays gives high, then 2 or more days gives medium. For example,
                // with thresholds of 5 and 3, 3 days waiting and no overdue date gives high.
                var risk = w.Status == WorkItemStatus.Zrealizowany
                    ? PriorityLevel.Niski
                    : (w.DueAt is { } d && d < Now) || wd >= _o.FollowUp.AlertAfterDays
                        ? PriorityLevel.Krytyczny
                        : wd >= _o.FollowUp.NoResponseAfterDays
                            ? PriorityLevel.Wysoki
                            : wd >= 2
                                ? PriorityLevel.Średni
                                : PriorityLevel.Niski;
                // Name precedence is the stored counterparty name, then the contact's display
                // name, then a fixed placeholder.
                var cp = w.CounterpartyName ?? w.Counterparty?.DisplayName ?? "(nieustalony adresat)";
                var org = w.Counterparty?.Organization;
                if (org != null && !cp.Contains(org)) cp = $"{cp} ({org})";
                return new WaitingItem(w.Id, w.Title, w.Description, cp, w.Counterparty?.Email,
                    w.CreatedAt, wd, w.Status, w.AnswerSummary,
                    last?.SentAt, last?.SenderName, last?.BodyPreview,
                    w.ReminderCount, w.LastReminderAt, w.DueAt, risk, w.SourceMessageId);
            })
            .Where(x => x.Status != WorkItemStatus.Zrealizowany)
            .OrderByDescending(x => x.WorkingDaysWaiting).ToList();
    }

    // --- Podsumowanie (zakładka) -------------------------------------------------

    /// <summary>
    /// Nowa wiadomość = nie została jeszcze otwarta w systemie (OpenedAt == null)
    /// i przyszła niedawno.
    /// </summary>
    public bool IsNewMail(DateTime receivedAt, DateTime? openedAt, bool isRead)
    {
        if (openedAt != null) return false;
        // Unread mail counts as new for up to 3 days, read mail only for 1. Anything opened in the
        // system is never new.
        if (!isRead && receivedAt < Now.AddDays(-1)) return receivedAt >= Now.AddDays(-3);
        // This line handles read mail of any age and unread mail from the last day: read mail
        // received 30 hours ago is not new, while unread mail of the same age returned true on the
        // previous line.
        return receivedAt >= Now.AddDays(-1);
    }

    public async Task<IReadOnlyList<TimelineEntry>> GetTimelineAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Timeline events use an inclusive range, skip cancelled ones and are capped at 200,
        // earliest first.
        var evs = await db.Events.AsNoTracking().Where(e => e.StartAt >= from && e.StartAt <= to && !e.IsCancelled)
            .OrderBy(e => e.StartAt).Take(200).ToListAsync(ct);
        // Items are placed by their due date; those without one by their creation time.
        var wis = await db.WorkItems.AsNoTracking().Where(w => (w.DueAt ?? w.CreatedAt) >= from && (w.DueAt ?? w.CreatedAt) <= to)
            .OrderByDescending(w => w.CreatedAt).Take(200).ToListAsync(ct);

        var list = new List<TimelineEntry>();
        list.AddRange(evs.Select(e => new TimelineEntry(e.StartAt, "event", e.Title,
            (e.AllDay ? "cały dzień" : e.StartAt.ToString("HH:mm")) + (e.Location == null ? "" : $" · {e.Location}") + (e.IsConfirmed ? "" : " · wykryte przez AI"),
            "/kalendarz", "tl-event", e.SourceMessageId)));
        list.AddRange(wis.Select(w =>
        {
            // Display time falls back from the due date to the source message time and then to
            // creation time.
            var when = w.DueAt ?? w.SourceMessage?.When ?? w.CreatedAt;
            var kind = w.Kind == WorkItemKind.Delegation ? "delegation" : w.Kind == WorkItemKind.Commitment ? "commitment" : "task";
            var title = $"{Labels.Label(w.Kind)}: {w.Title}";
            var detail = Labels.Label(w.Status) + (w.DueAt is { } d ? " · termin " + Labels.ShortDue(d, w.DueHasTime) : "") + (w.CounterpartyName == null ? "" : $" · {w.CounterpartyName}");
            var page = w.Kind == WorkItemKind.Delegation ? "/zlecone" : w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : "/zadania";
            // Adding two seconds places a work item just above an event with the same timestamp in
            // the newest-first order.
            return new TimelineEntry(when.AddSeconds(2), kind, title, detail, page, w.IsClosed ? "tl-done" : "tl-task", w.SourceMessageId);
        }));
        return list.OrderByDescending(e => e.When).ToList();
    }

    /// <summary>Uczestnicy wątku (nagłówki To/Cc, poza mną), najwyżej 15 adresów.</summary>
    public async Task<IReadOnlyList<string>> GetThreadPlusEmailsAsync(int threadId, CancellationToken ct = default)
    {
        // The user's address is lowercased once here and compared with each extracted address
        // below.
        var me = _o.Me.Email.ToLowerInvariant();
        // Only the first 25 messages of the thread by receive time are scanned.
        var msgs = await db.Messages.AsNoTracking()
            .Where(m => m.ThreadId == threadId).OrderBy(m => m.ReceivedAt).Take(25)
            .Select(m => new { ParsedTo = m.ToLine, ParsedCc = m.CcLine }).ToListAsync(ct);
        var set = new List<string>();
        foreach (var m in msgs)
        {
            // The To and Cc lines are joined with a comma and then split on commas and semicolons,
            // so either separator works.
            foreach (var raw in $"{m.ParsedTo},{m.ParsedCc}".Split(',', ';'))
            {
                var em = MailUtil.ExtractEmail(raw);
                // Skips unparsable entries and the user's own address, and once 15 addresses are
                // collected, skips any new address.
                if (em == null || em == me || !set.Contains(em) && set.Count >= 15) continue;
                // Duplicates are added only once, and the list keeps the order in which addresses
                // first appear.
                if (!set.Contains(em)) set.Add(em);
            }
        }
        return set;
    }
}
