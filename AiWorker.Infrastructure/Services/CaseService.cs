/*
 * Creates and updates case records by saving each change through the EF Core context and writing
 * an audit entry. After that it either calls RegroupByKeywordsAsync(false, ...) or raises the UI
 * data-changed event. The context, audit service, event bus and clock are injected once and shared
 * by both methods.
 */
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using AiWorker.Core.Abstractions;

namespace AiWorker.Infrastructure.Services;

public sealed partial class CaseService
{
    private AiWorkerDbContext db;
    private AuditService audit;
    private UiEventBus bus;
    private IClock clock;

    public CaseService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock) { this.db = db; this.audit = audit; this.bus = bus; this.clock = clock; }

    public async Task<Case> CreateAsync(string name, string keywords, string? signature, CancellationToken ct)
    {
        // Blank keywords fall back to the trimmed name, so name " Budżet " with keywords "" stores
        // "Budżet" for both fields. A blank signature is stored as null, and both timestamps are
        // read from the clock.
        var c = new Case { Name = name.Trim(), Keywords = string.IsNullOrWhiteSpace(keywords) ? name.Trim() : keywords.Trim(), EzdSignature = string.IsNullOrWhiteSpace(signature) ? null : signature.Trim(), CreatedAt = clock.Now, LastActivityAt = clock.Now };
        db.Cases.Add(c);
        // Saving before the audit call gives the audit entry the case's generated Id.
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("case.create", "Case", c.Id, c.Name, ct);
        await RegroupByKeywordsAsync(false, ct);
        return c;
    }

    public async Task UpdateAsync(long id, string? keywords = null, string? signature = null, CaseStatus? status = null, bool? pinned = null, CancellationToken ct = default)
    {
        // FirstAsync throws if no case has this id.
        var c = await db.Cases.FirstAsync(x => x.Id == id, ct);
        if (keywords is not null) c.Keywords = keywords.Trim();
        // A null argument leaves the signature unchanged, while an empty or whitespace one clears
        // it to null.
        if (signature is not null) c.EzdSignature = string.IsNullOrWhiteSpace(signature) ? null : signature.Trim();
        if (status is not null) c.Status = status.Value;
        if (pinned is not null) c.IsPinned = pinned.Value;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("case.update", "Case", id, $"status={c.Status}; pinned={c.IsPinned}; keywords={c.Keywords}", ct);
        if (keywords is not null || status is not null)
            // Zmiana słów kluczowych lub archiwizacja — przeliczenie przypisań wątków.
            await RegroupByKeywordsAsync(false, ct);
        else bus.RaiseDataChanged();
    }
}
