using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Ai;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class CaseService
{
    /// <summary>
    /// Przelicza przypisanie wszystkich wątków do spraw wyłącznie po słowach kluczowych
    /// (<see cref="CaseLinker.Match"/>): wątek trafia do sprawy, którą wskazuje pierwsza jego
    /// wiadomość z trafieniem; bez trafienia — bez sprawy. Wątki spraw zarchiwizowanych zostają
    /// na miejscu. Z <paramref name="removeAiCases"/> najpierw usuwa sprawy założone przez AI
    /// (bez słów kluczowych — sprawy użytkownika zawsze je mają). Zwraca liczbę wątków
    /// przypisanych do spraw i liczbę usuniętych spraw.
    /// </summary>
    public async Task<(int threads, int removed)> RegroupByKeywordsAsync(bool removeAiCases, CancellationToken ct)
    {
        var cases = await db.Cases.ToListAsync(ct);
        var removed = 0;
        if (removeAiCases)
        {
            var ai = cases.Where(c => string.IsNullOrWhiteSpace(c.Keywords)).ToList();
            // Threads, work items, events and incidents of a removed case lose the link
            // (ON DELETE SET NULL).
            db.Cases.RemoveRange(ai);
            await db.SaveChangesAsync(ct);
            cases = cases.Except(ai).ToList();
            removed = ai.Count;
        }

        var open = cases.Where(c => c.Status != CaseStatus.Archived).ToList();
        var archived = cases.Where(c => c.Status == CaseStatus.Archived).Select(c => c.Id).ToHashSet();
        var messages = await db.Messages.AsNoTracking()
            .Select(m => new { m.Id, m.ThreadId, m.Direction, m.SentAt, m.ReceivedAt, m.Subject, m.BodyText })
            .ToListAsync(ct);
        var byThread = messages.ToLookup(m => m.ThreadId);
        var assigned = 0;
        var threads = await db.Threads.ToListAsync(ct);
        foreach (var t in threads)
        {
            if (t.CaseId is { } cid && archived.Contains(cid)) { assigned++; continue; }
            Case? match = null;
            DateTime last = default;
            foreach (var m in byThread[t.Id].OrderBy(m => m.Direction == MessageDirection.Outbound ? m.SentAt : m.ReceivedAt))
            {
                var when = m.Direction == MessageDirection.Outbound ? m.SentAt : m.ReceivedAt;
                match ??= CaseLinker.Match(open, CaseLinker.TextFor(m.Subject, m.BodyText));
                last = when;
            }
            t.CaseId = match?.Id;
            if (match is null) continue;
            assigned++;
            // As in CaseLinker, activity time only moves forward.
            if (last > match.LastActivityAt) match.LastActivityAt = last;
        }
        // Zadania i wydarzenia idą za swoim wątkiem, jak przy analizie (sprawa wątku).
        var caseOf = threads.ToDictionary(t => t.Id, t => t.CaseId);
        var threadOf = messages.ToDictionary(m => m.Id, m => m.ThreadId);
        foreach (var w in await db.WorkItems.Where(w => w.ThreadId != null).ToListAsync(ct))
            w.CaseId = caseOf[w.ThreadId!.Value];
        foreach (var e in await db.Events.Where(e => e.SourceMessageId != null).ToListAsync(ct))
            e.CaseId = caseOf[threadOf[e.SourceMessageId!.Value]];
        await db.SaveChangesAsync(ct);
        bus.RaiseDataChanged();
        return (assigned, removed);
    }
}
