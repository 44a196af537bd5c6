/*
 * Applies user edits to mail messages, work items, clarifications and notifications through the EF
 * Core context, taking every timestamp from the injected clock. Most mutating methods follow the
 * same order: load the entities, change their fields, save, write an audit entry, then raise the
 * UI bus data-changed event, so the UI refreshes from data that is already stored. The opened
 * marker skips both the audit entry and the event, and marking notifications read skips the audit
 * entry. Clearing a message's manual priority deletes its analysis and enqueues the message for a
 * new analysis.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Mutacje na rejestrze spraw i zadań — wszystkie z audytem i nazwanym zdarzeniem UI.
/// </summary>
public sealed class WorkItemService
{
    private readonly AiWorkerDbContext _db;
    private readonly AuditService _audit;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;
    private readonly AnalysisQueue _queue;

    public WorkItemService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock, AnalysisQueue queue)
    {
        _db = db;
        _audit = audit;
        _bus = bus;
        _clock = clock;
        _queue = queue;
    }

    /// <summary>Ręczny priorytet maila. Null na oba pola = powrót do analizy AI.</summary>
    public async Task SetMessagePriorityAsync(long messageId, PriorityLevel? priority, ImportanceLevel? importance, CancellationToken ct)
    {
        // FirstAsync throws if no message has this id; Analysis is included so it can be removed
        // or given the user overrides below.
        var m = await _db.Messages.Include(x => x.Analysis).FirstAsync(x => x.Id == messageId, ct);

        if (priority is null && importance is null)
        {
            // „— (analiza AI)" — ręczny ślad znika, mail wraca do kolejki analizy.
            m.UserPriority = null;
            m.UserImportance = null;
            // The analysis row is removed and the attempt counter reset, so the message is treated
            // as never analysed; saving happens before Enqueue, so the queued id points at the
            // committed Pending state.
            if (m.Analysis is not null) _db.Analyses.Remove(m.Analysis);
            m.AnalysisStatus = AnalysisStatus.Pending;
            m.AnalysisAttempts = 0;
            await _db.SaveChangesAsync(ct);
            _queue.Enqueue(m.Id);
            await _audit.LogAsync("mail.priority", "MailMessage", messageId, "automatycznie (AI) – ponowna analiza", ct);
            _bus.RaiseDataChanged();
            return;
        }

        if (priority is { } p)
        {
            m.UserPriority = p;
            // A priority given without an importance defaults the importance to Istotna when the
            // priority is Moze or higher, which relies on the enum ordering; for a lower priority,
            // any earlier UserImportance is kept.
            if (importance is null && p >= PriorityLevel.Moze) m.UserImportance = ImportanceLevel.Istotna;
        }
        // This runs after the priority branch, so an explicit importance always replaces the
        // Istotna default.
        if (importance is { } i) m.UserImportance = i;

        // Without an analysis row only the user fields on the message are stored; the thread score
        // below also needs an analysis.
        if (m.Analysis is not null) AnalysisService.ApplyUserOverrides(m, m.Analysis);
        if (m.Thread is null) await _db.Entry(m).Reference(x => x.Thread).LoadAsync(ct);
        // The thread maximum only rises: thread 40 and analysis 70 give 70, while thread 80 and
        // analysis 30 keep 80.
        if (m.Analysis is not null && m.Thread is not null)
            m.Thread.MaxPriorityScore = Math.Max(m.Thread.MaxPriorityScore, m.Analysis.PriorityScore);
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("mail.priority", "MailMessage", messageId,
            $"priorytet: {((m.UserPriority is { } up ? Labels.Label(up) : null) ?? "AI")}; ważność: {(m.UserImportance?.ToString() ?? "AI")}", ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Ręczna zmiana statusu pozycji.</summary>
    public async Task SetStatusAsync(long id, WorkItemStatus status, CancellationToken ct)
    {
        var item = await _db.WorkItems.FirstAsync(x => x.Id == id, ct);
        var old = item.Status;
        item.Status = status;
        // Only Done and DoneUntracked stamp CompletedAt; any other status clears it, so reopening
        // erases the completion time.
        item.CompletedAt = status is WorkItemStatus.Done or WorkItemStatus.DoneUntracked ? _clock.Now : null;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("workitem.status", "WorkItem", id, $"{old} → {status}: {item.Title}", ct);
        _bus.RaiseDataChanged();
    }

    public Task SetStatusManyAsync(IReadOnlyCollection<long> ids, bool done) => SetStatusManyAsync(ids, done, default);

    /// <summary>Zbiorcza zmiana statusu wielu pozycji naraz (Sprawdzone: zaznaczone / przywrócenie).</summary>
    public async Task SetStatusManyAsync(IReadOnlyCollection<long> ids, bool done, CancellationToken ct)
    {
        // An empty selection returns before touching the database, so nothing is audited and no
        // event is raised.
        if (ids.Count == 0) return;
        var items = await _db.WorkItems.Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        foreach (var item in items)
        {
            // Reopening restores each item's starting status: a question becomes Answered if
            // AnsweredAt is set and ToVerify otherwise, and every other kind becomes Pending.
            // Marking done always uses Done, never DoneUntracked.
            item.Status = done ? WorkItemStatus.Done
                : item.Kind == WorkItemKind.Question ? (item.AnsweredAt is not null ? WorkItemStatus.Answered : WorkItemStatus.ToVerify)
                : WorkItemStatus.Pending;
            item.CompletedAt = done ? _clock.Now : null;
        }
        await _db.SaveChangesAsync(ct);
        // Ids with no matching row are skipped silently; the audit lists the ids that were found
        // and at most the first five titles.
        await _audit.LogAsync(done ? "workitem.done" : "workitem.reopen", "WorkItem",
            string.Join(",", items.Select(i => i.Id)),
            $"{items.Count} poz.: {string.Join("; ", items.Take(5).Select(i => i.Title))}", ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Dodaje pozycję wpisaną ręcznie.</summary>
    public async Task<WorkItem> CreateAsync(WorkItemKind kind, string title, DateTime? due, bool dueHasTime,
        PriorityLevel priority, string? counterparty, long? caseId, CancellationToken ct)
    {
        // A manual item is scored once here with the current time and a final argument of 0,
        // starts as ToVerify for questions, has full confidence, and gets a "manual:" dedup key
        // with a fresh GUID, so it never matches another item's key.
        var item = new WorkItem
        {
            Kind = kind, Title = title.Trim(), DueAt = due, DueHasTime = dueHasTime, Priority = priority,
            PriorityScore = PriorityScorer.ScoreTask(priority, due, _clock.Now, 0).Score,
            CounterpartyName = counterparty, CaseId = caseId,
            Status = kind == WorkItemKind.Question ? WorkItemStatus.ToVerify : WorkItemStatus.Pending,
            CreatedAt = _clock.Now, IsUserCreated = true, Confidence = 1, DedupKey = "manual:" + Guid.NewGuid().ToString("N"),
        };
        _db.WorkItems.Add(item);
        await _db.SaveChangesAsync(ct);
        // The audit runs after the save, so item.Id holds the key assigned on insert; it logs the
        // untrimmed title.
        await _audit.LogAsync("workitem.create", "WorkItem", item.Id, $"{kind}: {title}", ct);
        _bus.RaiseDataChanged();
        return item;
    }

    public async Task UpdateAsync(long id, string title, DateTime? due, bool dueHasTime, PriorityLevel priority, string? notes, CancellationToken ct)
    {
        // The item's title, due date, time flag, priority and notes are all overwritten; a null
        // notes argument clears the existing notes.
        var item = await _db.WorkItems.FirstAsync(x => x.Id == id, ct);
        item.Title = title.Trim();
        item.DueAt = due;
        item.DueHasTime = dueHasTime;
        item.Priority = priority;
        item.Notes = notes;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("workitem.update", "WorkItem", id, title, ct);
        _bus.RaiseDataChanged();
    }

    public Task SetMessageHandledAsync(long messageId, bool handled) => SetMessageHandledAsync(messageId, handled, default);

    /// <summary>Korespondencja obsłużona: ustawia flagę + datę. Zaznaczenie obejmuje też wcześniejsze odebrane wiadomości
    /// z tego samego wątku i zamyka zadania z nich powstałe.</summary>
    public async Task SetMessageHandledAsync(long messageId, bool handled, CancellationToken ct)
    {
        var m = await _db.Messages.FirstAsync(x => x.Id == messageId, ct);
        // Marking handled also covers received messages in the same thread whose ReceivedAt is at
        // or before this message's When. Unmarking touches only the given message.
        var targets = handled
            ? await _db.Messages.Where(x => x.Id == m.Id || (x.ThreadId == m.ThreadId && x.Direction == MessageDirection.Received && x.ReceivedAt <= m.When)).ToListAsync(ct)
            : new List<MailMessage> { m };
        foreach (var x in targets) { x.IsHandled = handled; x.HandledAt = handled ? _clock.Now : null; }
        if (handled)
        {
            var ids = targets.Select(x => x.Id).ToList();
            // Work items that came from any target message and are not yet done are closed as
            // Done. Items that are already closed keep their CompletedAt. Unmarking does not
            // reopen anything.
            foreach (var w in await _db.WorkItems.Where(w => w.SourceMessageId != null && ids.Contains(w.SourceMessageId.Value) && w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.DoneUntracked).ToListAsync(ct))
            { w.Status = WorkItemStatus.Done; w.CompletedAt = _clock.Now; }
        }
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync(handled ? "mail.handled" : "mail.unhandled", "MailMessage", messageId, m.Subject, ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Mail otwarty na swojej karcie: pierwsze otwarcie zapisuje OpenedAt, więc mail przestaje być nowy.</summary>
    public Task SetMessageOpenedAsync(long messageId, CancellationToken ct)
        => _db.Messages.Where(m => m.Id == messageId && m.OpenedAt == null).ExecuteUpdateAsync(s => s.SetProperty(m => m.OpenedAt, _clock.Now), ct);

    /// <summary>Ręczny status pytania (Oczekuje / Otrzymano odpowiedź).</summary>
    public async Task SetClarificationStatusAsync(long id, ClarificationStatus status, CancellationToken ct)
    {
        var item = await _db.Clarifications.FirstAsync(x => x.Id == id, ct);
        item.Status = status;
        // Any status other than Pending counts as resolved and stamps ResolvedAt; returning to
        // Pending clears it.
        item.ResolvedAt = status != ClarificationStatus.Pending ? _clock.Now : null;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("clarification.status", "Clarification", id, status.ToString(), ct);
        _bus.RaiseDataChanged();
    }

    public Task SetClarificationStatusManyAsync(IReadOnlyCollection<long> ids, ClarificationStatus status)
        => SetClarificationStatusManyAsync(ids, status, default);

    /// <summary>Zbiorcza zmiana statusu wielu pytań (Oczekuje / Otrzymano odpowiedź).</summary>
    public async Task SetClarificationStatusManyAsync(IReadOnlyCollection<long> ids, ClarificationStatus status, CancellationToken ct)
    {
        // An empty selection returns with no audit entry or event; ids with no matching row are
        // skipped.
        if (ids.Count == 0) return;
        var items = await _db.Clarifications.Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        foreach (var item in items)
        {
            item.Status = status;
            item.ResolvedAt = status != ClarificationStatus.Pending ? _clock.Now : null;
        }
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("clarification.status", "Clarification", string.Join(",", items.Select(i => i.Id)), $"{status}: {items.Count} poz.", ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Oznacza wszystkie nieprzeczytane powiadomienia jako przeczytane.</summary>
    public async Task MarkNotificationsReadAsync(CancellationToken ct = default)
    {
        // A single set-based UPDATE in the database with no audit entry; the event is raised even
        // when no row was unread.
        await _db.Notifications.Where(n => !n.IsRead).ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true), ct);
        _bus.RaiseDataChanged();
    }
}
