/*
 * Reads mail from an IMAP server into RawMail records, lists its folders for configuration, and
 * saves plain-text drafts to it. Every public operation opens its own connection through
 * ConnectAsync, which picks the TLS mode, applies the certificate policy and logs in, and then
 * disconnects at the end. TryGetSpecial finds the Sent, Drafts and Archive folders, and
 * FetchAsync, TestAsync, ListFoldersAsync and the drafts path all use it. FetchAsync turns each
 * downloaded message into a RawMail through Map.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Security;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

/// <summary>Krawacz IMAP (MailKit): folder odbioru + Wysłane. Potrafi też zapisać szkic.</summary>
public sealed class ImapConnector : IMailConnector, IDraftWriter
{
    private ILogger<ImapConnector> _log;

    /// <summary>
    /// The order of each name list is a ranking: when TryGetSpecial falls back to matching by name,
    /// an earlier entry wins over a later one.
    /// </summary>
    private static readonly string[] DraftNames = ["Drafts", "Draft", "Kopie robocze", "Wersje robocze", "Szkice", "Robocze", "Entwürfe", "Brouillons"];
    private static readonly string[] SentNames = ["Sent", "Sent Items", "Sent Messages", "Sent Mail", "Wysłane", "Wyslane", "Elementy wysłane", "Wysłane elementy"];
    private static readonly string[] ArchiveNames = ["Archive", "Archives", "Archiwum"];

    /// <summary>
    /// Runs once, before the first use of the type, so the encoding setup is in place before any
    /// message is parsed.
    /// </summary>
    static ImapConnector()
    {
        MailEncoding.EnsureRegistered();
    }

    public ImapConnector(ILogger<ImapConnector> log)
    {
        _log = log;
    }
    public MailSourceType SourceType => MailSourceType.Imap;

    /// <summary>
    /// Any exception, including cancellation, becomes a false result carrying the exception text,
    /// so callers never see a throw. On success the message lists Inbox plus whichever of Sent,
    /// Drafts and Archive were found.
    /// </summary>
    public async Task<(bool Ok, string Message)> TestAsync(MailAccount account, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var folders = new List<string> { client.Inbox.FullName };
            foreach (var f in new[] { SpecialFolder.Sent, SpecialFolder.Drafts, SpecialFolder.Archive })
            {
                var sf = TryGetSpecial(client, f); if (sf != null) folders.Add(sf.FullName);
            }
            await client.DisconnectAsync(true, ct);
            return (true, "IMAP OK. Foldery: " + string.Join(", ", folders));
        }
        catch (Exception ex) { return (false, "Błąd IMAP: " + ex.Message); }
    }

    /// <summary>Pobiera wiadomości z wybranych folderów od dnia przed <c>request.Since</c>,
    /// najnowsze najpierw, najwyżej <c>request.MaxPerFolder</c> na folder.</summary>
    public async Task<IReadOnlyList<RawMail>> FetchAsync(MailAccount account, SyncRequest request, CancellationToken ct)
    {
        // Every folder's messages go into this one list, in the order the folders are processed.
        var result = new List<RawMail>();
        using var client = await ConnectAsync(account, ct);
        // Folder paths already fetched. A folder asked for both by kind and by explicit path is
        // fetched only once, under the first kind that reached it.
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fk in request.Folders)
        {
            var folder = fk switch
            {
                FolderKind.Inbox => client.Inbox,
                FolderKind.Sent => TryGetSpecial(client, SpecialFolder.Sent),
                FolderKind.Drafts => TryGetSpecial(client, SpecialFolder.Drafts),
                FolderKind.Archive => ImapPresets.IsGmail(account.ImapHost) ? null : TryGetSpecial(client, SpecialFolder.Archive),
                _ => null
            };
            if (folder != null && done.Add(folder.FullName)) await FetchFolderAsync(folder, fk);
        }
        // Inne foldery wybrane w „Foldery do analizy”.
        foreach (var path in request.FolderPaths ?? Array.Empty<string>())
        {
            // Duplicate paths, and paths already covered by the standard kinds, are skipped.
            if (!done.Add(path)) continue;
            IMailFolder fd;
            try { fd = await client.GetFolderAsync(path, ct); }
            catch (Exception ex) when (ex is FolderNotFoundException or ImapCommandException)
            {
                _log.LogWarning("IMAP {Account}: folder {Folder} nie istnieje na serwerze – pomijam.", account.Name, path);
                continue;
            }
            // An explicitly chosen folder takes its kind from the server's attributes. Drafts is
            // checked first, then Sent, then Archive, and anything else is Custom.
            var kind = fd.Attributes.HasFlag(FolderAttributes.Drafts) ? FolderKind.Drafts
                : fd.Attributes.HasFlag(FolderAttributes.Sent) ? FolderKind.Sent
                : fd.Attributes.HasFlag(FolderAttributes.Archive) ? FolderKind.Archive
                : FolderKind.Custom;
            await FetchFolderAsync(fd, kind);
        }
        await client.DisconnectAsync(true, ct);
        return result;

        async Task FetchFolderAsync(IMailFolder folder, FolderKind kind)
        {
            try
            {
                await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                // The search starts at midnight of the day before request.Since. For example, a
                // Since of 14:00 on some day searches from 00:00 the previous day, which gives a
                // margin of at least one full day.
                var uids = await folder.SearchAsync(SearchQuery.DeliveredAfter(request.Since.Date.AddDays(-1)), ct);
                // Reversing the ascending UID list puts the newest messages first. With 200
                // matches and MaxPerFolder = 50, only the 50 highest UIDs are downloaded.
                foreach (var uid in uids.Reverse().Take(request.MaxPerFolder))
                {
                    var msg = await folder.GetMessageAsync(uid, ct);
                    // A second round trip per message reads the flags, which supply the read and
                    // flagged state. If no summary comes back, the flags count as None.
                    var summary = (await folder.FetchAsync(new[] { uid }, MessageSummaryItems.Flags, ct)).FirstOrDefault();
                    result.Add(Map(msg, uid, folder, kind, summary?.Flags ?? MessageFlags.None, request.MaxAttachmentBytes));
                }
                // The count logged is the number of matching UIDs, which can be larger than the
                // number downloaded.
                await folder.CloseAsync(false, ct);
                _log.LogInformation("IMAP {Account}: {Folder} – {Count} wiadomości", account.Name, folder.FullName, uids.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "IMAP: błąd folderu {Folder}", folder.FullName);
            }
        }
    }

    /// <summary>Lista folderów z serwera do wyboru w konfiguracji (z liczbą wiadomości).</summary>
    public async Task<IReadOnlyList<ImapFolderInfo>> ListFoldersAsync(MailAccount account, CancellationToken ct)
    {
        using var client = await ConnectAsync(account, ct);
        // Marks Inbox and the Drafts folder as standard, so the configuration can show them apart
        // from the others.
        var standard = new HashSet<string>(StringComparer.Ordinal) { client.Inbox.FullName };
        var drafts = TryGetSpecial(client, SpecialFolder.Drafts);
        if (drafts != null) standard.Add(drafts.FullName);

        var all = new List<MailKit.IMailFolder>();
        foreach (var ns in client.PersonalNamespaces)
            all.AddRange(await client.GetFoldersAsync(ns, StatusItems.Count, false, ct));
        // If the namespace listing did not include Inbox, it is added anyway.
        if (!all.Any(f => f.FullName == client.Inbox.FullName)) all.Insert(0, client.Inbox);

        var result = new List<ImapFolderInfo>();
        // Entries with the same FullName collapse into one. Inbox comes first, and the rest sort
        // by full path, ignoring case.
        foreach (var f in all.DistinctBy(f => f.FullName).OrderBy(f => f.FullName == client.Inbox.FullName ? 0 : 1).ThenBy(f => f.FullName, StringComparer.CurrentCultureIgnoreCase))
        {
            // Placeholder folders that cannot be opened are left out of the choice.
            if ((f.Attributes & (MailKit.FolderAttributes.NonExistent | MailKit.FolderAttributes.NoSelect)) != 0) continue;
            // Depth is the number of separators in the path, so "Projects/Client/Old" with '/' has
            // depth 2. A folder without a separator has depth 0.
            var depth = f.DirectorySeparator == '\0' ? 0 : f.FullName.Count(c => c == f.DirectorySeparator);
            // A negative Count means the server gave no count, and the list then shows null.
            result.Add(new ImapFolderInfo(f.FullName, f.Name, depth, f.Count < 0 ? null : f.Count, standard.Contains(f.FullName), NoteFor(f)));
        }
        await client.DisconnectAsync(true, ct);
        return result;
    }

    /// <summary>
    /// The first matching attribute wins, checked in the order Trash, Junk, Drafts, All. Folders
    /// with none of these get no note.
    /// </summary>
    private static string? NoteFor(MailKit.IMailFolder f)
    {
        var a = f.Attributes;
        if ((a & MailKit.FolderAttributes.Trash) != 0) return "kosz";
        if ((a & MailKit.FolderAttributes.Junk) != 0) return "spam serwera";
        if ((a & MailKit.FolderAttributes.Drafts) != 0) return "kopie robocze – nie są analizowane";
        if ((a & MailKit.FolderAttributes.All) != 0) return "cała skrzynka – dużo duplikatów, zwykle niepotrzebne";
        return null;
    }

    /// <summary>
    /// Errors, including a failure to find or create the drafts folder, come back as a false result
    /// with the message instead of being thrown.
    /// </summary>
    public async Task<(bool ok, string message)> CreateDraftAsync(MailAccount account, string to, string subject, string body, string? replyToSourceId, CancellationToken ct)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var drafts = await GetOrCreateDraftsAsync(client, ct);
            var msg = new MimeMessage();
            msg.From.Add(MailboxAddress.Parse(account.Address));
            // Recipients may be separated by ';' or ','. Entries that do not parse as an address
            // are dropped without notice, so a draft can end up with no recipients.
            foreach (var t in to.Split([';', ','], StringSplitOptions.RemoveEmptyEntries))
                if (MailboxAddress.TryParse(t.Trim(), out var a)) msg.To.Add(a);
            msg.Subject = subject;
            msg.Body = new TextPart("plain") { Text = body };
            // The folder must be open for writing before the append, and the Draft flag marks the
            // stored copy as a draft.
            await drafts.OpenAsync(FolderAccess.ReadWrite, ct);
            await drafts.AppendAsync(msg, MessageFlags.Draft, ct);
            await client.DisconnectAsync(true, ct);
            return (true, $"Szkic zapisano na serwerze IMAP w folderze „{drafts.FullName}”.");
        }
        catch (Exception ex) { return (false, "Nie udało się zapisać szkicu: " + ex.Message); }
    }

    private static async Task<ImapClient> ConnectAsync(MailAccount a, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(a.ImapHost)) throw new InvalidOperationException("Brak adresu serwera IMAP.");
        // Timeout is in milliseconds, so this is 60 seconds per operation.
        var client = new ImapClient { Timeout = 60_000 };

        // Weryfikację certyfikatu prowadzi ImapCertificatePolicy; zapamiętuje też opis ewentualnej niezgodności.
        client.CheckCertificateRevocation = a.CertificateMode == CertificateMode.Strict;
        string? mismatch = null;
        // The callback runs during the TLS handshake inside ConnectAsync. It can store a new
        // pinned thumbprint on the account object, and it keeps the policy's error text so the
        // catch below can report it.
        client.ServerCertificateValidationCallback = (_, cert, chain, errors) =>
        {
            var decision = ImapCertificatePolicy.Validate(a.CertificateMode, a.PinnedCertThumbprint, cert, chain, errors);
            if (decision.PinToStore is { } pin) a.PinnedCertThumbprint = pin;
            mismatch = decision.Error;
            return decision.Accept;
        };

        // With SSL on, port 993 uses TLS from the start and any other port upgrades with STARTTLS.
        // With SSL off, STARTTLS is used only if the server offers it.
        var security = a.UseSsl
            ? (a.ImapPort == 993 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls)
            : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable;
        try { await client.ConnectAsync(a.ImapHost, a.ImapPort, security, ct); }
        catch (MailKit.Security.SslHandshakeException ex)
        {
            // MailKit zgłasza niezgodność certyfikatu jako SslHandshakeException; chcemy własny, zrozumiały opis.
            client.Dispose();
            throw new InvalidOperationException(mismatch ?? ImapCertificatePolicy.Explain(ex, a.CertificateMode), ex);
        }

        // With no stored password, login is attempted with an empty secret.
        var secret = a.ProtectedPassword is null ? "" : SecretProtector.Unprotect(a.ProtectedPassword);
        // Gmail pokazuje hasło aplikacji z odstępami co cztery znaki; spacje nie są częścią hasła, więc je usuwamy.
        if (ImapPresets.IsGmail(a.ImapHost)) secret = secret.Replace(" ", "");
        // Logs in with Username when it is set, trimmed; otherwise it uses the account's Address.
        try { await client.AuthenticateAsync(string.IsNullOrWhiteSpace(a.Username) ? a.Address : a.Username.Trim(), secret, ct); }
        catch (MailKit.Security.AuthenticationException ex)
        {
            // Gmail nie przyjmuje zwykłego hasła – wymaga hasła aplikacji.
            client.Dispose();
            throw new InvalidOperationException(ImapPresets.IsGmail(a.ImapHost)
                ? "Gmail odrzucił logowanie. Gmail wymaga hasła aplikacji (nie zwykłego hasła): włącz weryfikację dwuetapową, utwórz hasło na stronie myaccount.google.com/apppasswords i wpisz je w polu Hasło. IMAP musi być włączony w ustawieniach Gmaila."
                : "Serwer odrzucił login lub hasło: " + ex.Message, ex);
        }
        // The caller owns the connected, logged-in client and must dispose it.
        return client;
    }

    /// <summary>
    /// Lookup order: the server's own special-use answer, then the first folder carrying the
    /// matching attribute, then a name match. Returns null when nothing fits, and swallows listing
    /// errors.
    /// </summary>
    internal static IMailFolder? TryGetSpecial(ImapClient client, SpecialFolder f)
    {
        // Gdy serwer deklaruje XLIST/SPECIAL-USE, pytamy go wprost.
        try { if ((client.Capabilities & (MailKit.Net.Imap.ImapCapabilities.SpecialUse | MailKit.Net.Imap.ImapCapabilities.XList)) != 0) { var sp = client.GetFolder(f); if (sp != null) return sp; } } catch { }

        // W przeciwnym razie szukamy po atrybutach, a potem po znanych nazwach.
        var (attr, names) = f switch
        {
            MailKit.SpecialFolder.Drafts => (MailKit.FolderAttributes.Drafts, DraftNames),
            MailKit.SpecialFolder.Sent => (MailKit.FolderAttributes.Sent, SentNames),
            MailKit.SpecialFolder.Archive => (MailKit.FolderAttributes.Archive, ArchiveNames),
            _ => (MailKit.FolderAttributes.None, Array.Empty<string>())
        };
        // Only Drafts, Sent and Archive have a lookup rule; any other special folder returns null.
        if (names.Length == 0) return null;
        List<IMailFolder> folders;
        try { folders = client.PersonalNamespaces.SelectMany(ns => client.GetFolders(ns)).ToList(); }
        catch { folders = []; }
        if (folders.Count == 0)
        {
            // Pusta lista – bierzemy podfoldery przestrzeni osobistej i skrzynki odbiorczej.
            try { folders = client.GetFolder(client.PersonalNamespaces[0]).GetSubfolders().Concat(client.Inbox.GetSubfolders()).ToList(); }
            catch { return null; }
        }
        // Folders that cannot be opened are removed before matching.
        folders = folders.Where(x => (x.Attributes & (MailKit.FolderAttributes.NonExistent | MailKit.FolderAttributes.NoSelect)) == 0).ToList();
        static int Depth(IMailFolder x) => x.DirectorySeparator == '\0' ? 0 : x.FullName.Count(c => c == x.DirectorySeparator);
        // Name matches rank by their position in the name list, then by the shallower path. For
        // example, "Sent" and "INBOX/Sent" with separator '/' have depths 0 and 1, so "Sent" is
        // chosen.
        return folders.FirstOrDefault(x => (x.Attributes & attr) != 0)
            ?? folders.Where(x => names.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                      .OrderBy(x => Array.FindIndex(names, n => string.Equals(n, x.Name, StringComparison.OrdinalIgnoreCase)))
                      .ThenBy(Depth)
                      .FirstOrDefault();
    }

    private static async Task<IMailFolder> GetOrCreateDraftsAsync(ImapClient client, CancellationToken ct)
    {
        var f = TryGetSpecial(client, SpecialFolder.Drafts);
        if (f != null) return f;
        // New folders are created under the first personal namespace.
        var root = client.GetFolder(client.PersonalNamespaces[0]);
        // Najpierw „Drafts” w korzeniu przestrzeni osobistej, a gdy serwer odmówi – pod skrzynką odbiorczą.
        try { return await root.CreateAsync("Drafts", isMessageFolder: true, ct); }
        catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
        {
            try { return await client.Inbox.CreateAsync("Drafts", isMessageFolder: true, ct); }
            catch (Exception ex2) when (ex2 is ImapCommandException or FolderNotFoundException)
            { throw new InvalidOperationException("Na serwerze nie ma folderu Kopie robocze, a serwer nie pozwolił go utworzyć: " + ex2.Message, ex2); }
        }
    }

    /// <summary>
    /// Builds the source-independent RawMail. Attachments over maxAttachment keep their name, type
    /// and size but carry no data.
    /// </summary>
    private static RawMail Map(MimeMessage m, UniqueId uid, IMailFolder folder, FolderKind kind, MessageFlags flags, long maxAttachment)
    {
        static List<MailAddress> Addr(InternetAddressList list) =>
            list.Mailboxes.Select(x => new MailAddress(x.Address.ToLowerInvariant(), x.Name ?? "")).ToList();

        // If there is no plain-text body, the HTML body is converted to text. If there is neither,
        // the body is empty.
        var body = m.TextBody ?? Core.Analysis.TextUtil.HtmlToText(m.HtmlBody ?? "");
        var atts = new List<RawAttachment>();
        foreach (var part in m.Attachments.OfType<MimePart>())
        {
            var name = part.FileName ?? "zalacznik";
            byte[]? data = null;
            using var ms = new MemoryStream();
            // The whole part is decoded into memory before its size is compared with the limit.
            part.Content?.DecodeTo(ms);
            if (ms.Length <= maxAttachment) data = ms.ToArray();
            atts.Add(new RawAttachment(name, part.ContentType.MimeType, ms.Length, data));
        }

        var from = m.From.Mailboxes.FirstOrDefault();
        // A missing Date header (MinValue) is replaced by the current local time. Both SentAt and
        // ReceivedAt take this value.
        var sent = m.Date == DateTimeOffset.MinValue ? DateTime.Now : m.Date.LocalDateTime;
        return new RawMail
        {
            SourceId = $"{folder.FullName}/{folder.UidValidity}/{uid.Id}",
            InternetMessageId = m.MessageId is null ? null : "<" + m.MessageId + ">",
            InReplyTo = m.InReplyTo is null ? null : "<" + m.InReplyTo + ">",
            References = string.Join(" ", m.References.Select(r => "<" + r + ">")),
            Folder = kind,
            FolderPath = folder.FullName,
            From = new MailAddress(from?.Address.ToLowerInvariant() ?? "", from?.Name ?? ""),
            To = Addr(m.To),
            Cc = Addr(m.Cc),
            Subject = m.Subject ?? "",
            Body = body,
            SentAt = sent,
            ReceivedAt = sent,
            IsRead = flags.HasFlag(MessageFlags.Seen),
            IsFlagged = flags.HasFlag(MessageFlags.Flagged),
            Importance = m.Importance == MessageImportance.High ? 2 : m.Importance == MessageImportance.Low ? 0 : 1,
            HasListUnsubscribe = m.Headers.Contains("List-Unsubscribe"),
            Attachments = atts
        };
    }

    /// <summary>
    /// Works like Addr inside Map: mailbox addresses are lowercased, a missing display name becomes
    /// "", and groups are flattened into their mailboxes.
    /// </summary>
    internal static List<AiWorker.Core.Abstractions.MailAddress> ToAddresses(MimeKit.InternetAddressList list)
        => list.Mailboxes.Select(x => new AiWorker.Core.Abstractions.MailAddress(x.Address.ToLowerInvariant(), x.Name ?? "")).ToList();
}
