using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Trust management: writes the user's decision onto the contact and refreshes every analysis
/// of that sender:
///
///   trust (+1)  — no phishing, no spam, a rejected grade is restored unless the mail is
///                 marketing, and quiet automated mail is toned down. Importance/reply extraction stay.
///   block (-1)  — the sender counts as spam: Spam category, Reject importance, no reply/action,
///                 low priority; their open and snoozed work items are completed.
///   reset (0)   — back to neutral; existing analyses are left as they are.
/// </summary>
public sealed class SenderTrustService
{
    private readonly AiWorkerDbContext db;
    private readonly AuditService audit;
    private readonly UiEventBus bus;
    private readonly IClock clock;

    public SenderTrustService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock)
    {
        this.db = db;
        this.audit = audit;
        this.bus = bus;
        this.clock = clock;
    }

    /// <summary>
    /// Throws when no message has this id; the contact is taken from the navigation first and
    /// looked up by the sender address only when the navigation is null.
    /// </summary>
    public async Task<TrustResult> SetForMessageAsync(long messageId, int level, CancellationToken ct)
    {
        var msg = await db.Messages.Include(m => m.Sender).FirstAsync(m => m.Id == messageId, ct);
        var contact = msg.Sender ?? await db.Contacts.FirstAsync(c => c.Email == msg.SenderEmail, ct);
        return await SetAsync(contact, level, ct);
    }

    public async Task<TrustResult> SetForContactAsync(long contactId, int level, CancellationToken ct)
    {
        var contact = await db.Contacts.FirstAsync(c => c.Id == contactId, ct);
        return await SetAsync(contact, level, ct);
    }

    /// <summary>Every sender with a decision (for a visible/removable list in settings).</summary>
    public Task<List<Contact>> ListAsync(CancellationToken ct) =>
        db.Contacts.AsNoTracking()
            .Where(c => c.TrustLevel != 0)
            .OrderBy(c => c.TrustLevel).ThenBy(c => c.Email)
            .ToListAsync(ct);

    /// <summary>
    /// Level is expected to be 1, -1 or 0; any other value is stored on the contact but changes no
    /// analysis and is logged as no decision.
    /// </summary>
    private async Task<TrustResult> SetAsync(Contact contact, int level, CancellationToken ct)
    {
        contact.TrustLevel = level;
        contact.TrustSetAt = clock.Now;

        // Only messages that already have an analysis are regraded, and only these count toward
        // the returned total; mail not linked to the contact is matched by its address.
        var messages = await db.Messages.Include(m => m.Analysis)
            .Where(m => (m.SenderContactId == contact.Id || m.SenderEmail == contact.Email) && m.Analysis != null)
            .ToListAsync(ct);

        foreach (var analysis in messages.Select(m => m.Analysis!))
        {
            if (level == 1)
            {
                analysis.PhishingSuspected = false;
                analysis.SecurityNote = null;
                analysis.Categories &= ~MailCategory.Spam;
                // Removing Spam can leave no category at all; FYI keeps at least one flag set.
                if (analysis.Categories == MailCategory.None) analysis.Categories = MailCategory.FYI;
                if (analysis.PrimaryCategory == MailCategory.Spam) analysis.PrimaryCategory = MailCategory.FYI;
                // Marketing keeps its Reject grade even from a trusted sender.
                if (analysis.Importance == ImportanceLevel.Reject && !analysis.Categories.HasFlag(MailCategory.Marketing))
                    analysis.Importance = analysis.NeedsReply || analysis.NeedsAction ? ImportanceLevel.High : ImportanceLevel.Low;
                // Trusted automated mail stays quiet unless something concrete asks of the user.
                if (analysis.Importance == ImportanceLevel.High && !analysis.NeedsReply && !analysis.NeedsAction
                                                                && !analysis.Categories.HasFlag(MailCategory.Financial))
                    analysis.Importance = ImportanceLevel.Low;
                // Capping at 34 and recomputing through the scorer keeps Priority consistent with
                // PriorityScore, so both fields never disagree.
                if (analysis.Priority >= PriorityLevel.Medium && !analysis.NeedsReply
                    && !analysis.NeedsAction && !analysis.Categories.HasFlag(MailCategory.Financial))
                {
                    analysis.PriorityScore = Math.Min(analysis.PriorityScore, 34);
                    analysis.Priority = AiWorker.Core.Analysis.PriorityScorer.Level(analysis.PriorityScore);
                }
                // Prefixed, not replaced, so the original scoring explanation stays readable;
                // repeated decisions stack prefixes.
                analysis.ScoreBreakdown = "nadawca oznaczony przez Ciebie jako zaufany; " + analysis.ScoreBreakdown;
            }
            else if (level == -1)
            {
                analysis.Categories |= MailCategory.Spam;
                analysis.PrimaryCategory = MailCategory.Spam;
                analysis.Importance = ImportanceLevel.Reject;
                analysis.NeedsReply = false;
                analysis.NeedsAction = false;
                // Min keeps an already lower score; Priority is set to None directly rather than
                // recomputed from it.
                analysis.PriorityScore = Math.Min(analysis.PriorityScore, 10);
                analysis.Priority = PriorityLevel.None;
                analysis.ScoreBreakdown = "nadawca zablokowany przez Ciebie; " + analysis.ScoreBreakdown;
            }
        }

        if (level == -1)
        {
            // A block also closes the sender's open and snoozed work items.
            var ids = messages.Select(m => m.Id).ToList();
            // Runs after the analysis loop because it needs the ids of the affected messages; with
            // no messages the list is empty and nothing is closed.
            var openItems = await db.WorkItems
                .Where(w => w.SourceMessageId != null && ids.Contains(w.SourceMessageId.Value)
                            && (w.Status == WorkItemStatus.Open || w.Status == WorkItemStatus.Snoozed))
                .ToListAsync(ct);
            foreach (var item in openItems)
            {
                item.Status = WorkItemStatus.Completed;
                item.CompletedAt = clock.Now;
            }
        }
        var decision = level == -1 ? "zablokowany (spam)" : level == 1 ? "zaufany (nie phishing/spam)" : "bez decyzji";
        // One save commits the contact, analyses and work items together, before the audit entry
        // and UI refresh that describe them.
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("sender.trust", "Contact", contact.Id,
            $"{contact.Email}: {decision}; poprawiono {messages.Count} wiadomości", ct);
        bus.RaiseDataChanged();
        return new TrustResult(contact.Email, messages.Count);
    }

    public sealed record TrustResult(string Email, int Messages);
}
