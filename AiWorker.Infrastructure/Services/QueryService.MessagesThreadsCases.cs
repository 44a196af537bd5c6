using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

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

/// <summary>Clarifications board on the "Tender" dashboard.</summary>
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
/// Deadline point for the heatmap: a date plus the clarification counts for that date.
/// </summary>
public sealed record DeadlinePoint(DateTime Day, int TotalCount, int ItemsCount, int OverdueCount);

/// <summary>Service layer for the UI: queries with filters, aggregates and paging.</summary>
public sealed partial class QueryService
{
    /// <summary>
    /// Mail card with all its related entities. Loads the full detail of one message,
    /// relying on Include().AsNoTracking(); EF does not cache it and the query is cheap.
    /// </summary>
    public async Task<MailDetailVm?> GetMessageDetailAsync(long id, CancellationToken ct = default)
    {
        var msg = await db.Messages
            .AsNoTracking()
            .Include(x => x.Sender)
            .Include(x => x.Thread).ThenInclude(t => t!.Case)
            .Include(x => x.Attachments)
            .Include(x => x.Analysis)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (msg is null) return null;

        // Every message of the thread is loaded, including the requested one, oldest first.
        var thread = await db.Messages
            .AsNoTracking()
            .Include(x => x.Analysis)
            .Include(x => x.Attachments)
            .Where(x => x.ThreadId == msg.ThreadId)
            .OrderBy(x => x.SentAt)
            .ToListAsync(ct);

        var workItems = await db.WorkItems
            .AsNoTracking()
            .Where(w => w.ThreadId == msg.ThreadId)
            .OrderBy(w => w.CreatedAt)
            .ToListAsync(ct);

        var clarifications = await db.Clarifications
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

    /// <summary>All threads (conversation entities).</summary>
    public async Task<IReadOnlyList<MailThread>> GetThreadsAsync(CancellationToken ct = default)
    {
        return await db.Threads.AsNoTracking().OrderByDescending(t => t.FirstMessageAt).ToListAsync(ct);
    }

    /// <summary>One thread by id, with its messages and attachments.</summary>
    public async Task<MailThread?> GetThreadAsync(long id, CancellationToken ct = default)
    {
        var thread = await db.Threads.AsNoTracking()
            .Include(t => t.Case)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (thread is null) return null;
        // Messages are loaded separately, ordered by SentAt, and assigned to the detached thread,
        // so the Case include stays a single-row query.
        thread.Messages = await db.Messages.AsNoTracking()
            .Include(m => m.Sender)
            .Include(m => m.Attachments)
            .Include(m => m.Analysis)
            .Where(m => m.ThreadId == id)
            .OrderBy(m => m.SentAt)
            .ToListAsync(ct);
        return thread;
    }

    /// <summary>All cases, newest first.</summary>
    public async Task<IReadOnlyList<Case>> GetCasesAsync(CancellationToken ct = default)
    {
        return await db.Cases.AsNoTracking().OrderByDescending(c => c.CreatedAt).ToListAsync(ct);
    }

    /// <summary>One case by id.</summary>
    public async Task<Case?> GetCaseAsync(long id, CancellationToken ct = default)
    {
        var c = await db.Cases.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return null;
        // The threads are attached to an untracked case and carry no messages.
        c.Threads = await db.Threads.AsNoTracking().Where(t => t.CaseId == id).ToListAsync(ct);
        return c;
    }
}
