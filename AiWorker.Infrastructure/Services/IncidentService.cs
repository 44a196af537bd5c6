/*
 * Records incidents and moves them step by step through a fixed status sequence. Each write is
 * saved, audited and announced on the UI event bus. ListAsync reads without change tracking and
 * orders non-closed incidents first (false sorts before true), newest detection time first within
 * each group.
 */
using AiWorker.Core.Domain;
using AiWorker.Core.Abstractions;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed class IncidentService
{
    private AiWorkerDbContext db;
    private AuditService audit;
    private UiEventBus bus;
    private IClock clock;

    public IncidentService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock)
    { this.db = db; this.audit = audit; this.bus = bus; this.clock = clock; }

    /// <summary>Wszystkie incydenty: zamknięte na końcu, najnowsze najpierw.</summary>
    public Task<List<Incident>> ListAsync(CancellationToken ct)
        => db.Incidents.AsNoTracking()
            .OrderBy(i => i.Status == IncidentStatus.Closed).ThenByDescending(i => i.DetectedAt)
            .ToListAsync(ct);

    public async Task CreateAsync(string title, string description, DateTime detectedAt, bool significant, CancellationToken ct)
    {
        // The title is trimmed but the description is stored as given. The detection time comes
        // from the caller, not the clock.
        var i = new Incident { Title = title.Trim(), Description = description, DetectedAt = detectedAt, IsSignificant = significant };
        db.Incidents.Add(i);
        await db.SaveChangesAsync(ct);
        // The audit entry records the title argument as passed, before trimming.
        await audit.LogAsync("incident.create", "Incident", i.Id, title, ct);
        bus.RaiseDataChanged();
    }

    /// <summary>Przejście do następnego obowiązkowego kroku NIS2; opcjonalnie
    /// zapisuje numer sprawy z CSIRT.</summary>
    public async Task AdvanceAsync(long id, string? csirtReference, CancellationToken ct)
    {
        // FirstAsync throws when the id does not exist.
        var i = await db.Incidents.FirstAsync(x => x.Id == id, ct);
        var now = clock.Now;
        // The sequence is Open → Notified24h → Notified72h → Finalized, and each step stamps its
        // own sent time with the same now. Finalized and Closed both fall to default and become
        // Closed with no timestamp, so advancing a closed incident leaves it closed.
        switch (i.Status)
        {
            case IncidentStatus.Open: i.EarlyWarningSentAt = now; i.Status = IncidentStatus.Notified24h; break;
            case IncidentStatus.Notified24h: i.NotificationSentAt = now; i.Status = IncidentStatus.Notified72h; break;
            case IncidentStatus.Notified72h: i.FinalReportSentAt = now; i.Status = IncidentStatus.Finalized; break;
            default: i.Status = IncidentStatus.Closed; break;
        }
        // A blank reference keeps any reference stored earlier.
        if (!string.IsNullOrWhiteSpace(csirtReference)) i.CsirtReference = csirtReference.Trim();
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("incident.advance", "Incident", id, i.Status.ToString(), ct);
        bus.RaiseDataChanged();
    }

    public async Task CloseAsync(long id, CancellationToken ct)
    {
        var i = await db.Incidents.FirstAsync(x => x.Id == id, ct);
        // Closes from any status and sets no timestamp.
        i.Status = IncidentStatus.Closed;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("incident.close", "Incident", id, i.Title, ct);
        bus.RaiseDataChanged();
    }
}
