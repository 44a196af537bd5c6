/*
 * Deletes stored mail messages along with the rows that reference them. It uses set-based deletes,
 * which skip EF relationship handling, so each table is cleared explicitly in dependency order.
 * DeleteMessagesAsync works through ids in batches and then drops threads that have no messages
 * left. RepairGarbledImapAsync finds IMAP messages whose subject, sender name or preview look
 * garbled, resets garbled contact names to their email, deletes those messages and removes sync
 * state for the affected accounts so the mail is downloaded again.
 */
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Data;

/// <summary>Kaskadowe usuwanie wiadomości (EF ExecuteDelete działa wprost na SQL-u → nie respektuje relacji).</summary>
public static class MessageCleanup
{
    public static async Task DeleteMessagesAsync(AiWorkerDbContext db, IReadOnlyCollection<long> ids, CancellationToken ct)
    {
        // chunkujemy, żeby WHERE IN (...) nie puchł do limitu parametrów
        foreach (var chunk in ids.Chunk(500))
        {
            var c = chunk.ToList();
            // Dependent rows go first and message rows go last in each batch, so nothing is left
            // pointing at a deleted message.
            await db.Chunks.Where(x => c.Contains(x.MessageId)).ExecuteDeleteAsync(ct);
            await db.Events.Where(e => e.SourceMessageId != null && c.Contains(e.SourceMessageId.Value) && e.Source == EventSource.Mail).ExecuteDeleteAsync(ct);
            // wydarzenia/zadania powstałe z założonych przez nas z maila zadań w ogóle nie znają wiadomości, ale wiążą je przez WorkItem
            await db.Events.Where(e => e.WorkItem != null && e.WorkItem.SourceMessageId != null && c.Contains(e.WorkItem.SourceMessageId.Value)).ExecuteDeleteAsync(ct);
            // Work items are removed only after the events that point to them through WorkItem.
            await db.WorkItems.Where(w => w.SourceMessageId != null && c.Contains(w.SourceMessageId.Value)).ExecuteDeleteAsync(ct);
            await db.Clarifications.Where(x => x.MessageId != null && c.Contains(x.MessageId.Value)).ExecuteDeleteAsync(ct);
            await db.Analyses.Where(x => c.Contains(x.MessageId)).ExecuteDeleteAsync(ct);
            await db.Attachments.Where(x => c.Contains(x.MessageId)).ExecuteDeleteAsync(ct);
            await db.Recipients.Where(x => c.Contains(x.MessageId)).ExecuteDeleteAsync(ct);
            await db.Messages.Where(x => c.Contains(x.Id)).ExecuteDeleteAsync(ct);
        }

        // Runs once after all batches and removes any empty thread, including threads that were
        // already empty before this call.
        await db.Threads.Where(t => !t.Messages.Any()).ExecuteDeleteAsync(ct);
    }

    /// <summary>Naprawa wiadomości IMAP z uszkodzonym kodowaniem — usunięcie ich i ponowne pobranie maili.</summary>
    public static async Task<int> RepairGarbledImapAsync(AiWorkerDbContext db, ILogger log, CancellationToken ct)
    {
        var imapAccounts = await db.Accounts.Where(a => a.SourceType == MailSourceType.Imap).Select(a => a.Id).ToListAsync(ct);
        if (imapAccounts.Count == 0) return 0;
        // All IMAP messages are loaded into memory because LooksGarbled runs client-side.
        var used = await db.Messages.AsNoTracking().Where(m => imapAccounts.Contains(m.AccountId))
            .Select(m => new { m.Id, m.AccountId, m.Subject, m.SenderName, m.BodyPreview }).ToListAsync(ct);
        var garbled = used.Where(m => MailEncoding.LooksGarbled(m.Subject) || MailEncoding.LooksGarbled(m.SenderName) || MailEncoding.LooksGarbled(m.BodyPreview)).ToList();

        var contacts = await db.Contacts.ToListAsync(ct);
        foreach (var c in contacts.Where(c => MailEncoding.LooksGarbled(c.DisplayName))) c.DisplayName = c.Email;
        // Contact fixes are saved even when no message turns out to be garbled.
        await db.SaveChangesAsync(ct);

        if (garbled.Count == 0) return 0;
        await DeleteMessagesAsync(db, garbled.Select(g => g.Id).ToList(), ct);
        var accounts = garbled.Select(g => g.AccountId).Distinct().ToList();
        // Only accounts that had at least one garbled message lose their sync state.
        await db.SyncStates.Where(s => accounts.Contains(s.AccountId)).ExecuteDeleteAsync(ct);
        log.LogInformation("Naprawa kodowania IMAP: usunięto {Count} wiadomości do ponownego pobrania.", garbled.Count);
        return garbled.Count;
    }
}
