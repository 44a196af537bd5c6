using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
    public async Task<IReadOnlyList<AwaitingMeItem>> GetAwaitingMeAsync(CancellationToken ct = default)
    {
        var since = Now.AddDays(-7);
        using var db = _dbf.Create();
        var rows = await db.MailMessages
            .Where(m => m.ThreadId != null && m.ReceivedAt >= since && !m.IsExcluded
                        && m.Classification.MessageDirection == MessageDirection.Incoming)
            .Select(m => new
            {
                ThreadId = m.ThreadId!.Value, m.Id, m.SenderName, m.SenderEmail, m.Subject, m.ReceivedAt,
                m.Analysis!.Summary, m.Analysis.PriorityScore,
                Vip = m.Analysis.SenderRiskProfile!.HighRisk,
            })
            .ToListAsync(ct);

        return rows.GroupBy(r => r.ThreadId)
            .Select(g =>
            {
                // Sender, subject and summary come from the newest message in the thread, while
                // the waiting time is measured from the oldest one in the 7-day window. Messages
                // older than that window are not loaded, so a thread waiting longer still starts
                // counting at the oldest message seen.
                var last = g.OrderByDescending(x => x.ReceivedAt).First();
                var first = g.OrderBy(x => x.ReceivedAt).First();
                var wd = PriorityScorer.WorkingDays(first.ReceivedAt, Now);
                var score = g.Max(x => x.PriorityScore);
                // A VIP last message counts as one extra working day of waiting before the risk
                // threshold is applied. For example, 3 working days from a VIP sender are scored
                // as 4.
                var risk = PriorityScorer.AwaitingRisk(wd + (last.Vip ? 1 : 0), score, _o.FollowUp.AwaitingMeHighRiskDays);
                return new AwaitingMeItem(last.Id, last.SenderName, last.SenderEmail, last.Subject, last.Summary,
                    first.ReceivedAt, wd, risk, score, g.Count() - 1, last.Vip);
            })
            .OrderByDescending(x => x.Risk).ThenByDescending(x => x.WorkingDays).ThenByDescending(x => x.Score)
            .ToList();
    }

    /// <summary>Wydarzenia kalendarza i terminy zadań w podanym okresie (widok kalendarza).</summary>
    public async Task<IReadOnlyList<CalendarItemVm>> GetCalendarAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var evs = await _db.CalendarEvents.AsNoTracking().Where(e => e.StartAt >= from && e.StartAt < to)
            .ToListAsync(ct);
        var wis = await _db.WorkItems.AsNoTracking()
            .Where(w => !w.IsClosed && w.DueAt != null && w.DueAt >= from && w.DueAt < to)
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
            var detail = e.Source == EventSource.Outlook
                ? (e.IsTeams ? "Spotkanie w aplikacji Microsoft Teams" : e.Organizer == null ? null : "Organizator: " + e.Organizer)
                : e.Notes;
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
            return new CalendarItemVm("ev" + e.Id, e.StartAt, e.EndAt, e.AllDay, e.Title, e.Kind,
                e.IsTeams, e.IsCancelled, e.IsConfirmed, detail, e.Location, e.JoinUrl, link, source);
        }));
        list.AddRange(wis.Select(w =>
        {
            var title = (w.Kind == WorkItemKind.Commitment ? "Obiecałem: "
                : w.Kind == WorkItemKind.Delegation ? "Oczekiwany termin: "
                : "Termin: ") + w.Title;
            var kind = w.Kind == WorkItemKind.Delegation ? EventKind.ExpectedDeadline : EventKind.Deadline;
            var detail = w.Sender == null ? w.CounterpartyName : $"{TextUtil.ShortPersonName(w.Sender)}, {w.Date:dd.MM HH:mm}";
            var page = w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : w.Kind == WorkItemKind.Delegation ? "/zlecone" : "/zadania";
            // The all-day flag is the inverse of DueHasTime. Tasks always show as confirmed and
            // not cancelled.
            return new CalendarItemVm("wi" + w.Id, w.DueAt!.Value, null, !w.DueHasTime, title, kind,
                false, false, true, detail, null, null, page, "zadanie");
        }));
        // Entries are grouped by day with all-day items first, then by start time.
        return list.OrderBy(e => e.Start.Date).ThenBy(e => e.AllDay ? 0 : 1).ThenBy(e => e.Start).ToList();
    }

    public sealed record DayTotals(int Received, int Sent);
    public sealed record DailyCount(DateTime Date, int Received, int Sent);

    /// <summary>Liczba wiadomości wg dnia kalendarzowego (kalendarz, zakładka Podsumowanie).</summary>
    public async Task<IReadOnlyList<DailyCount>> GetMailVolumeAsync(DateTime from, DateTime toExclusive, CancellationToken ct = default)
    {
        using var db = _dbf.Create();
        var msgs = await db.MailMessages.Where(m =>
                ((m.Classification.MessageDirection == MessageDirection.Incoming && m.ReceivedAt >= from && m.ReceivedAt < toExclusive)
                 || (m.Classification.MessageDirection == MessageDirection.Outgoing && m.SentAt >= from && m.SentAt < toExclusive)) && !m.IsExcluded)
            .Select(m => new { m.Direction, m.ReceivedAt, m.SentAt }).ToListAsync(ct);
        var days = (int)(toExclusive.Date - from.Date).TotalDays;
        // Each day is compared with a message date through Date, so from is expected at midnight.
        // With a time part, days never equal any message date and every count is zero. The day
        // count uses the date parts, so from 1st to 8th gives 7 rows.
        return Enumerable.Range(0, days).Select(i => from.AddDays(i)).Select(d => new DailyCount(d,
            msgs.Count(m => m.Direction == MessageDirection.Incoming && m.ReceivedAt.Date == d),
            msgs.Count(m => m.Direction == MessageDirection.Outgoing && m.SentAt.Date == d))).ToList();
    }

    public sealed record MonthRow(DateTime MonthStart, int Total, int Important, int DeadlinesMissed, int DeadlinesKept);

    /// <summary>Statystyki miesięczne: PELNE MIESIACE do bieżącego miesiąca (Total, Ważne, terminy).</summary>
    public async Task<IReadOnlyList<MonthRow>> GetMonthlyStatsAsync(int months, CancellationToken ct = default)
    {
        // For months = 3 in a given May, the range starts on 1 March and runs to 1 June exclusive,
        // with the current month included as the last row. months must be at least 1; with 0 the
        // start lands on the first of next month and the loop yields no rows.
        var firstMonth = new DateTime(Now.Year, Now.Month, 1).AddMonths(-(months - 1));
        var from = firstMonth; // pelne miesiace od pierwszego miesiaca do terazniejszego
        var toExclusive = new DateTime(Now.Year, Now.Month, 1).AddMonths(1);
        var inAnalysisImportanceLevel = new[] { ImportanceLevel.Wysoka, ImportanceLevel.Krytyczna };

        using var db = _dbf.Create();
        var msgs = await db.MailMessages.Where(m =>
                ((m.Classification.MessageDirection == MessageDirection.Incoming && m.ReceivedAt >= from && m.ReceivedAt < toExclusive)
                 || (m.Classification.MessageDirection == MessageDirection.Outgoing && m.SentAt >= from && m.SentAt < toExclusive)) && !m.IsExcluded)
            .Select(m => new { m.Direction, m.ReceivedAt, m.SentAt, m.Analysis!.Importance }).ToListAsync(ct);

        // Deadline checks are judged against the start of next month, so items due later in the
        // current month still count as not yet missed.
        var deadlineLimit = new DateTime(Now.Year, Now.Month, 1).AddMonths(1);
        var wis = (await db.WorkItems.Where(w => w.CreatedAt >= from && w.CreatedAt < toExclusive).ToListAsync(ct))
                  .Where(w => w.WasDeadlineActive(deadlineLimit)).ToList();

        var rows = new List<MonthRow>();
        var m = from;
        while (m < toExclusive)
        {
            var end = m.AddMonths(1);
            // Totals count a message if either its receive or send time falls in the month. The
            // Direction filter that the daily counts use is not applied here.
            var count = msgs.Count(x => (x.ReceivedAt >= m && x.ReceivedAt < end) || (x.SentAt >= m && x.SentAt < end));
            var important = msgs.Count(x => x.Direction == MessageDirection.Incoming && x.ReceivedAt >= m && x.ReceivedAt < end && inAnalysisImportanceLevel.Contains(x.Importance ?? ImportanceLevel.Normalna));
            var wiM = wis.Where(w => w.CreatedAt >= m && w.CreatedAt < end).ToList(); // zadania zalozone w tym miesiacu
            rows.Add(new MonthRow(m, count, important, wiM.Count(w => w.PassedDeadline(deadlineLimit)),
                wiM.Count(w => w.ClosedOnTime(deadlineLimit))));
            m = end;
        }
        return rows;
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
        var rows = await db.MailMessages.AsNoTracking()
            .Where(m => m.ReceivedAt >= from && m.ReceivedAt < toExclusive && !m.IsExcluded
                        && m.Classification.MessageDirection == MessageDirection.Incoming
                        && m.Analysis != null
                        && m.Analysis.RequestAnalyses.Any()
                        && (m.Analysis.RequestAnalyses.Any(a => a.ItemType == RequestAnalysisItemType.Question)
                            || m.Category == MailCategory.NeedsAnswer))
            .OrderByDescending(m => m.ReceivedAt)
            .Select(m => new
            {
                m.Id, m.ReceivedAt, m.SenderName, m.SenderEmail, m.Subject,
                m.InboundCase!.Status,
                m.Analysis!.Summary, m.Analysis.PriorityScore, m.ThreadId,
            })
            .ToListAsync(ct);
        // Handled is true only when a linked inbound case exists with status Załatwiony. A missing
        // case reads as not handled.
        return rows.Select(r => new QuestionRow(r.Id, r.ReceivedAt, r.SenderName, r.SenderEmail, r.Subject,
                r.Status == MessageStatus.Załatwiony, r.Summary, r.PriorityScore, r.ThreadId))
            .ToList();
    }

    public async Task<IReadOnlyList<MailListItem>> GetRequireReactionMailsAsync(
        DateTime since, ImportanceLevel? minImportance = ImportanceLevel.Wysoka, CancellationToken ct = default)
    {
        var rows = await _db.MailMessages.AsNoTracking().Where(m => m.ReceivedAt >= since
                        && m.Category == MailCategory.NeedsAction
                        && !m.IsExcluded
                        && m.Classification.MessageDirection == MessageDirection.Incoming
                        && m.Classification.AutomatedSource != AutomatedSource.TeamsApp
                        && !(m.Analysis != null && m.Analysis.RequestAnalyses.Any(a => a.MeGate == true && (a.RequestType == RequestCategory.RequestMyCalendar || a.RequestType == RequestCategory.RequestMyReview)))
                        && m.Analysis != null && m.Analysis.NeedsAction
                        && (minImportance == null || m.Analysis.Importance == minImportance || m.Importance == minImportance))
            .OrderByDescending(m => m.ReceivedAt)
            .Select(m => new
            {
                m.Id, m.ThreadId, m.SenderName, m.Org, m.Subject, m.ReceivedAt,
                m.IsHandled, m.IsExternal, m.HasAttachments, m.OpenedAt, m.IsRead, m.CaseName,
                A = m.Analysis!,
            })
            .ToListAsync(ct);

        var threadIds = rows.Where(m => m.ThreadId != null).Select(m => m.ThreadId!.Value).Distinct().ToList();
        var outbound = await _db.MailMessages.AsNoTracking()
            .Where(m => m.Classification.MessageDirection == MessageDirection.Outgoing && m.ThreadId != null && threadIds.Contains(m.ThreadId!.Value))
            .Select(m => new { ThreadId = m.ThreadId!.Value, m.SentAt, m.Subject })
            .ToListAsync(ct);

        return rows.Select(m =>
        {
            // Only outgoing mail in the same thread sent after this message counts as a reaction.
            // Mails without a thread never match, because their ThreadId is null.
            var replied = outbound.Where(o => o.ThreadId == m.ThreadId && o.SentAt > m.ReceivedAt).ToList();
            // Labels are checked in order: handled first, then a forward, then any reply. The FW
            // and PD prefixes are tested case-insensitively after trimming leading spaces.
            var handledLabel = m.IsHandled ? "załatwione"
                : replied.Any(o => o.Subject.TrimStart().StartsWith("FW", StringComparison.OrdinalIgnoreCase) || o.Subject.TrimStart().StartsWith("PD", StringComparison.OrdinalIgnoreCase)) ? "przekazane / zlecone"
                : replied.Count > 0 ? "odpowiedziałeś"
                : m.A.NeedsReply || m.A.NeedsAction ? "bez odpowiedzi" : "";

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
        IQueryable<WorkItem> q = _db.WorkItems.AsNoTracking()
            .Where(w => !w.IsClosed)
            .Where(w => w.Kind == kind);
        if (caseId is long cid)
            q = q.Where(w => w.CaseId == cid);
        // Items with a due date come first, earliest first, and items without one follow. Ties are
        // broken by the newest created.
        var rows = await q.OrderBy(w => w.DueAt == null).ThenBy(w => w.DueAt!.Value).ThenByDescending(w => w.CreatedAt)
            .Select(w => new
            {
                W = w,
                MsgSender = w.SourceMessage == null ? null : w.SourceMessage.SenderName,
                MsgDir = w.SourceMessage == null ? null : (MessageDirection?)w.SourceMessage.Classification.MessageDirection,
                MsgSubject = w.SourceMessage == null ? null : w.SourceMessage.Raw.Subject,
                Cp = w.Counterparty == null ? null : w.Counterparty.DisplayName,
                CpOrg = w.Counterparty == null ? null : w.Counterparty.Organization,
                CaseName = _db.Cases.Where(c => c.Id == w.CaseId).Select(c => (string?)c.Name).FirstOrDefault(),
            }).ToListAsync(ct);
        return rows.Select(r =>
        {
            var sender = r.MsgSender == null ? (r.W.IsUserCreated ? "dodane ręcznie" : null)
                : r.MsgDir == MessageDirection.Outgoing
                    ? $"{_o.Me.DisplayName} (Wysłane): {TextUtil.NormalizeSubject(r.MsgSubject)}"
                    : $"{TextUtil.ShortPersonName(r.MsgSender)}: {TextUtil.NormalizeSubject(r.MsgSubject)}";
            var cp = r.W.CounterpartyName ?? r.Cp;
            // The organisation is appended only if the name does not already contain it, which
            // avoids "X (Org) (Org)".
            if (cp != null && r.CpOrg != null && !cp.Contains(r.CpOrg)) cp = $"{cp} ({r.CpOrg})";
            return new WorkItemVm(r.W.Id, r.W.Kind, r.W.Title, r.W.Description, cp, sender,
                r.W.SourceMessageId, r.W.DueAt, r.W.DueHasTime, r.W.DueText, r.W.Priority, r.W.PriorityScore,
                r.W.Status, r.W.CreatedAt, Now - r.W.CreatedAt < NewWindow, r.W.AnswerSummary, r.CaseName, r.W.CaseId, r.W.Notes);
        }).ToList();
    }

    public async Task<IReadOnlyList<WaitingItem>> GetWaitingItemsAsync(CancellationToken ct = default)
    {
        var items = await _db.WorkItems.AsNoTracking()
            .Where(w => w.Kind == WorkItemKind.Delegation && w.WaitingForAiReply == null
                      && (!w.IsClosed || w.Status == WorkItemStatus.DoPotwierdzenia)
                      && (w.LinkedMessageId == null || !w.LinkedMessage!.Classification.IsAutomated))
            .ToListAsync(ct);

        var threadIds = items.Where(i => i.ThreadId != null).Select(i => i.ThreadId!.Value).Distinct().ToList();
        var lastMsgs = (await _db.MailMessages.AsNoTracking()
                .Where(m => m.Classification.MessageDirection == MessageDirection.Outgoing && m.ThreadId != null && threadIds.Contains(m.ThreadId!.Value))
                .Select(m => new { ThreadId = m.ThreadId!.Value, m.SentAt, m.SenderName, m.Raw.BodyPreview })
                .ToListAsync(ct))
            .GroupBy(m => m.ThreadId)
            .Select(g => g.OrderByDescending(m => m.SentAt).First())
            .ToList();

        return items
            .Select(w =>
            {
                var wd = PriorityScorer.WorkingDays(w.CreatedAt, Now);
                var last = lastMsgs.FirstOrDefault(l => l.ThreadId == w.ThreadId);
                // Completed items get Niski, then are dropped by the filter below. An overdue due
                // date or reaching AlertAfterDays is critical; after that come
                // NoResponseAfterDays, then 2 working days.
                var highRisk = w.Status == WorkItemStatus.Zrealizowany
                    ? PriorityLevel.Niski
                    : (w.DueAt is { } d && d < Now) || wd >= _o.FollowUp.AlertAfterDays
                        ? PriorityLevel.Krytyczny
                        : wd >= _o.FollowUp.NoResponseAfterDays
                            ? PriorityLevel.Wysoki
                            : wd >= 2
                                ? PriorityLevel.Średni
                                : PriorityLevel.Niski;
                var cp = w.CounterpartyName ?? w.Counterparty?.DisplayName ?? "(nieustalony adresat)";
                var org = w.Counterparty?.Organization;
                if (org != null && !cp.Contains(org)) cp = $"{cp} ({org})";
                return new WaitingItem(w.Id, w.Title, w.Description, cp, w.Counterparty?.Email,
                    w.CreatedAt, wd, w.Status, w.AnswerSummary,
                    last?.SentAt, last?.SenderName, last?.BodyPreview,
                    w.ReminderCount, w.LastReminderAt, w.DueAt, highRisk, w.SourceMessageId);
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
        // Read mail counts as new for up to 3 days, unread mail only for 1. Anything opened in the
        // system is never new.
        if (isRead && receivedAt < Now.AddDays(-1)) return receivedAt >= Now.AddDays(-3);
        return receivedAt >= Now.AddDays(-1);
    }

    public async Task<GmailPanelVm> GetGmailPanelAsync(CancellationToken ct = default)
    {
        var today = Now.Date;
        var weekAgo = today.AddDays(-7);

        var awaiting = await GetAwaitingMeAsync(ct);
        // Picks from the list already sorted by risk, so these are the top five of that order
        // among entries whose first message arrived in the last 3 days and that score at least 50.
        var important = awaiting.Where(a => a.ReceivedAt >= Now.AddDays(-3) && a.Score >= 50).Take(5).ToList();

        using var db = _dbf.Create();
        var tasks = await db.WorkItems
            .Where(w => w.Kind == WorkItemKind.Task && !w.IsClosed)
            .OrderBy(w => w.DueAt == null)
            .ThenBy(w => w.DueAt!.Value)
            .ThenByDescending(w => w.PriorityScore)
            .Take(5)
            .Select(w => new { w.Id, w.Title, w.DueAt, w.DueHasTime, w.Priority })
            .ToListAsync(ct);
        var taskItems = tasks.Select(w => new TaskItem(w.Id, w.Title, w.DueAt, w.DueHasTime, w.Priority)).ToList();

        var weekSent = await db.MailMessages.AsNoTracking()
            .CountAsync(m => m.Classification.MessageDirection == MessageDirection.Outgoing && !m.IsExcluded && m.SentAt >= weekAgo, ct);
        var weekDeadlinesMissed = (await db.WorkItems.AsNoTracking()
            .Where(w => !w.IsClosed && w.CreatedAt >= weekAgo && w.DueAt != null && w.DueAt < Now)
            .ToListAsync(ct)).Count(w => w.PassedDeadlineNow(Now));

        return new GmailPanelVm(awaiting.Count, important, taskItems, weekSent, weekDeadlinesMissed);
    }

    /// <summary>
    /// Profil asystenta — najczęstsze powitania i zakończenia oraz średnia długość
    /// rozpoznane z maili wysłanych.
    /// </summary>
    public async Task<AssistantProfileVm> GetMyAssistantProfileAsync(CancellationToken ct = default)
    {
        using var db = _dbf.Create();
        var sent = await db.MailMessages.AsNoTracking()
            .Where(m => m.Classification.MessageDirection == MessageDirection.Outgoing && !string.IsNullOrEmpty(m.Raw.BodyText))
            .OrderByDescending(m => m.SentAt).Take(80)
            .Select(m => new { m.Raw.BodyText, m.SentAt })
            .ToListAsync(ct);

        if (sent.Count == 0)
            return new AssistantProfileVm(Array.Empty<(string, int)>(), Array.Empty<(string, int)>(), 0, 0, DateTime.MinValue, DateTime.MinValue);

        var openersMap = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        var closersMap = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var m in sent)
        {
            // Bodies split on the newline character keep a carriage return, which Trim removes.
            var lines = (m.BodyText ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length == 0) continue;
            // Pierwszy wiersz treści + ostatnia niepusta linia
            var opener = lines[0].Length <= 60 ? lines[0] : lines[0][..60];
            var closer = lines[^1].Length <= 60 ? lines[^1] : lines[^1][..60];
            openersMap[opener] = openersMap.GetValueOrDefault(opener) + 1;
            closersMap[closer] = closersMap.GetValueOrDefault(closer) + 1;
        }

        var topOpeners = openersMap.OrderByDescending(kv => kv.Value).Take(5).Select(kv => (kv.Key, kv.Value)).ToList();
        var topClosers = closersMap.OrderByDescending(kv => kv.Value).Take(5).Select(kv => (kv.Key, kv.Value)).ToList();
        // Average length covers the whole body including quoted text, truncated to an integer.
        var avgLen = (int)sent.Average(m => m.BodyText?.Length ?? 0);

        return new AssistantProfileVm(
            Openers: topOpeners,
            Closers: topClosers,
            AvgLength: avgLen,
            Count: sent.Count,
            From: sent[^1].SentAt,
            To: sent[0].SentAt);
    }

    public async Task<IReadOnlyList<TimelineEntry>> GetTimelineAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Unlike the calendar view, this range includes its end and leaves out cancelled events.
        // Each list is capped at 200 before merging.
        var evs = await _db.CalendarEvents.AsNoTracking().Where(e => e.StartAt >= from && e.StartAt <= to && !e.IsCancelled)
            .OrderBy(e => e.StartAt).Take(200).ToListAsync(ct);
        // Items without a due date are placed by their creation time.
        var wis = await _db.WorkItems.AsNoTracking().Where(w => (w.DueAt ?? w.CreatedAt) >= from && (w.DueAt ?? w.CreatedAt) <= to)
            .OrderByDescending(w => w.CreatedAt).Take(200).ToListAsync(ct);

        var list = new List<TimelineEntry>();
        list.AddRange(evs.Select(e => new TimelineEntry(e.StartAt, "event", e.Title,
            (e.AllDay ? "cały dzień" : e.StartAt.ToString("HH:mm")) + (e.Location == null ? "" : $" · {e.Location}") + (e.IsConfirmed ? "" : " · wykryte przez AI"),
            "/kalendarz", "tl-event", e.SourceMessageId)));
        list.AddRange(wis.Select(w =>
        {
            var when = w.SourceMessage?.When ?? w.CreatedAt;
            var kind = w.Kind == WorkItemKind.Delegation ? "delegation" : w.Kind == WorkItemKind.Commitment ? "commitment" : "task";
            var title = $"{Labels.Label(w.Kind)}: {w.Title}";
            var detail = Labels.Label(w.Status) + (w.DueAt is { } d ? " · termin " + Labels.ShortDue(d, w.DueHasTime) : "") + (w.CounterpartyName == null ? "" : $" · {w.CounterpartyName}");
            var page = w.Kind == WorkItemKind.Delegation ? "/zlecone" : w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : "/zadania";
            // Tasks are shifted 2 seconds later than their time so that, with the descending sort,
            // an item sorts ahead of an event at the same moment.
            return new TimelineEntry(when.AddSeconds(2), kind, title, detail, page, w.IsClosed ? "tl-done" : "tl-task", w.SourceMessageId);
        }));
        return list.OrderByDescending(e => e.When).ToList();
    }

    /// <summary>Uczestnicy wątku (nagłówki To/Cc, poza mną), najwyżej 15 adresów.</summary>
    public async Task<IReadOnlyList<string>> GetThreadPlusEmailsAsync(int threadId, CancellationToken ct = default)
    {
        var me = _o.Me.Email.ToLowerInvariant();
        var msgs = await _db.MailMessages.AsNoTracking()
            .Where(m => m.ThreadId == threadId && !m.IsExcluded).OrderBy(m => m.ReceivedAt).Take(25)
            .Select(m => new { m.ParsedTo, m.ParsedCc }).ToListAsync(ct);
        var set = new List<string>();
        foreach (var m in msgs)
        {
            // To and Cc are joined with a comma and split on both commas and semicolons. If either
            // is null the interpolation yields an empty fragment, which ExtractEmail must map to
            // null to be skipped.
            foreach (var raw in $"{m.ParsedTo},{m.ParsedCc}".Split(',', ';'))
            {
                var em = MailUtil.ExtractEmail(raw);
                // A new address is skipped once 15 are collected, but an address already in the
                // list passes through here and the next line ignores it, so the cap limits
                // distinct addresses and never evicts. Comparison is exact, so the result relies
                // on ExtractEmail returning the same casing as the lower-cased own address.
                if (em == null || em == me || !set.Contains(em) && set.Count >= 15) continue;
                if (!set.Contains(em)) set.Add(em);
            }
        }
        return set;
    }
}
