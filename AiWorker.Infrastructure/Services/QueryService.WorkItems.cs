using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService(AiWorkerDbContext db)
{
    /// <summary>Work items of a given kind, optionally scoped to a case, with the source
    /// message's header (sender / subject / date / direction) and case name when available.
    /// Open by default — closed/cancelled work is history, hidden unless asked for.</summary>
    public async Task<IReadOnlyList<WorkItemVm>> GetWorkItemsAsync(
        WorkItemKind kind, long? caseId = null, bool includeClosed = false, CancellationToken ct = default)
    {
        // AsNoTracking is used because the entities are only read and wrapped in view models.
        var q = db.WorkItems.AsNoTracking().Where(w => w.Kind == kind);
        if (caseId is { } cid) q = q.Where(w => w.CaseId == cid);
        // Obligations count as open in three statuses (Pending, Overdue, Acknowledged), while
        // every other kind is open until it is done or cancelled.
        if (!includeClosed)
            q = kind == WorkItemKind.Obligation
                ? q.Where(w => w.Status == WorkItemStatus.Pending
                    || w.Status == WorkItemStatus.Overdue
                    || w.Status == WorkItemStatus.Acknowledged)
                : q.Where(w => w.Status != WorkItemStatus.Done && w.Status != WorkItemStatus.Cancelled);
        // Each navigation is null-checked in the projection, so items without a source message,
        // case or counterparty still appear, with null header fields instead of being dropped.
        var raw = await q
            .Select(w => new
            {
                W = w,
                MsgSender = w.SourceMessage != null ? w.SourceMessage.SenderName : null,
                MsgSubject = w.SourceMessage != null ? w.SourceMessage.Subject : null,
                MsgDate = w.SourceMessage != null ? (DateTime?)w.SourceMessage.SentAt : null,
                MsgDir = w.SourceMessage != null ? w.SourceMessage.Direction : (MessageDirection?)null,
                CaseName = w.Case != null ? w.Case.Name : null,
                Cp = w.Counterparty != null ? w.Counterparty.DisplayName : null,
                CpOrg = w.Counterparty != null ? w.Counterparty.Organization : null
            }).ToListAsync(ct);
        // Sorting runs in memory after ToListAsync, so IsClosed, Priority and DueAt ordering need
        // not translate to SQL. Higher priority comes first, and a null DueAt sorts last because
        // it maps to DateTime.MaxValue.
        return raw.OrderBy(r => r.W.IsClosed)   // open first
            .ThenByDescending(r => r.W.Priority).ThenBy(r => r.W.DueAt ?? DateTime.MaxValue)
            .Select(r => ToVm(r.W, r.MsgSender, r.MsgSubject, r.MsgDate, r.MsgDir,
                r.CaseName, r.Cp, r.CpOrg)).ToList();
    }
}
