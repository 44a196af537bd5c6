/*
 * Admin-panel operations over the EF Core context: mail accounts, Outlook account upserts, the
 * NIS2 feature flag, IMAP folder listing, certificate pins, contacts, keyword rules, users, audit
 * browsing, statistics and analysis requeueing. Most state-changing methods load or create an
 * entity, change it, call SaveChangesAsync, and only then write an audit entry through
 * AuditService. Connectors are picked from the injected collection, by matching SourceType or by
 * type for IMAP. The pinned certificate thumbprint lives on the tracked MailAccount, so a
 * connector call that changes it needs a save afterwards to keep it.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

/// <summary>Operacje panelu administracyjnego: konta, użytkownicy, model, audyt, statystyki.</summary>
public sealed class AdminService(AiWorkerDbContext db, AuditService audit, IEnumerable<IMailConnector> connectors)
{
    /// <summary>
    /// Read-only snapshot ordered by Id; since it is untracked, edits to the returned objects are
    /// not saved by this context.
    /// </summary>
    public Task<List<MailAccount>> AccountsAsync(CancellationToken ct = default) =>
        db.Accounts.AsNoTracking().OrderBy(a => a.Id).ToListAsync(ct);

    /// <summary>
    /// Id 0 means create; any other Id must exist, or FirstAsync throws before anything changes.
    /// </summary>
    public async Task SaveAccountAsync(MailAccount input, string? newPassword = null, CancellationToken ct = default)
    {
        var a = input.Id == 0 ? new MailAccount() : await db.Accounts.FirstAsync(x => x.Id == input.Id, ct);
        a.Name = input.Name;
        a.Address = input.Address;
        a.SourceType = input.SourceType;
        a.OutlookStore = input.OutlookStore;
        // The comparison has to come before the assignment, while `a` still holds the stored host;
        // a new account compares the entity default with the input.
        if (a.ImapHost != input.ImapHost) a.PinnedCertThumbprint = null;   // host się zmienił → stary odcisk nieważny
        a.ImapHost = input.ImapHost;

        a.ImapPort = input.ImapPort;
        a.UseSsl = input.UseSsl;
        // A change of certificate mode also drops the pin, like a change of host.
        if (a.CertificateMode != input.CertificateMode) a.PinnedCertThumbprint = null;
        a.CertificateMode = input.CertificateMode;
        a.Username = input.Username;
        a.ImapFolders = input.ImapFolders;
        a.Enabled = input.Enabled;
        // A null or empty newPassword keeps the stored protected password, so the form can be
        // saved without retyping it.
        if (!string.IsNullOrEmpty(newPassword)) a.ProtectedPassword = SecretProtector.Protect(newPassword);
        // Only a new entity is added; an existing one is already tracked from FirstAsync.
        if (a.Id == 0) db.Accounts.Add(a);
        await db.SaveChangesAsync(ct);
        // This runs after SaveChangesAsync, so a new account's Id here is the one the save
        // produced.
        await audit.LogAsync("account.save", "MailAccount", a.Id, $"{a.Name} ({a.SourceType})" +
            (!string.IsNullOrEmpty(newPassword) ? ", zmieniono hasło" : ""), ct);
    }

    /// <summary>
    /// Counts every message imported for the account, whatever its analysis state.
    /// </summary>
    public Task<int> CountAccountMessagesAsync(long id, CancellationToken ct) =>
        db.Messages.CountAsync(m => m.AccountId == id, ct);

    /// <summary>
    /// Usuwa konto wraz z zaimportowanymi wiadomościami, ich treściami, załącznikami,
    /// analizami, oznaczeniami i stanem synchronizacji.
    /// Zwraca liczbę usuniętych wiadomości.
    /// </summary>
    public async Task<int> DeleteAccountAsync(long id, CancellationToken ct)
    {
        // A missing account throws here, before any messages are deleted.
        var account = await db.Accounts.FirstAsync(a => a.Id == id, ct);
        // The Ids are loaded into a list so the count is still known for the audit text and return
        // value after the rows are gone.
        var ids = await db.Messages.Where(m => m.AccountId == id).Select(m => m.Id).ToListAsync(ct);
        await MessageCleanup.DeleteMessagesAsync(db, ids, ct);

        // ExecuteDeleteAsync runs at once in the database, apart from the SaveChangesAsync below
        // that removes the account row.
        await db.SyncStates.Where(s => s.AccountId == id).ExecuteDeleteAsync(ct);
        db.Accounts.Remove(account);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("account.delete", "MailAccount", id,
            $"{account.Name} ({account.Address}, {account.SourceType}); usunięto {ids.Count} wiadomości", ct);
        return ids.Count;
    }

    public async Task<(bool Ok, string Message)> TestAccountAsync(long id, CancellationToken ct)
    {
        var account = await db.Accounts.FirstAsync(x => x.Id == id, ct);
        // If no connector matches the account's SourceType, no connection is tried and the test
        // counts as passed.
        var connector = connectors.FirstOrDefault(x => x.SourceType == account.SourceType);
        if (connector is null) return (true, "Konto demonstracyjne – brak połączenia.");

        // The connector may set PinnedCertThumbprint on this tracked entity during the test, and
        // comparing with this snapshot detects that.
        var pinBefore = account.PinnedCertThumbprint;
        var result = await connector.TestAsync(account, ct);

        // Udany test IMAP zapamiętuje odcisk certyfikatu (TOFU) – zapisz go od razu,
        // żeby kolejna synchronizacja mogła zrobić weryfikację przypięcia.
        if (account.PinnedCertThumbprint != pinBefore)
        {
            // Persists only the new pin; the test result itself is not stored.
            await db.SaveChangesAsync(ct);
            await audit.LogAsync("account.cert-pin", "MailAccount", id,
                $"{account.ImapHost}: SHA-256 {account.PinnedCertThumbprint}", ct);
            // Keeps Ok unchanged and adds the first 16 characters of the thumbprint to the
            // message.
            result = (result.Ok, result.Message +
                $" Zapamiętano certyfikat serwera (SHA-256 {account.PinnedCertThumbprint?[..16]}…).");
        }

        return result;
    }

    /// <summary>Dodaje-lub-aktualizuje konto dla skrzynki Outlooka odczytywanej lokalnie.
    /// Klucz to adres SMTP, nie nazwa magazynu – bo w Nowym Outlooku nazwa (np. "mail") jest już nieunikalna.
    /// Upsert ⇒ odświeżenie listy adresów nigdy nie tworzy duplikatów.</summary>
    public async Task<MailAccount> AddOutlookAccountAsync(OutlookAccountInfo info, CancellationToken ct)
    {
        var smtp = info.Smtp.Trim().ToLowerInvariant();
        // All Outlook accounts are loaded so the match and the name count below run in memory.
        var outlookAccounts = await db.Accounts
            .Where(a => a.SourceType == MailSourceType.Outlook)
            .ToListAsync(ct);
        // An address match wins; failing that, a disabled account with a blank address is reused
        // instead of adding a row.
        var existing = outlookAccounts.FirstOrDefault(a => a.Address.Equals(smtp, StringComparison.OrdinalIgnoreCase))
                     ?? outlookAccounts.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Address) && !x.Enabled);
        // When nothing matches, a new tracked account is added; .Entity returns that instance.
        var a = existing ?? db.Accounts.Add(new MailAccount { SourceType = MailSourceType.Outlook }).Entity;

        // The count leaves this account out, so the first enabled Outlook account gets the plain
        // name "Outlook" and later ones get the display name appended.
        a.Name = outlookAccounts.Count(x => x.Enabled && x != a) == 0 ? "Outlook" : "Outlook – " + info.DisplayName;
        a.Address = smtp;
        a.OutlookStore = info.StoreName;
        // Enabling also revives a reused disabled placeholder.
        a.Enabled = true;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("account.add-outlook", "MailAccount", a.Id, $"{smtp} (magazyn: {info.StoreName})", ct);
        return a;
    }

    // ---------------- Funkcje (NIS2 i przyszłe) ----------------

    public Task<bool> IsNis2EnabledAsync(CancellationToken ct) => Features.IsNis2EnabledAsync(db, ct);

    /// <summary>
    /// Upsert of one settings row: it is created on first use, and after that only its value and
    /// timestamp change.
    /// </summary>
    public async Task SetNis2EnabledAsync(bool enabled, CancellationToken ct = default)
    {
        var s = await db.Settings.FirstOrDefaultAsync(x => x.Key == Features.Nis2Key, ct);
        if (s is null) db.Settings.Add(s = new AppSetting { Key = Features.Nis2Key });
        s.Value = enabled ? "1" : "0";
        s.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("feature.nis2", "AppSetting", null, enabled ? "włączony" : "wyłączony", ct);
        // Raised after the save and the audit, so listeners that reread the flag get the stored
        // value.
        Features.RaiseChanged();
    }

    // ---------------- Katalog folderów IMAP ----------------

    public async Task<IReadOnlyList<ImapFolderInfo>> ListImapFoldersAsync(long id, CancellationToken ct)
    {
        // A missing account throws here, before any connector is looked up.
        var a = await db.Accounts.FirstAsync(x => x.Id == id, ct);
        // Takes the first ImapConnector whatever the account's SourceType, and throws if none is
        // registered.
        var imap = connectors.OfType<ImapConnector>().FirstOrDefault()
                   ?? throw new InvalidOperationException("Brak obsługi IMAP.");
        var pinBefore = a.PinnedCertThumbprint;
        var result = await imap.ListFoldersAsync(a, ct);
        // TOFU – zapisz zapamiętany przy tej okazji certyfikat, by synchronizacja mogła go weryfikować
        if (a.PinnedCertThumbprint != pinBefore) await db.SaveChangesAsync(ct);
        return result;
    }

    // ---------------- Odwołanie przypięcia certyfikatu ----------------

    public async Task ResetCertificatePinAsync(long id, CancellationToken ct)
    {
        // The audit below records the old thumbprint, because it is gone from the account once
        // cleared.
        var a = await db.Accounts.FirstAsync(x => x.Id == id, ct);
        var old = a.PinnedCertThumbprint;
        a.PinnedCertThumbprint = null;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("account.cert-reset", "MailAccount", id,
            $"{a.ImapHost}: usunięto przypięty certyfikat {old}", ct);
    }

    // ---------------- Kontakty i reguły słów kluczowych ----------------

    public Task<List<Contact>> TopContactsAsync(int n, CancellationToken ct) =>
        db.Contacts.AsNoTracking()
            .OrderByDescending(c => c.IsVip)
            .ThenByDescending(c => c.MessagesReceived + c.MessagesSent)
            .Take(n)
            .ToListAsync(ct);

    /// <summary>
    /// A missing contact makes FirstAsync throw, before any field changes.
    /// </summary>
    public async Task SetContactAsync(long id, bool vip, int weight, string? organization, CancellationToken ct)
    {
        var c = await db.Contacts.FirstAsync(x => x.Id == id, ct);
        c.IsVip = vip;
        // Weight is held to 0–20, e.g. 35 is stored as 20 and -3 as 0.
        c.ImportanceWeight = Math.Clamp(weight, 0, 20);
        // A blank or whitespace organization is stored as null; anything else is trimmed.
        c.Organization = string.IsNullOrWhiteSpace(organization) ? null : organization.Trim();
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("contact.update", "Contact", id, $"{c.Email}: VIP={vip}, waga={weight}", ct);
    }

    /// <summary>
    /// The highest weight comes first; disabled rules are included.
    /// </summary>
    public Task<List<KeywordRule>> KeywordsAsync(CancellationToken ct) =>
        db.KeywordRules.AsNoTracking().OrderByDescending(k => k.Weight).ToListAsync(ct);

    /// <summary>
    /// Pattern is stored trimmed and lowercased; weight is held to -20..20, e.g. -50 becomes -20.
    /// </summary>
    public async Task AddKeywordAsync(string pattern, int weight, CancellationToken ct)
    {
        db.KeywordRules.Add(new KeywordRule
        { Pattern = pattern.Trim().ToLowerInvariant(), Weight = Math.Clamp(weight, -20, 20), Enabled = true, Description = "użytkownik" });
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("keyword.add", "KeywordRule", null, $"{pattern} ({weight})", ct);
    }

    public async Task DeleteKeywordAsync(long id, CancellationToken ct)
    {
        // Deletes in the database at once; an unknown Id removes no rows but is still audited.
        await db.KeywordRules.Where(k => k.Id == id).ExecuteDeleteAsync(ct);
        await audit.LogAsync("keyword.delete", "KeywordRule", id, null, ct);
    }

    // ---------------- Użytkownicy ----------------

    public Task<List<AppUser>> UsersAsync(CancellationToken ct) =>
        db.Users.AsNoTracking().OrderBy(u => u.WindowsAccount).ToListAsync(ct);

    public async Task SetUserAsync(long id, UserRole role, bool active, CancellationToken ct)
    {
        // A missing user makes FirstAsync throw, so nothing is changed or audited.
        var u = await db.Users.FirstAsync(x => x.Id == id, ct);
        u.Role = role;
        u.IsActive = active;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("user.role", "AppUser", id, $"{u.WindowsAccount}: {role}, aktywny={active}", ct);
    }

    // ---------------- Audyt ----------------

    public Task<List<AuditLog>> AuditAsync(int take, string? filter, CancellationToken ct)
    {
        // With a blank filter this returns the latest entries unfiltered.
        IQueryable<AuditLog> q = db.AuditLogs.AsNoTracking();
        // The filter matches Action, UserName or, when present, Details, and the newest entries by
        // Id come first, up to `take` rows.
        if (!string.IsNullOrWhiteSpace(filter))
            q = q.Where(a => a.Action.Contains(filter) || a.UserName.Contains(filter) ||
                             (a.Details != null && a.Details.Contains(filter)));
        return q.OrderByDescending(a => a.Id).Take(take).ToListAsync(ct);
    }

    // ---------------- Statystyki ----------------

    public async Task<(int Messages, int Analyzed, int Chunks, int Indexed, int Failed)> StatsAsync(CancellationToken ct) =>
        (await db.Messages.CountAsync(ct),
         await db.Messages.CountAsync(m => m.AnalysisStatus == AnalysisStatus.Done, ct),
         await db.Chunks.CountAsync(ct),
         await db.Chunks.CountAsync(c => c.IndexedAt != null, ct),
         await db.Messages.CountAsync(m => m.AnalysisStatus == AnalysisStatus.Failed, ct));

    /// <summary>Ponowna analiza nieudanych wiadomości; opcjonalnie również tych,
    /// które zostały ocenione jedynie heurystycznie.</summary>
    public async Task<int> RequeueFailedAsync(AnalysisQueue queue, bool includeHeuristic, CancellationToken ct)
    {
        // The base query holds only failed messages; with includeHeuristic it is replaced by a
        // wider one that also takes analyses whose Model begins with "heuristic (".
        IQueryable<MailMessage> q = db.Messages.Where(m => m.AnalysisStatus == AnalysisStatus.Failed);
        if (includeHeuristic)
            q = db.Messages.Where(m => m.AnalysisStatus == AnalysisStatus.Failed ||
                                       (m.Analysis != null && m.Analysis.Model.StartsWith("heuristic (")));
        // Include loads each Analysis so it can be removed through the change tracker.
        var msgs = await q.Include(m => m.Analysis).ToListAsync(ct);
        foreach (var m in msgs)
        {
            // Drops the old analysis and resets status and attempt count, so each message starts
            // again as new.
            if (m.Analysis is not null) db.Analyses.Remove(m.Analysis);
            m.AnalysisStatus = AnalysisStatus.Pending;
            m.AnalysisAttempts = 0;
        }
        // Saved before enqueueing, so the queue only gets Ids whose Pending state and removed
        // analysis are already stored.
        await db.SaveChangesAsync(ct);
        msgs.ForEach(m => queue.Enqueue(m.Id));
        await audit.LogAsync("analysis.requeue", null, null, $"{msgs.Count} wiadomości", ct);
        return msgs.Count;
    }
}
