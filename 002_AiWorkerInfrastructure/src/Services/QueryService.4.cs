using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed record MailListItem(
    long MessageId,
    long ThreadId,
    string? FromName,
    string? FromAddress,
    string? Subject,
    DateTime SentAt,
    bool HasAttachments,
    bool IsRead,
    bool IsHandled,
    DateTime? HandledAt,
    string? Category,
    bool IsSalesLead,
    string? Importance,
    double? ImportanceScore,
    string? Direction);

/// <summary>Деталка письма: тело + анализ + треды + вложения.</summary>
public sealed class MailDetailVm
{
    public required MailMessage Message { get; init; }
    public MessageAnalysis? Analysis { get; init; }
    public List<MailMessage>? Thread { get; init; }
    public List<WorkItem>? WorkItems { get; init; }
    public List<Clarification>? Clarifications { get; init; }
    public Case? Case { get; init; }
}

public sealed record NodeStats(long NodeId, long ThreadCount, long MessageCount, long AttachmentCount);

public sealed record WorkItemListItem(
    long WorkItemId,
    long ThreadId,
    string? ThreadSubject,
    long? NodeId,
    string? NodeName,
    string? Description,
    string Status,
    DateTime CreatedAt,
    DateTime? ClosedAt);

/// <summary>Доска уточнений в дашборде «Тендера».</summary>
public sealed record TenderClarificationsVm(
    IReadOnlyList<DeadlinePoint> Heatmap,
    IReadOnlyList<Clarification> DueSoon,
    int OutboxCount,
    int Overdue);

public sealed record ModelListItem(
    long ModelId,
    string Sku,
    string? Name,
    string? Category,
    long MentionCount,
    decimal? AvgUnitPrice);

/// <summary>
/// Deadline-точка для heatmap: дата + счётчики уточнений на эту дату.
/// </summary>
public sealed record DeadlinePoint(DateTime Day, int TotalCount, int ItemsCount, int OverdueCount);

/// <summary>Service-слой для UI: выборки с фильтрами, агрегатами и пагинацией.</summary>
public sealed class QueryService : IQueryService
{
    private readonly AppDbContext _db;

    public QueryService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Все сущности Проект-2 («Столбцы»).</summary>
    public async Task<IReadOnlyList<WorkItemListItem>> GetAllWorkItemsAsync(CancellationToken ct = default)
    {
        // Work items are loaded first, and thread subjects and node names are then fetched in two
        // batched lookups, one query each, instead of per-row joins.
        var items = await _db.WorkItems
            .AsNoTracking()
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync(ct);
        // Only positive thread ids are looked up. With an empty id list the query is skipped and
        // an empty map is used.
        var threadIds = items.Where(w => w.ThreadId is > 0).Select(w => w.ThreadId!.Value).Distinct().ToList();
        var threads = threadIds.Count == 0
            ? new Dictionary<long, string?>()
            : await _db.MailThreads.AsNoTracking().Where(t => threadIds.Contains(t.Id))
                .Select(t => new { t.Id, t.Subject }).ToDictionaryAsync(t => t.Id, t => t.Subject, ct);
        var nodeIds = items.Where(w => w.NodeId is > 0).Select(w => w.NodeId!.Value).Distinct().ToList();
        var nodes = nodeIds.Count == 0
            ? new Dictionary<long, string>()
            : await _db.Nodes.AsNoTracking().Where(n => nodeIds.Contains(n.Id))
                .Select(n => new { n.Id, n.Name }).ToDictionaryAsync(n => n.Id, n => n.Name, ct);
        return items.Select(w => new WorkItemListItem(
            w.Id,
            w.ThreadId ?? 0,
            w.ThreadId is { } tid && threads.TryGetValue(tid, out var ts) ? ts : null,
            w.NodeId,
            w.NodeId is { } nid && nodes.TryGetValue(nid, out var n) ? n : null,
            w.Description,
            w.Status,
            w.CreatedAt,
            w.ClosedAt)).ToList();
    }

    /// <summary>Один Столбец по id.</summary>
    public async Task<WorkItemListItem?> GetWorkItemAsync(long id, CancellationToken ct = default)
    {
        // This loads and maps every work item and then picks one in memory. An unknown id returns
        // null.
        var items = await GetAllWorkItemsAsync(ct);
        return items.FirstOrDefault(i => i.WorkItemId == id);
    }

    /// <summary>Список оборудования, упорядоченный по категории + количество упоминаний.</summary>
    public async Task<IReadOnlyList<ModelListItem>> GetModelsAsync(string? category, CancellationToken ct = default)
    {
        IQueryable<Model> q = _db.Models.AsNoTracking();
        // The category arrives as text and is applied only when it parses as an integer. Any other
        // text means no category filter.
        if (!string.IsNullOrWhiteSpace(category) && int.TryParse(category, out var cat))
            q = q.Where(m => m.Category == cat);
        var models = await q.OrderBy(m => m.Category).ThenBy(m => m.Sku).ToListAsync(ct);
        var ids = models.Select(m => m.Id).ToList();
        // Mention count and average unit price are computed per model in SQL, only for the models
        // just loaded.
        var stats = ids.Count == 0
            ? new Dictionary<long, (long Mentions, decimal? Avg)>()
            : await _db.ModelMentions.AsNoTracking()
                .Where(m => ids.Contains(m.ModelId))
                .GroupBy(m => m.ModelId)
                .Select(g => new { g.Key, Count = (long)g.Count(), Avg = g.Average(m => m.UnitPrice) })
                .ToDictionaryAsync(x => x.Key, x => (x.Count, (decimal?)x.Avg), ct);
        return models.Select(m => new ModelListItem(
            m.Id, m.Sku, m.Name, m.Category.HasValue ? m.Category.ToString() : null,
            stats.TryGetValue(m.Id, out var s) ? s.Mentions : 0,
            stats.TryGetValue(m.Id, out var s2) ? s2.Avg : null)).ToList();
    }

    /// <summary>Одна модель по id.</summary>
    public async Task<Model?> GetModelAsync(long id, CancellationToken ct = default)
        => await _db.Models.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>ModelMention-строки для модели, упорядоченные по MentionedAt desc.</summary>
    public async Task<IReadOnlyList<ModelMention>> GetModelMentionsAsync(long modelId, int? skip, int? take, CancellationToken ct = default)
    {
        IQueryable<ModelMention> q = _db.ModelMentions.AsNoTracking()
            .Where(m => m.ModelId == modelId)
            .OrderByDescending(m => m.MentionedAt);
        // A skip or take that is null, zero or negative is ignored, so without take every mention
        // is returned.
        if (skip is > 0) q = q.Skip(skip.Value);
        if (take is > 0) q = q.Take(take.Value);
        return await q.ToListAsync(ct);
    }

    /// <summary>Список ВСЕХ Проект-2 сущностей, отсортированный по Id.</summary>
    public async Task<IReadOnlyList<WorkItemListItem>> GetOpenWorkItemsAsync(CancellationToken ct = default)
    {
        // This returns all work items, not only open ones, re-sorted by ascending id.
        var all = await GetAllWorkItemsAsync(ct);
        return all.OrderBy(x => x.WorkItemId).ToList();
    }

    /// <summary>Агрегат по Столбцу: количество связанных писем.</summary>
    public async Task<WorkItemStats?> GetWorkItemStatsAsync(long id, CancellationToken ct = default)
    {
        var item = await _db.WorkItems.AsNoTracking().FirstOrDefaultAsync(w => w.Id == id, ct);
        if (item is null) return null;
        var msgCount = await _db.WorkItemMessages.AsNoTracking()
            .Where(wm => wm.WorkItemId == id)
            .CountAsync(ct);
        // Only the message count is filled. The two middle values are always 0.
        return new WorkItemStats(id, 0, 0, msgCount);
    }

    /// <summary>
    /// Карточка письма со всеми связанными сущностями. Поднимает full-detail для одного письма —
    /// опираемся на Include().AsNoTracking(); EF не кэширует, выборка дешёвая.
    /// </summary>
    public async Task<MailDetailVm?> GetMessageDetailAsync(long id, CancellationToken ct = default)
    {
        var msg = await _db.Messages
            .AsNoTracking()
            .Include(x => x.Sender)
            .Include(x => x.Thread).ThenInclude(t => t!.Case)
            .Include(x => x.Attachments)
            .Include(x => x.Analysis)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (msg is null) return null;

        // Every message of the thread is loaded, including the requested one, oldest first.
        var thread = await _db.Messages
            .AsNoTracking()
            .Include(x => x.Analysis)
            .Include(x => x.Attachments)
            .Where(x => x.ThreadId == msg.ThreadId)
            .OrderBy(x => x.SentAt)
            .ToListAsync(ct);

        var workItems = await _db.WorkItems
            .AsNoTracking()
            .Where(w => w.ThreadId == msg.ThreadId)
            .OrderBy(w => w.CreatedAt)
            .ToListAsync(ct);

        var clarifications = await _db.Clarifications
            .AsNoTracking()
            .Where(c => c.ThreadId == msg.ThreadId)
            .ToListAsync(ct);

        return new MailDetailVm
        {
            Message = msg,
            Analysis = msg.Analysis,
            Thread = thread,
            WorkItems = workItems,
            Clarifications = clarifications,
            Case = msg.Thread?.Case,
        };
    }

    /// <summary>
    /// Лента писем с фильтрами. Все фильтры — "AND". Importance — enum или null.
    /// </summary>
    public async Task<IReadOnlyList<MailListItem>> GetMessagesAsync(
        int days,
        ImportanceLevel? importance,
        bool includeHandled,
        int limit,
        CancellationToken ct = default)
    {
        // A non-positive days value is clamped to 1, so the window always reaches back at least
        // one day. Example: days = 0 gives the last 24 hours.
        var since = DateTime.UtcNow.AddDays(-1 * Math.Max(1, days));
        // Importance is filtered in memory after this query, so the query over-fetches by four
        // times the limit. With limit = 50, up to 200 rows are loaded. If fewer than 50 of those
        // match the importance filter, the result is shorter than the limit even when older
        // matches exist.
        var messages = await _db.Messages.AsNoTracking()
            .Include(x => x.Sender)
            .Include(x => x.Attachments)
            .Include(x => x.Analysis)
            .Where(x => x.SentAt >= since)
            .Where(x => includeHandled || !x.IsHandled)
            .OrderByDescending(x => x.SentAt)
            .Take(Math.Max(1, limit * 4)) // запасной множитель под фильтрацию в памяти
            .ToListAsync(ct);

        // All filters combine with AND. The handled and date filters run in SQL and only
        // importance runs here. A null importance passes every message.
        var filtered = messages.Where(i =>
        {
            // Фильтр по важности
            if (importance is { } imp && i.Importance != imp)
                return false;

            return true;
        }).Take(limit).ToList();

        // ImportanceScore is set only when the analysis has both an importance and an urgency
        // score. Otherwise it stays null rather than 0.
        return filtered.Select(i => new MailListItem(
            i.Id, i.ThreadId,
            i.Sender?.DisplayName,
            i.Sender?.Address,
            i.Subject,
            i.SentAt,
            i.Attachments.Count > 0,
            i.IsRead,
            i.IsHandled,
            i.HandledAt,
            i.Category?.ToString(),
            i.Analysis?.IsSalesLead ?? false,
            i.Importance?.ToString(),
            i.Analysis is { Importance: { } imp2, UrgencyScore: { } urgencyScore }
                ? MailTableQuery.ComputeImportance(imp2, urgencyScore) : null,
            i.Direction.ToString())).ToList();
    }

    /// <summary>Выручка: список Столбцов «на продажу» (Статус-4-семейство), новые сверху.</summary>
    public async Task<IReadOnlyList<WorkItemListItem>> GetSalesLeadsAsync(CancellationToken ct = default)
    {
        var items = await _db.WorkItems
            .AsNoTracking()
            .Where(w => w.Status.StartsWith(WorkItemStatuses.SalesPrefix) || w.Status == WorkItemStatuses.KpSubmitted || w.Status == WorkItemStatuses.Handled)
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync(ct);

        var threadIds = items.Where(w => w.ThreadId is > 0).Select(w => w.ThreadId!.Value).Distinct().ToList();
        var threads = threadIds.Count == 0
            ? new Dictionary<long, (string? Subject, string? FromAddress)>()
            : await _db.MailThreads.AsNoTracking()
                .Where(t => threadIds.Contains(t.Id))
                .Select(t => new { t.Id, t.Subject, t.CreatedBy })
                .ToDictionaryAsync(t => t.Id, t => (t.Subject, t.CreatedBy), ct);

        var nodeIds = items.Where(w => w.NodeId is > 0).Select(w => w.NodeId!.Value).Distinct().ToList();
        var nodes = nodeIds.Count == 0
            ? new Dictionary<long, string>()
            : await _db.Nodes.AsNoTracking().Where(n => nodeIds.Contains(n.Id))
                .Select(n => new { n.Id, n.Name }).ToDictionaryAsync(n => n.Id, n => n.Name, ct);

        return items.Select(w => new WorkItemListItem(
            w.Id,
            w.ThreadId ?? 0,
            w.ThreadId is { } tid && threads.TryGetValue(tid, out var ts) ? ts.Subject : null,
            w.NodeId,
            w.NodeId is { } nid && nodes.TryGetValue(nid, out var n) ? n : null,
            w.Description,
            w.Status,
            w.CreatedAt,
            w.ClosedAt)).ToList();
    }

    /// <summary>КП: список Столбцов со Статусом-5 (Handled) и Статусом-6 (KP_Submitted), новые сверху.</summary>
    public async Task<IReadOnlyList<WorkItemListItem>> GetKpBySalesAsync(CancellationToken ct = default)
    {
        var items = await _db.WorkItems.AsNoTracking()
            .Where(w => w.Status == WorkItemStatuses.KpSubmitted || w.Status == WorkItemStatuses.Handled)
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync(ct);
        var threadIds = items.Where(w => w.ThreadId is > 0).Select(w => w.ThreadId!.Value).Distinct().ToList();
        var threads = threadIds.Count == 0
            ? new Dictionary<long, string?>()
            : await _db.MailThreads.AsNoTracking().Where(t => threadIds.Contains(t.Id))
                .Select(t => new { t.Id, t.Subject }).ToDictionaryAsync(t => t.Id, t => t.Subject, ct);
        var nodeIds = items.Where(w => w.NodeId is > 0).Select(w => w.NodeId!.Value).Distinct().ToList();
        var nodes = nodeIds.Count == 0
            ? new Dictionary<long, string>()
            : await _db.Nodes.AsNoTracking().Where(n => nodeIds.Contains(n.Id))
                .Select(n => new { n.Id, n.Name }).ToDictionaryAsync(n => n.Id, n => n.Name, ct);
        return items.Select(w => new WorkItemListItem(
            w.Id, w.ThreadId ?? 0,
            w.ThreadId is { } tid && threads.TryGetValue(tid, out var ts) ? ts : null,
            w.NodeId,
            w.NodeId is { } nid && nodes.TryGetValue(nid, out var n) ? n : null,
            w.Description, w.Status, w.CreatedAt, w.ClosedAt)).ToList();
    }

    /// <summary>Один Столбец в формате записи-into-list.</summary>
    public async Task<WorkItemListItem?> GetSalesLeadAsync(long id, CancellationToken ct = default)
    {
        // This builds the whole sales list and looks up the id in it. An item whose status falls
        // outside that list returns null even if it exists.
        var all = await GetSalesLeadsAsync(ct);
        return all.FirstOrDefault(i => i.WorkItemId == id);
    }

    /// <summary>Все треды (сущности переписки).</summary>
    public async Task<IReadOnlyList<MailThread>> GetThreadsAsync(CancellationToken ct = default)
    {
        return await _db.MailThreads.AsNoTracking().OrderByDescending(t => t.CreatedAt).ToListAsync(ct);
    }

    /// <summary>Один тред по id, с его сообщениями и вложениями.</summary>
    public async Task<MailThread?> GetThreadAsync(long id, CancellationToken ct = default)
    {
        var thread = await _db.MailThreads.AsNoTracking()
            .Include(t => t.Case)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (thread is null) return null;
        // Messages are loaded separately, ordered by SentAt, and assigned to the detached thread,
        // so the Case include stays a single-row query.
        thread.Messages = await _db.Messages.AsNoTracking()
            .Include(m => m.Sender)
            .Include(m => m.Attachments)
            .Include(m => m.Analysis)
            .Where(m => m.ThreadId == id)
            .OrderBy(m => m.SentAt)
            .ToListAsync(ct);
        return thread;
    }

    /// <summary>Все Кейсы (Кейс), по новизне первых сверху.</summary>
    public async Task<IReadOnlyList<Case>> GetCasesAsync(CancellationToken ct = default)
    {
        return await _db.Cases.AsNoTracking().OrderByDescending(c => c.CreatedAt).ToListAsync(ct);
    }

    /// <summary>Один Кейс по id.</summary>
    public async Task<Case?> GetCaseAsync(long id, CancellationToken ct = default)
    {
        var c = await _db.Cases.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return null;
        // The threads are attached to an untracked case and carry no messages.
        c.Threads = await _db.MailThreads.AsNoTracking().Where(t => t.CaseId == id).ToListAsync(ct);
        return c;
    }

    /// <summary>Цитаты (Excerpt) текущего Кейса.</summary>
    public async Task<IReadOnlyList<Excerpt>> GetCaseMessagesAsync(long id, string? direction, int days, int limit, CancellationToken ct = default)
    {
        var c = await _db.Cases.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown case id gives an empty list, not null.
        if (c is null) return Array.Empty<Excerpt>();
        var input = Direction.Input; var output = Direction.Output;
        var frontier = c.CaseId; // нам всегда нужны только этот кейс
        return await _db.Excerpts.AsNoTracking()
            .Where(e => e.CaseId == frontier)
            .Where(e => direction == null || (direction == input.ToString() && e.Direction == input) || (direction == output.ToString() && e.Direction == output))
            .OrderByDescending(e => e.ExtractedAt)
            .Take(Math.Max(1, limit))
            .ToListAsync(ct);
    }

    /// <summary>Цитаты (Excerpt) текущего Узла-5. У Узла связей с Кейсом-3 не бывает.</summary>
    public Task<IReadOnlyList<Excerpt>> GetNodeMessagesAsync(long id, string? direction, int days, int limit, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Excerpt>>(Array.Empty<Excerpt>());

    /// <summary>Архив: ReadOnly-представление Столбцов, закрытых на Статусе-5.</summary>
    public async Task<IReadOnlyList<WorkItemListItem>> GetArchivedWorkItemsAsync(CancellationToken ct = default)
    {
        // Ordering uses ClosedAt and falls back to CreatedAt for items that were never closed.
        // Node names are not looked up, so NodeName is always null.
        var items = await _db.WorkItems.AsNoTracking()
            .Where(w => w.Status == WorkItemStatuses.Handled)
            .OrderByDescending(w => w.ClosedAt ?? w.CreatedAt)
            .ToListAsync(ct);
        var threadIds = items.Where(w => w.ThreadId is > 0).Select(w => w.ThreadId!.Value).Distinct().ToList();
        var threads = threadIds.Count == 0
            ? new Dictionary<long, string?>()
            : await _db.MailThreads.AsNoTracking().Where(t => threadIds.Contains(t.Id))
                .Select(t => new { t.Id, t.Subject }).ToDictionaryAsync(t => t.Id, t => t.Subject, ct);
        return items.Select(w => new WorkItemListItem(
            w.Id,
            w.ThreadId ?? 0,
            w.ThreadId is { } tid && threads.TryGetValue(tid, out var ts) ? ts : null,
            w.NodeId, null,
            w.Description,
            w.Status,
            w.CreatedAt,
            w.ClosedAt)).ToList();
    }

    /// <summary>Доска переговоров: цитаты кейсов, у которых есть открытые кампании переговоров (по дедлайну).</summary>
    public async Task<IReadOnlyList<Excerpt>> GetNegotiationsAsync(CancellationToken ct = default)
    {
        // Cases with status 2 are excluded. The ordering by loss deadline does not carry into the
        // final list, which is sorted by extraction time.
        var caseIds = await _db.Cases.AsNoTracking()
            .Where(x => x.Status != 2)
            .OrderBy(x => x.LossDeadline)
            .Select(x => x.CaseId)
            .ToListAsync(ct);
        if (caseIds.Count == 0) return Array.Empty<Excerpt>();
        return await _db.Excerpts.AsNoTracking()
            .Where(e => caseIds.Contains(e.CaseId))
            .OrderByDescending(e => e.ExtractedAt)
            .Take(100)
            .ToListAsync(ct);
    }

    /// <summary>Доска уточнений Проект-4: heatmap дедлайнов + due-soon список.</summary>
    public async Task<TenderClarificationsVm> GetTenderClarificationsAsync(int days, CancellationToken ct = default)
    {
        // Both ends use the server's local date. Deadlines are compared as DateOnly, so there is
        // no time-of-day component.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var horizon = today.AddDays(days);

        var clarifications = await _db.Clarifications.AsNoTracking()
            .OrderBy(c => c.ResponseDeadline)
            .ToListAsync(ct);

        // Heatmap: по датам [B-1..B+days]: сколько закрыто (Статус 5)/в работе (Статус 4)/overdue.
        var startDay = today.AddDays(-1);
        // Keys are thread ids, and a work item without a thread maps to -1. This dictionary is
        // used only to test whether a clarification's thread has a handled work item.
        var workItemsByThread = await _db.WorkItems.AsNoTracking()
            .Where(w => w.Status == WorkItemStatuses.Handled)
            .ToDictionaryAsync(w => w.ThreadId ?? -1, ct);

        var heatmap = new List<DeadlinePoint>();
        for (var day = startDay; day <= horizon; day = day.AddDays(1))
        {
            // This scans all clarifications once per day in the range, so the cost grows with days
            // × clarification count.
            var itemsOnDay = clarifications.Where(c => c.ResponseDeadline == day).ToList();
            var handledThreads = itemsOnDay
                .Where(c => c.ThreadId is { } tid && workItemsByThread.TryGetValue(tid, out _))
                .Count();
            // A clarification counts as overdue only on days strictly before today, and only while
            // it is neither Closed nor Dismissed. Points for today and later always have 0 here.
            var overdue = itemsOnDay.Count(c => today > day && c.Status != ClarificationStatus.Closed && c.Status != ClarificationStatus.Dismissed);
            // The constructor arguments are positional. The count of handled threads fills the
            // second slot and the total for the day fills the third.
            heatmap.Add(new DeadlinePoint(
                day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
                handledThreads,
                itemsOnDay.Count,
                overdue));
        }

        // Due-soon covers today through the horizon inclusive and skips clarifications without a
        // deadline. Past deadlines are left out even when they are still open.
        var dueSoon = clarifications
            .Where(c => c.ResponseDeadline is var d && d is not null && d >= today && d <= horizon)
            .OrderBy(c => c.ResponseDeadline)
            .ToList();

        var outboxCount = 0;
        var overdueCount = 0;
        // Outbox and overdue totals cover every clarification, not just those inside the heatmap
        // range. Overdue status is decided by IsOverdue rather than by the per-day rule above.
        foreach (var c in clarifications)
        {
            if (c.Status == ClarificationStatus.Draft) outboxCount++;
            if (c.IsOverdue(today)) overdueCount++;
        }

        return new TenderClarificationsVm(heatmap, dueSoon, outboxCount, overdueCount);
    }

    /// <summary>Node-агрегаты: количество Цитат по каждому Узлу.</summary>
    public async Task<IReadOnlyList<NodeStats>> GetNodeStatsAsync(CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var weekAgo = today.AddDays(-7);

        // With no excerpts at all, this returns early and skips both grouping queries.
        if (await _db.Excerpts.CountAsync(ct) == 0)
            return Array.Empty<NodeStats>();

        // Grouping is by NodeId, which can be null, so excerpts without a node form their own
        // group under a null key.
        var byNode = await _db.Excerpts
            .GroupBy(e => e.NodeId)
            .Select(g => new { NodeId = g.Key, Total = g.Count(), Unbound = g.Count(e => e.Status == ProcessStatus.Done && e.NodeId == null) })
            .ToDictionaryAsync(g => g.NodeId, g => new { g.Total, g.Unbound }, ct);

        // Доп. агрегаты за последние 7 дней.
        var weekly = await _db.Excerpts
            .Where(e => e.ExtractedAt >= weekAgo)
            .GroupBy(e => e.NodeId)
            .Select(g => new { NodeId = g.Key, Weekly = g.Count() })
            .ToDictionaryAsync(g => g.NodeId, g => g.Weekly, ct);

        // The positional record slots are filled in this order: node id, total, 7-day count, then
        // the unbound count.
        return byNode.Select(kvp => new NodeStats(
            kvp.Key,
            kvp.Value.Total,
            weekly.TryGetValue(kvp.Key, out var w) ? w : 0,
            kvp.Value.Unbound)).ToList();
    }

    /// <summary>Дашборд-агрегат: 7-дневные графики, последние поиски и письма.</summary>
    public async Task<DashboardVm> GetDashboardAsync(CancellationToken ct = default)
    {
        // The message chart starts from the local-time midnight seven days back. The import chart
        // below uses a UTC instant seven days back, so the two windows can differ by the server's
        // UTC offset.
        var today = DateTime.Today;
        var weekAgo = today.AddDays(-7);
        var receivedByDay = await _db.Messages
            .Where(m => m.SentAt >= weekAgo)
            .GroupBy(m => m.SentAt.Date)
            .Select(g => new DayPoint(g.Key, g.Count()))
            .OrderBy(p => p.Day)
            .ToListAsync(ct);

        var weekAgoUtc = DateTime.UtcNow.AddDays(-7);
        var batchesRaw = await _db.ImportBatches
            .Where(b => b.StartedAt >= weekAgoUtc)
            .Select(b => new { b.StartedAt, b.AddedCount })
            .ToListAsync(ct);
        // Import batches are grouped by day in memory after loading only StartedAt and AddedCount.
        // A day's value is the sum of added rows, not the number of batches.
        var backlogByDay = batchesRaw
            .GroupBy(b => b.StartedAt.Date)
            .Select(g => new DayPoint(g.Key, g.Sum(x => x.AddedCount)))
            .OrderBy(p => p.Day)
            .ToList();

        var recentSearches = await _db.SearchHistory
            .OrderByDescending(s => s.CreatedAt)
            .Take(10)
            .ToListAsync(ct);

        // Дашборд показывает только сообщения, пришедшие за сегодня.
        var today00 = DateTime.UtcNow.Date;
        var recentMessages = await _db.Messages
            .Include(m => m.Sender)
            .Include(m => m.Attachments)
            .Include(m => m.Analysis)
            .Where(m => m.Direction == Direction.Input && m.ReceivedAt >= today00)
            .OrderByDescending(m => m.ReceivedAt)
            .Select(m => new RecentMessage(m.Id, m.Subject, m.Sender!.DisplayName ?? m.Sender!.Address, m.SentAt, m.IsRead, m.IsHandled, m.LifecycleStage))
            .ToListAsync(ct);

        return new DashboardVm(receivedByDay, backlogByDay, recentSearches, recentMessages);
    }
}
