/*
 * Copies mail and calendar data from the configured connectors into the database and queues new
 * messages for analysis. SyncAllAsync takes a static gate, then, for each eligible account, picks
 * the connector that matches the account's source type. It fetches raw mail from a window based on
 * the stored SyncState watermark and passes the result to StoreAsync. StoreAsync drops duplicates,
 * attaches each message to a thread, upserts its contacts, extracts attachment text and enqueues
 * pending messages. IMAP accounts also fetch their extra folders, grouped by start date, and a
 * calendar pass runs when an OutlookProfile account took part. All steps share one DbContext and
 * report progress through the shared SyncStatus.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Extraction;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Harmonogram synchronizacji: pobiera wiadomości ze wszystkich kont, zapisuje i upsertuje
/// encje (konwersacje, adresy, załączniki). Bramka (Gate) dopuszcza tylko jeden przebieg naraz.
/// </summary>
public sealed class MailSyncService
{
    /// <summary>
    /// The semaphore is static, so every instance of the service shares it. With a count of 1, at
    /// most one SyncAllAsync run is in progress at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly AiWorkerDbContext db;
    private readonly IEnumerable<IMailConnector> connectors;
    private readonly IEnumerable<ICalendarConnector> calendars;
    private readonly TextExtractionService extraction;
    private readonly AnalysisQueue queue;
    private readonly SyncStatus status;
    private readonly ILogger<MailSyncService> log;
    private readonly AiWorkerOptions _o;

    public MailSyncService(AiWorkerDbContext db, IEnumerable<IMailConnector> connectors, IEnumerable<ICalendarConnector> calendars,
        TextExtractionService extraction, AnalysisQueue queue, SyncStatus status, IOptions<AiWorkerOptions> options, ILogger<MailSyncService> log)
    {
        this.db = db; this.connectors = connectors; this.calendars = calendars;
        this.extraction = extraction; this.queue = queue; this.status = status; this.log = log;
        // Options are read once, when the service is constructed, and every run of this instance
        // uses that snapshot.
        _o = options.Value;
    }

    /// <summary>
    /// Jeden przebieg synchronizacji. Zwraca liczbę nowych wiadomości.
    /// Bezpieczny do wielokrotnego wywołania: deduplikuje po (konto, SourceId) i po Message-ID.
    /// Gdy inny przebieg już trwa, od razu zwraca 0.
    /// </summary>
    public async Task<int> SyncAllAsync(CancellationToken ct)
    {
        // A zero timeout makes WaitAsync return false at once when the gate is held. The early
        // return sits before the try block, so a caller that never acquired the gate never reaches
        // the Release in finally.
        if (!await Gate.WaitAsync(0, ct)) return 0;          // już trwa przebieg — nie mnożymy go
        // LastError is cleared at the start, so after the run it holds only this run's last
        // account error.
        status.Running = true; status.LastError = null; status.Notify();
        int total = 0;
        try
        {
            // OutlookArchive and the seeded demo accounts are never fetched here. Only enabled accounts
            // of the other source types take part.
            var accounts = await db.Accounts.Where(a => a.Enabled && a.SourceType != MailSourceType.OutlookArchive && a.SourceType != MailSourceType.Demo && a.SourceType != MailSourceType.Showcase).ToListAsync(ct);

            foreach (var account in accounts)
            {
                status.CurrentStep = "Pobieranie: " + account.Name; status.Notify();
                try
                {
                    // If one account fails, the error is recorded on that account and in the
                    // status, and the loop moves on to the next account. Cancellation is not
                    // caught here, so it ends the whole run, and finally still releases the gate.
                    total += await SyncAccountAsync(account, ct);
                    account.LastSyncAt = DateTime.Now; account.LastSyncError = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Synchronizacja konta {Account} nie powiodła się", account.Name);
                    account.LastSyncError = ex.Message;
                    status.LastError = account.Name + ": " + ex.Message;
                }
                // Saving after each account persists its LastSyncAt/LastSyncError and its
                // SyncState even if a later account throws or the run is cancelled.
                await db.SaveChangesAsync(ct);
            }

            // The calendar pass runs only when at least one fetched account is an OutlookProfile.
            // SyncCalendarAsync catches its own non-cancellation errors, so a calendar failure
            // does not fail the run.
            if (accounts.Any(a => a.SourceType == MailSourceType.OutlookProfile)) { status.CurrentStep = "Kalendarz Outlook"; status.Notify(); await SyncCalendarAsync(ct); }

            // kolejka analizy: nieprzeanalizowane wiadomości (w tym te z poprzedniego przebiegu)
            var pending = await db.Messages.Where(m => m.AnalysisStatus == AnalysisStatus.Pending || m.AnalysisStatus == AnalysisStatus.Failed)
                                            .OrderBy(m => m.ReceivedAt).Select(m => m.Id).ToListAsync(ct);
            // Failed messages are queued again together with Pending ones, so they are retried on
            // every run, oldest first.
            pending.ForEach(queue.Enqueue);
        }
        finally
        {
            // This runs on success, failure and cancellation alike. On cancellation, total counts
            // only the accounts that finished before it.
            status.Running = false; status.LastRunAt = DateTime.Now; status.LastNewMessages = total; status.CurrentStep = null;
            status.Notify();
            Gate.Release();
        }
        return total;
    }

    /// <summary>
    /// Fetches one account's standard folders from its watermark, stores the results and advances
    /// the watermark. For IMAP accounts it then adds the extra folder paths. It returns the number
    /// of newly stored messages.
    /// </summary>
    private async Task<int> SyncAccountAsync(MailAccount account, CancellationToken ct)
    {
        // A missing connector throws here. SyncAllAsync catches that and records it as this
        // account's LastSyncError.
        var connector = connectors.FirstOrDefault(c => c.SourceType == account.SourceType)
                        ?? throw new InvalidOperationException($"Brak konektora dla {account.SourceType}");

        // The state keyed "all" holds the watermark for the standard folders. Extra IMAP folders
        // use separate keys with the "imap:" prefix.
        var state = await db.SyncStates.FirstOrDefaultAsync(s => s.AccountId == account.Id && s.FolderKey == "all", ct);
        // The new state is only added to the context. It is written by a later SaveChanges, either
        // in StoreAsync or in SyncAllAsync.
        if (state == null) { state = new SyncState { AccountId = account.Id, FolderKey = "all" }; db.SyncStates.Add(state); }

        // Zakres: od LastItemAt minus 2 dni, ale nie wcześniej niż floor — jeden wspólny
        // od-dnia dla wszystkich folderów zakresu (inbox, wysłane, drafty, archiwum).
        var floor = (_o.Setup.CompletedAt ?? DateTime.Now).AddDays(-Math.Max(0, _o.Sync.InitialDays));
        // Two days of overlap re-fetch the tail of the last run, and StoreAsync's dedup drops the
        // repeats. Example: with LastItemAt on day 80 and floor on day 70, since is day 78. With
        // LastItemAt on day 71, since would be 69, so it is clamped to 70.
        var since = state.LastItemAt?.AddDays(-2) ?? floor;
        if (since < floor) since = floor;

        // Inbox and sent items are always requested. Drafts and archive are added only when
        // enabled in options.
        var folders = new List<FolderKind> { FolderKind.Inbox, FolderKind.SentItems };
        if (_o.Sync.IncludeDrafts) folders.Add(FolderKind.Drafts);
        if (_o.Sync.IncludeArchive) folders.Add(FolderKind.Archive);

        // Megabytes become bytes using long arithmetic, for example 25 → 26,214,400. This avoids
        // int overflow for large settings.
        var raws = await connector.FetchAsync(account,
            new SyncRequest(since, _o.Sync.MaxPerFolder, folders, _o.Sync.MaxAttachmentMb * 1024L * 1024L), ct);

        int added = await StoreAsync(account, raws, ct);
        // The watermark moves only when something came back, and it takes the newest ReceivedAt
        // among all fetched items, including ones StoreAsync skipped as duplicates.
        if (raws.Count > 0) state.LastItemAt = raws.Max(r => r.ReceivedAt);
        state.LastRunAt = DateTime.Now;

        // IMAP: drzewo folderów — podfoldery i inne katalogi (użytkownik pracuje też w nich)
        if (account.SourceType == MailSourceType.ImapSmtp)
            added += await SyncExtraFoldersAsync(account, connector, floor, ct);
        return added;
    }

    /// <summary>
    /// Dodatkowe foldery IMAP: stany wczytywane raz, nowe dopisywane do tej samej listy,
    /// więc ścieżka użyta ponownie w tym przebiegu nie jest śledzona drugi raz.
    /// Foldery o tym samym od-dniu pobierane są jednym żądaniem.
    /// </summary>
    private async Task<int> SyncExtraFoldersAsync(MailAccount account, IMailConnector connector, DateTime floor, CancellationToken ct)
    {
        // Extra folders reuse the floor computed in SyncAccountAsync, so a new path starts from
        // the same date as the standard folders.
        var paths = account.GetImapFolders();
        if (paths.Count == 0) return 0;
        var states = await db.SyncStates.Where(s => s.AccountId == account.Id && s.FolderKey.StartsWith("imap:")).ToListAsync(ct);

        // The local function creates a missing state on first use and adds it both to the context
        // and to the in-memory list. Later calls for the same path therefore find it, and no
        // second row is created.
        SyncState? StateFor(string path)
        {
            var st = states.FirstOrDefault(x => x.FolderKey == "imap:" + path);
            if (st == null) { st = new SyncState { AccountId = account.Id, FolderKey = "imap:" + path }; db.SyncStates.Add(st); states.Add(st); }
            return st;
        }

        int added = 0;
        // Each path's start date is its LastItemAt minus two days, or floor if that is later.
        // Paths that share a start date are fetched in one request, so all never-synced paths,
        // which land on floor, go together.
        foreach (var group in paths.GroupBy(p => Max(StateFor(p)!.LastItemAt?.AddDays(-2), floor)))
        {
            // An empty FolderKind list with explicit paths asks for only those paths, not the
            // standard folders.
            var raws = await connector.FetchAsync(account,
                new SyncRequest(group.Key, _o.Sync.MaxPerFolder, Array.Empty<FolderKind>(),
                    _o.Sync.MaxAttachmentMb * 1024L * 1024L, group.ToList()), ct);
            added += await StoreAsync(account, raws, ct);
            foreach (var path in group)
            {
                var st = StateFor(path)!;
                var mine = raws.Where(r => r.FolderPath == path).ToList();
                // A path that returned nothing keeps its watermark. A path never synced before
                // gets the current time instead, so its next run starts two days before now (but
                // not before floor) rather than at floor again.
                st.LastItemAt = mine.Count > 0 ? mine.Max(r => r.ReceivedAt) : (st.LastItemAt ?? DateTime.Now);
                st.LastRunAt = DateTime.Now;
            }
        }
        return added;
    }

    /// <summary>Zapisuje surowe wiadomości: deduplikacja, konwersacje, adresy, załączniki.</summary>
    public async Task<int> StoreAsync(MailAccount account, IReadOnlyList<RawMail> raws, CancellationToken ct)
    {
        // Holds the user's own addresses, which decide whether a message is outbound. The
        // account's own address is included.
        var me = new HashSet<string>(_o.Me.Emails.Select(e => e.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(account.Address)) me.Add(account.Address.ToLowerInvariant());
        var internalDomains = _o.Me.InternalDomains.Select(d => d.ToLowerInvariant()).ToList();
        var accDomain = AiWorker.Core.Analysis.TextUtil.EmailDomain(account.Address);
        // The account's own domain counts as internal unless it is a public mailbox provider. A
        // gmail.com account, for example, does not make every gmail.com sender internal.
        if (accDomain.Length > 0 && !PublicMailDomains.Contains(accDomain) && !internalDomains.Contains(accDomain)) internalDomains.Add(accDomain);

        var added = new List<MailMessage>();
        // Oldest first, so thread timestamps and contact LastContactAt build up in order, and the
        // earliest copy of a repeated Message-ID wins.
        foreach (var raw in raws.OrderBy(r => r.ReceivedAt))
        {
            // deduplikacja po (konto, SourceId), potem po Message-ID
            var exists = await db.Messages.AnyAsync(m => m.AccountId == account.Id && m.SourceId == raw.SourceId, ct);
            if (exists) continue;
            if (!string.IsNullOrEmpty(raw.InternetMessageId))
            {
                // The list of messages added in this batch is checked as well, because messages
                // added since the last save do not show up in the database query.
                var dupById = await db.Messages.AnyAsync(m => m.InternetMessageId == raw.InternetMessageId, ct)
                              || added.Any(m => m.InternetMessageId == raw.InternetMessageId);
                if (dupById) continue;       // ten sam e-mail, ale w innej skrzynce/kolekcji → tylko jeden wpis
            }

            // A message counts as outbound if it was sent from one of the user's addresses or was
            // found in sent items or drafts.
            bool outbound = me.Contains(raw.From.Email) || raw.Folder is FolderKind.SentItems or FolderKind.Drafts;
            string domain = TextUtil.EmailDomain(raw.From.Email);
            // Exchange DN senders have no usable domain, so they are treated as internal.
            bool isInternal = OutlookComConnector.IsExchangeDn(raw.From.Email) || IsInternal(domain, internalDomains);

            // tekst przycinany: BodyText do 100 000 znaków, podgląd do 300
            string body = raw.Body ?? "";
            var thread = await ResolveThreadAsync(raw, ct);
            // Outbound messages are forced to read, and only inbound mail from non-internal
            // domains is external. Drafts get Skipped, so they are never enqueued.
            var msg = new MailMessage
            {
                AccountId = account.Id,
                Thread = thread,
                SourceId = raw.SourceId,
                InternetMessageId = raw.InternetMessageId,
                InReplyTo = raw.InReplyTo,
                References = raw.References,
                Folder = raw.Folder,
                FolderPath = raw.FolderPath,
                Direction = outbound ? MessageDirection.Outbound : MessageDirection.Inbound,
                SenderEmail = raw.From.Email,
                SenderName = string.IsNullOrWhiteSpace(raw.From.Name) ? raw.From.Email : raw.From.Name,
                ToLine = string.Join("; ", raw.To.Select(a => a.ToString())),
                CcLine = string.Join("; ", raw.Cc.Select(a => a.ToString())),
                Subject = raw.Subject,
                BodyText = TextUtil.Truncate(body, 100_000),
                BodyPreview = TextUtil.Preview(TextUtil.StripQuoted(body), 300),
                SentAt = raw.SentAt, ReceivedAt = raw.ReceivedAt,
                IsRead = raw.IsRead || outbound, IsFlagged = raw.IsFlagged,
                OutlookImportance = raw.Importance,
                IsExternal = !outbound && !isInternal,
                HasAttachments = raw.Attachments.Count > 0,
                HasListUnsubscribe = raw.HasListUnsubscribe,
                ContentHash = TextUtil.Sha256(raw.Subject + "\n" + body),
                AnalysisStatus = raw.Folder == FolderKind.Drafts ? AnalysisStatus.Skipped : AnalysisStatus.Pending,
                CreatedAt = DateTime.Now,
            };

            // adresy
            var sender = await UpsertContactAsync(raw.From, internalDomains, ct);
            msg.Sender = sender;
            if (outbound) sender.MessagesSent++; else sender.MessagesReceived++;
            // Max keeps LastContactAt from moving backwards when an older message is stored after
            // a newer one.
            sender.LastContactAt = Max(sender.LastContactAt, msg.When);

            // Recipients with an empty address are skipped, and a repeated address within one list
            // yields a single recipient row.
            foreach (var (list, kind) in new[] { (raw.To, RecipientKind.To), (raw.Cc, RecipientKind.Cc) })
                foreach (var addr in list.Where(a => !string.IsNullOrEmpty(a.Email)).DistinctBy(a => a.Email))
                {
                    var c = await UpsertContactAsync(addr, internalDomains, ct);
                    // Only outbound mail counts toward a recipient's MessagesSent and
                    // LastContactAt. On inbound mail the recipients (usually the user) get no
                    // counters.
                    if (outbound) { c.MessagesSent++; c.LastContactAt = Max(c.LastContactAt, msg.When); }
                    msg.Recipients.Add(new MessageRecipient { Contact = c, Kind = kind });
                }

            // tekst załączników — przycinany do 200 000 znaków
            foreach (var att in raw.Attachments)
            {
                var (text, status) = extraction.TryExtract(att.Content, att.FileName, 200_000);
                // A null Content gives an empty hash and status "too-large", whatever the
                // extractor returned.
                msg.Attachments.Add(new AiWorker.Core.Domain.Attachment
                {
                    FileName = att.FileName, ContentType = att.ContentType, SizeBytes = att.Size,
                    Sha256 = att.Content == null ? "" : TextUtil.Sha256(att.Content),
                    ExtractedText = text, ExtractionStatus = att.Content == null ? "too-large" : status,
                });
            }

            thread.MessageCount++;
            // The default check covers threads loaded without a first date. New threads already
            // start at the message's ReceivedAt.
            if (thread.FirstMessageAt == default || msg.When < thread.FirstMessageAt) thread.FirstMessageAt = msg.When;
            if (msg.When > thread.LastMessageAt) thread.LastMessageAt = msg.When;
            if (outbound) thread.LastOutboundAt = Max(thread.LastOutboundAt, msg.When);
            else thread.LastInboundAt = Max(thread.LastInboundAt, msg.When);

            db.Messages.Add(msg);
            added.Add(msg);

            // co 50 wiadomości — żeby przy długiej synchronizacji DbContext nie puchł w pamięci
            if (added.Count % 50 == 0) await db.SaveChangesAsync(ct);
        }
        // The final save writes the remainder that the every-50 save missed. Enqueueing happens
        // after it, so every queued message is persisted.
        await db.SaveChangesAsync(ct);
        foreach (var m in added.Where(m => m.AnalysisStatus == AnalysisStatus.Pending)) queue.Enqueue(m.Id);
        return added.Count;
    }

    /// <summary>Łączenie w konwersację: po References/In-Reply-To, potem po kluczu konwersacji, potem po temacie w oknie 30 dni.</summary>
    private async Task<MailThread> ResolveThreadAsync(RawMail raw, CancellationToken ct)
    {
        // Every Message-ID the message replies to or references goes into one list, split on
        // whitespace.
        var refs = new List<string>();
        if (!string.IsNullOrEmpty(raw.InReplyTo)) refs.Add(raw.InReplyTo.Trim());
        if (!string.IsNullOrEmpty(raw.References)) refs.AddRange(raw.References.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        if (refs.Count > 0)
        {
            // This looks only at saved messages, so a parent still unsaved in the current batch is
            // not found and the key lookup below is used instead.
            long? tid = await db.Messages.Where(m => m.InternetMessageId != null && refs.Contains(m.InternetMessageId))
                                          .Select(m => (long?)m.ThreadId).FirstOrDefaultAsync(ct);
            // If any referenced Message-ID is found, that message's thread is returned at once.
            if (tid != null) return await db.Threads.FirstAsync(t => t.Id == tid, ct);
        }
        string subject = AiWorker.Core.Analysis.TextUtil.NormalizeSubject(raw.ConversationTopic ?? raw.Subject);
        // The key is "conv:" plus the conversation ID when there is one. Otherwise it is "subj:"
        // plus the folded, normalized subject (the conversation topic when present).
        string key = !string.IsNullOrEmpty(raw.ConversationId) ? "conv:" + raw.ConversationId : "subj:" + AiWorker.Core.Analysis.TextUtil.Fold(subject);
        // najpierw Local: wątek dodany w tym batchu bez SaveChanges nie wraca z zapytania do bazy
        var thread = db.Threads.Local.FirstOrDefault(t => t.ConversationKey == key)
                     ?? await db.Threads.FirstOrDefaultAsync(t => t.ConversationKey == key, ct);
        // konwersacje z Outlooka czasem mają świeży ConversationID przy tym samym temacie — łączymy po temacie w oknie 30 dni
        if (thread == null && key.StartsWith("conv:"))
        {
            string subjKey = "subj:" + AiWorker.Core.Analysis.TextUtil.Fold(subject);
            // The subject fallback covers 30 days. Example: for mail received on day 100, a
            // subject thread last active on day 75 matches, but one last active on day 65 does
            // not.
            thread = await db.Threads.FirstOrDefaultAsync(t => t.ConversationKey == subjKey && t.LastMessageAt > raw.ReceivedAt.AddDays(-30), ct);
        }
        if (thread == null)
        {
            // A new thread starts with the message's own time as both its first and last date.
            // StoreAsync then increments MessageCount.
            thread = new MailThread { ConversationKey = key, Subject = subject, FirstMessageAt = raw.ReceivedAt, LastMessageAt = raw.ReceivedAt };
            db.Threads.Add(thread);
        }
        return thread;
    }

    private async Task<Contact> UpsertContactAsync(MailAddress addr, List<string> internalDomains, CancellationToken ct)
    {
        // Addresses are lowercased for lookup. Every blank address maps to one shared placeholder
        // contact.
        var email = string.IsNullOrWhiteSpace(addr.Email) ? "(nieznany)" : addr.Email.ToLowerInvariant();
        // najpierw Local: kontakt dodany w tym przebiegu, jeszcze niezapisany, nie wraca z bazy
        var c = db.Contacts.Local.FirstOrDefault(x => x.Email == email)
                ?? await db.Contacts.FirstOrDefaultAsync(x => x.Email == email, ct);
        if (c == null)
        {
            string domain = TextUtil.EmailDomain(email);
            c = new Contact
            {
                Email = email,
                DisplayName = string.IsNullOrWhiteSpace(addr.Name) ? email : addr.Name.Trim('\'', '"', ' '),
                Domain = domain,
                IsInternal = OutlookComConnector.IsExchangeDn(email) || IsInternal(domain, internalDomains),
            };
            // The contact is only added to the context, and the Local lookup above finds it for
            // later messages in the same run.
            db.Contacts.Add(c);
        }
        else if (!string.IsNullOrWhiteSpace(addr.Name))
        {
            // Nadpisujemy tylko gdy zapisana nazwa jest równa adresowi albo wygląda na zepsutą —
            // kontakt z już poprawną nazwą zostaje nieruszony.
            if (c.DisplayName == c.Email || MailEncoding.LooksGarbled(c.DisplayName)) c.DisplayName = addr.Name;
        }
        return c;
    }

    private static bool IsInternal(string domain, List<string> internalDomains)
        => internalDomains.Any(d => domain == d || domain.EndsWith("." + d));

    /// <summary>
    /// A null a yields b. A tie also yields b.
    /// </summary>
    private static DateTime Max(DateTime? a, DateTime b) => a is { } x && x > b ? x : b;

    // -------------------------------------------------------------- kalendarz --

    public async Task SyncCalendarAsync(CancellationToken ct)
    {
        // Only the first registered calendar connector is used. With none registered, the calendar
        // pass does nothing.
        var connector = calendars.FirstOrDefault();
        if (connector == null) return;
        // The window is measured from the start of today: CalendarDaysBack days before it to
        // CalendarDaysAhead days after it.
        var from = DateTime.Today.AddDays(-_o.Sync.CalendarDaysBack);
        var to = DateTime.Today.AddDays(_o.Sync.CalendarDaysAhead);
        try
        {
            var items = await connector.GetEventsAsync(from, to, ct);
            var seen = new HashSet<string>();
            foreach (var it in items)
            {
                // The key is built from a prefix and the first 32 characters of the ExternalId
                // hash. The same ExternalId always maps to the same row.
                string key = "ol:" + TextUtil.Sha256(it.ExternalId)[..32];
                seen.Add(key);
                var ev = await db.Events.FirstOrDefaultAsync(e => e.DedupKey == key, ct);
                if (ev == null) { ev = new Core.Domain.CalendarEvent { DedupKey = key, Source = EventSource.Outlook }; db.Events.Add(ev); }
                // Every field is overwritten on each run, so an existing event always reflects the
                // connector's latest data, and it is marked confirmed.
                ev.Kind = EventKind.Meeting;
                ev.Title = it.Subject; ev.StartAt = it.Start; ev.EndAt = it.End; ev.AllDay = it.AllDay;
                ev.Location = it.Location; ev.Organizer = it.Organizer;
                ev.IsTeams = it.IsTeams;
                // An event counts as online if it is a Teams meeting or its location contains
                // "online" in any letter case.
                ev.IsOnline = it.IsTeams || (it.Location ?? "").Contains("online", StringComparison.OrdinalIgnoreCase);
                ev.JoinUrl = it.JoinUrl;
                ev.ExternalId = it.ExternalId; ev.IsCancelled = it.IsCancelled; ev.IsConfirmed = true;
                ev.Notes = TextUtil.Preview(it.Body ?? "", 400);
                ev.UpdatedAt = DateTime.Now;
            }
            // wydarzenia, które zniknęły z kalendarza, oznaczamy jako anulowane
            foreach (var ev in (await db.Events.Where(e => e.Source == EventSource.Outlook && e.StartAt >= from && e.StartAt <= to && !e.IsCancelled).ToListAsync(ct)).Where(e => !seen.Contains(e.DedupKey)))
                ev.IsCancelled = true;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are only logged as a warning. They are not rethrown and do not set
            // status.LastError.
            log.LogWarning(ex, "Synchronizacja kalendarza nie powiodła się");
        }
    }

    /// <summary>Domeny publiczne — nigdy nie dopisujemy ich do „własnych" niezależnie od loginu konta.</summary>
    private static readonly HashSet<string> PublicMailDomains = new(StringComparer.OrdinalIgnoreCase)
    { "gmail.com","googlemail.com","outlook.com","hotmail.com","live.com","yahoo.com","icloud.com","wp.pl","o2.pl","onet.pl","op.pl","interia.pl","poczta.fm","gazeta.pl","tlen.pl","vp.pl" };
}
