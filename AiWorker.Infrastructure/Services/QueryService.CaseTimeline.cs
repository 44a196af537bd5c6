/*
 * Builds a case's timeline by loading its non-draft messages, non-deleted calendar events and work
 * items without change tracking. Each becomes a TimelineEntry carrying a kind, title, detail text,
 * link, style class and source message id, and every attachment gets an entry of its own. All
 * entries are then sorted newest first.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
  public async Task<(Case Case, IReadOnlyList<TimelineEntry> Timeline)> GetCaseWithTimelineAsync(long caseId, CancellationToken ct)
  {
    Case? c = await db.Cases.AsNoTracking().FirstOrDefaultAsync(x => x.Id == caseId, ct);
    // An unknown id returns a null case despite the non-nullable tuple element, paired with an
    // empty timeline, so callers must test the case first.
    if (c == null)
      return (null!, Array.Empty<TimelineEntry>());

    var entries = new List<TimelineEntry>();
    // The projection fetches only displayed columns; Summary falls back to BodyPreview when the
    // message has no Analysis.
    var msgs = await db.Messages.AsNoTracking()
        .Where(m => m.Thread.CaseId == caseId && m.Folder != FolderKind.Drafts)
        .Select(m => new
        {
          m.Id,
          m.Direction,
          m.SentAt,
          m.ReceivedAt,
          m.SenderName,
          m.ToLine,
          m.Subject,
          Summary = m.Analysis != null ? m.Analysis.Summary : m.BodyPreview,
          Atts = m.Attachments.Select(a => a.FileName).ToList()
        })
        .ToListAsync(ct);
    foreach (var m in msgs)
    {
      bool inbound = m.Direction == MessageDirection.Inbound;
      // Inbound mail is dated by ReceivedAt, outbound by SentAt.
      entries.Add(new TimelineEntry(inbound ? m.ReceivedAt : m.SentAt,
          inbound ? "mail-in" : "mail-out",
          inbound ? $"{TextUtil.ShortPersonName(m.SenderName)}: {m.Subject}" : $"Wysłano: {m.Subject}",
          inbound ? m.Summary : $"Do: {TextUtil.Preview(m.ToLine, 120)} · {m.Summary}",
          $"/mail/{m.Id}", inbound ? "tl-in" : "tl-out", m.Id));
      foreach (var att in m.Atts)
        entries.Add(new TimelineEntry((inbound ? m.ReceivedAt : m.SentAt).AddSeconds(1), "attachment",
            $"Załącznik: {att}", m.Subject, $"/mail/{m.Id}", "tl-att", m.Id));
    }
    var events = await db.Events.AsNoTracking().Where(e => e.CaseId == caseId && !e.IsDeleted).ToListAsync(ct);
    entries.AddRange(events.Select(e => new TimelineEntry(e.StartAt, "event", e.Title,
        $"{(e.AllDay ? "cały dzień" : e.StartAt.ToString("HH:mm"))}{(e.Location == null ? "" : " · " + e.Location)}{(e.IsConfirmed ? "" : " · wykryte przez AI")}",
        "/kalendarz", "tl-event", e.SourceMessageId)));
    var items = await db.WorkItems.AsNoTracking().Include(w => w.SourceMessage)
        .Where(w => w.CaseId == caseId)
        .ToListAsync(ct);
    // Dating by the source message's When (or CreatedAt) plus two seconds sorts a work item ahead
    // of that message and its attachments.
    entries.AddRange(items.Select(w => new TimelineEntry((w.SourceMessage?.When ?? w.CreatedAt).AddSeconds(2),
        w.Kind == WorkItemKind.Commitment ? "commitment" : w.Kind == WorkItemKind.Delegation ? "delegation" : "task",
        $"{Labels.Label(w.Kind)}: {w.Title}",
        $"{Labels.Label(w.Status)}{(w.DueAt is { } d ? " · termin " + Labels.ShortDue(d, w.DueHasTime) : "")}{(w.CounterpartyName == null ? "" : " · " + w.CounterpartyName)}",
        w.Kind == WorkItemKind.Commitment ? "/zobowiazania" : w.Kind == WorkItemKind.Delegation ? "/zlecone" : "/zadania",
        w.IsClosed ? "tl-done" : "tl-task", w.SourceMessageId)));
    return (c, entries.OrderByDescending(e => e.When).ToList());
  }
}
