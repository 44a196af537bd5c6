/*
 * Lists recent inbound messages that already have an analysis, newest first, for display as mail
 * list items. A filtered, projected query loads the rows without change tracking, then a second
 * query reads outbound non-draft messages in the same threads, and each row is mapped through
 * ToMailListItem.
 */
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public sealed partial class QueryService
{
    /// <summary>
    /// Returns inbound messages from the last <paramref name="days"/> days.
    /// Uses AsNoTracking + explicit projection.
    /// </summary>
    public async Task<IReadOnlyList<MailListItem>> GetRecentInboundAsync(
        int days,
        CancellationToken ct,
        ImportanceLevel? importance = null,
        bool includeHandled = false,
        int limit = 100)
    {
        // The cutoff is midnight of the day, not the current time: at 15:00 with days 7, the
        // window starts at midnight seven days earlier, so it spans about seven days and fifteen
        // hours.
        var since = Now.Date.AddDays(-days);

        // Only inbound messages that have an analysis qualify. Drafts are excluded here
        // and again in the thread query below.
        var query = db.Messages.AsNoTracking()
            .Where(m =>
                m.Direction == MessageDirection.Inbound &&
                m.ReceivedAt >= since &&
                m.Analysis != null &&
                m.Folder != FolderKind.Drafts);

        if (importance.HasValue)
        {
            // Copies the value into a non-nullable local so the query compares against a plain
            // enum value.
            var imp = importance.GetValueOrDefault();
            query = query.Where(m => m.Analysis!.Importance == imp);
        }

        // By default, handled messages are left out.
        if (!includeHandled)
            query = query.Where(m => !m.IsHandled);

        // Ordering comes before Take, so the limit keeps the newest rows. A missing sender yields
        // a null organization, and a thread without a case yields a null case name.
        var messages = await query
            .OrderByDescending(m => m.ReceivedAt)
            .Take(limit)
            .Select(m => new
            {
                m.Id,
                m.ThreadId,
                m.SenderName,
                m.SenderEmail,
                m.Subject,
                m.ReceivedAt,
                m.IsHandled,
                m.IsExternal,
                m.HasAttachments,
                m.CreatedAt,
                m.OpenedAt,
                m.IsRead,
                Org = m.Sender != null ? m.Sender.Organization : null,
                A = m.Analysis,
                CaseName = m.Thread.Case != null
                    ? m.Thread.Case.Name
                    : (string?)null
            })
            .ToListAsync(ct);

        // Thread IDs are de-duplicated to keep the Contains list of the next query short.
        var threadIds = messages
            .Select(r => r.ThreadId)
            .Distinct()
            .ToList();

        var outbound = await db.Messages.AsNoTracking()
            .Where(m => threadIds.Contains(m.ThreadId) &&
                        m.Direction == MessageDirection.Outbound &&
                        m.Folder != FolderKind.Drafts)
            .Select(m => new { m.ThreadId, m.SentAt, m.Subject })
            .ToListAsync(ct);

        // The output keeps the received-date order of the query.
        return messages.Select(r => ToMailListItem(
            r.Id,
            r.ThreadId,
            r.SenderName,
            r.SenderEmail,
            r.Subject,
            r.ReceivedAt,
            r.IsHandled,
            r.IsExternal,
            r.HasAttachments,
            r.CreatedAt,
            r.OpenedAt,
            r.IsRead,
            r.Org,
            r.A,
            r.CaseName)).ToList();
    }
}
