using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Wspólne pola części QueryService oraz metody pod nazwami, których używają wywołujący.
/// Części sięgają do kontekstu bazy przez <c>db</c> z konstruktora głównego.
/// </summary>
public sealed partial class QueryService
{
    private readonly AiWorkerOptions _o = new();
    private readonly IClock _clock = new SystemClock();

    /// <summary>Konstruktor używany przez DI: kontekst, opcje (próg ryzyka, „ja”) i zegar.</summary>
    public QueryService(AiWorkerDbContext db, IOptions<AiWorkerOptions> options, IClock clock) : this(db)
    {
        _o = options.Value;
        _clock = clock;
    }

    /// <summary>Osobny kontekst na jedno zapytanie (zamykany przez <c>using</c>), z tymi samymi opcjami co główny.</summary>
    private ContextFactory _dbf => new(db);

    private DateTime Now => _clock.Now;
    private DateTime Today => Now.Date;

    /// <summary>Pozycja jest „nowa” przez dobę od utworzenia.</summary>
    private static readonly TimeSpan NewWindow = TimeSpan.FromDays(1);

    private static int WorkingDays(DateTime from, DateTime to) => PriorityScorer.WorkingDays(from, to);

    private sealed class ContextFactory(AiWorkerDbContext db)
    {
        public AiWorkerDbContext Create() =>
            new((DbContextOptions<AiWorkerDbContext>)db.GetService<IDbContextOptions>());
    }

    /// <summary>Na co czekam: zlecone przeze mnie; bez <paramref name="includeAnswered"/> tylko te jeszcze bez odpowiedzi.</summary>
    public async Task<IReadOnlyList<WaitingItem>> GetWaitingForAsync(bool includeAnswered, CancellationToken ct = default)
    {
        var items = await GetWaitingItemsAsync(ct);
        return includeAnswered ? items : items.Where(w => w.Status != WorkItemStatus.Answered).ToList();
    }

    /// <summary>Oś czasu sprawy (maile, załączniki, wydarzenia, zadania), najnowsze najpierw.</summary>
    public Task<(Case Case, IReadOnlyList<TimelineEntry> Timeline)> GetCaseTimelineAsync(long caseId, CancellationToken ct = default)
        => GetCaseWithTimelineAsync(caseId, ct);

    /// <summary>Karta maila: wiadomość, analiza, wątek, zadania i doprecyzowania.</summary>
    public Task<MailDetailVm?> GetMailAsync(long id, CancellationToken ct = default) => GetMessageDetailAsync(id, ct);

    /// <summary>Postać wywołania z listy „Zlecone”: tylko rodzaj i przełącznik „pokaż zamknięte”.</summary>
    public Task<IReadOnlyList<WorkItemVm>> GetWorkItemsAsync(WorkItemKind kind, bool showClosed, CancellationToken ct = default)
        => GetWorkItemsAsync(kind, null, showClosed, ct);

    /// <summary>Liczba zamkniętych (wykonanych lub anulowanych) pozycji danego rodzaju.</summary>
    public Task<int> CountClosedAsync(WorkItemKind kind, CancellationToken ct = default)
        => db.WorkItems.CountAsync(w => w.Kind == kind
            && (w.Status == WorkItemStatus.Done || w.Status == WorkItemStatus.Cancelled), ct);

    /// <summary>Sprawy z licznikami maili, spotkań i zadań; zarchiwizowane tylko na życzenie. Przypięte i ostatnio aktywne najpierw.</summary>
    public async Task<IReadOnlyList<CaseSummaryVm>> GetCasesAsync(bool includeArchived, CancellationToken ct = default)
    {
        var q = db.Cases.AsNoTracking();
        if (!includeArchived) q = q.Where(c => c.Status != CaseStatus.Archived);
        var rows = await q.Select(c => new
        {
            C = c,
            Threads = db.Threads.Count(t => t.CaseId == c.Id),
            Mails = db.Messages.Count(m => m.Thread!.CaseId == c.Id),
            Meetings = db.Events.Count(e => e.CaseId == c.Id && !e.IsDeleted && !e.IsCancelled),
            Tasks = db.WorkItems.Count(w => w.CaseId == c.Id),
            OpenTasks = db.WorkItems.Count(w => w.CaseId == c.Id
                && w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.Cancelled),
            Attachments = db.Messages.Where(m => m.Thread!.CaseId == c.Id).SelectMany(m => m.Attachments).Count(),
        }).ToListAsync(ct);
        return rows
            .OrderByDescending(r => r.C.IsPinned).ThenByDescending(r => r.C.LastActivityAt)
            .Select(r => new CaseSummaryVm(r.C.Id, r.C.Name, r.C.EzdSignature, r.C.Status, r.C.Color,
                r.Threads, r.Mails, r.Meetings, r.OpenTasks, r.Tasks, r.Attachments,
                r.C.LastActivityAt, r.C.IsPinned, r.C.Keywords))
            .ToList();
    }

    /// <summary>Doprecyzowania: otwarte, a z <paramref name="closed"/> także rozwiązane; najnowsze najpierw.</summary>
    public async Task<IReadOnlyList<ClarificationVm>> GetClarificationsAsync(bool closed, CancellationToken ct = default)
    {
        var q = db.Clarifications.AsNoTracking();
        if (!closed) q = q.Where(c => c.Status == ClarificationStatus.Open);
        return await q.OrderByDescending(c => c.CreatedAt)
            .Select(c => new ClarificationVm(c.Id, c.MessageId, c.Title, c.Issue, c.MissingFields, c.SuggestedReply,
                c.Message == null ? null : c.Message.SenderName, c.CreatedAt, c.Status))
            .ToListAsync(ct);
    }

    /// <summary>Ostatnie powiadomienia (najnowsze najpierw), najwyżej <paramref name="limit"/>.</summary>
    public async Task<IReadOnlyList<NotificationVm>> GetNotificationsAsync(int limit, CancellationToken ct = default)
        => await db.Notifications.AsNoTracking()
            .OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id).Take(limit)
            .Select(n => new NotificationVm(n.Id, n.CreatedAt, n.Level, n.Title, n.Body, n.Link, n.IsRead))
            .ToListAsync(ct);

    /// <summary>Pozycja listy zadań z nagłówkiem maila źródłowego (kto / temat), jak w GetOpenWorkItemsAsync.</summary>
    private WorkItemVm ToVm(WorkItem w, string? msgSender, string? msgSubject, DateTime? msgDate, MessageDirection? msgDir,
        string? caseName, string? cp, string? cpOrg)
    {
        var sender = msgSender == null ? (w.IsUserCreated ? "dodane ręcznie" : null)
            : msgDir == MessageDirection.Outbound
                ? $"{_o.Me.DisplayName} (Wysłane): {TextUtil.NormalizeSubject(msgSubject)}"
                : $"{TextUtil.ShortPersonName(msgSender)}: {TextUtil.NormalizeSubject(msgSubject)}";
        var who = w.CounterpartyName ?? cp;
        if (who != null && cpOrg != null && !who.Contains(cpOrg)) who = $"{who} ({cpOrg})";
        return new WorkItemVm(w.Id, w.Kind, w.Title, w.Description, who, sender,
            w.SourceMessageId, w.DueAt, w.DueHasTime, w.DueText, w.Priority, w.PriorityScore,
            w.Status, w.CreatedAt, Now - w.CreatedAt < NewWindow, w.AnswerSummary, caseName, w.CaseId, w.Notes);
    }

    /// <summary>Wiersz listy maili z danych GetRecentInboundAsync; stan odpowiedzi z flag analizy.</summary>
    private MailListItem ToMailListItem(long id, long threadId, string senderName, string senderEmail, string subject,
        DateTime receivedAt, bool isHandled, bool isExternal, bool hasAttachments, DateTime createdAt, DateTime? openedAt,
        bool isRead, string? org, MessageAnalysis? a, string? caseName)
    {
        var who = TextUtil.ShortPersonName(string.IsNullOrWhiteSpace(senderName) ? senderEmail : senderName);
        var replyState = isHandled ? "załatwione" : a is { NeedsReply: true } or { NeedsAction: true } ? "bez odpowiedzi" : "";
        return new MailListItem(id, threadId, senderName, string.IsNullOrWhiteSpace(org) ? who : $"{who} ({org})",
            subject, a?.Summary ?? "", receivedAt, a?.Priority ?? PriorityLevel.Low, a?.PriorityScore ?? 0,
            a?.Importance ?? ImportanceLevel.Unknown, a?.Categories ?? MailCategory.None,
            IsNewMail(receivedAt, openedAt, isRead), isHandled, replyState,
            a?.PhishingSuspected ?? false, isExternal, hasAttachments, caseName ?? "");
    }
}
