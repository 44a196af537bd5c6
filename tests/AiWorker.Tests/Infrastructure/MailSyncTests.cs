/*
 * Integration tests that run mail sync, draft saving, certificate checks and account deletion
 * against a live IMAP server, whose host, port and credentials come from environment variables.
 * Each test builds its own service provider over a new temporary data directory, with database
 * encryption and the vector store switched off. It then creates the IMAP account through
 * AdminService before calling the service under test. Mail is put on the server, or read back from
 * it, by a separate MailKit client opened in ImapAsync. The assertions therefore see the server's
 * own state and not only the application's copy of it.
 */
using System.Text;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;

namespace AiWorker.Tests.Infrastructure;

/// <summary>
/// Mail against the Dovecot that .ci/start-dovecot.sh runs on 127.0.0.1; each test logs in as "user@tag"
/// into a new mailbox of its own. One collection: a sync run already going makes SyncAllAsync return 0.
/// </summary>
[Collection("dovecot")]
public class MailSyncTests
{
    /// <summary>
    /// An unset or empty variable falls back to the default, so a blank variable in CI counts as
    /// unset.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    private static readonly string Host = Env("AIWORKER_DOVECOT_HOST", "127.0.0.1");
    /// <summary>
    /// int.Parse runs in the static initializer, so a non-numeric port variable makes the type
    /// initializer throw and fails every test in the class.
    /// </summary>
    private static readonly int Port = int.Parse(Env("AIWORKER_DOVECOT_PORT", "10143"));
    private static readonly string User = Env("AIWORKER_DOVECOT_USER", "aiworker");
    private static readonly string Password = Env("AIWORKER_DOVECOT_PASSWORD", "aiworker-test");
    /// <summary>
    /// Me is the account's own address and ends up as a recipient of the inbound mail; Jan is the
    /// outside correspondent on both messages.
    /// </summary>
    private const string Me = "aiworker@urzad.test", Jan = "jan.kowalski@firma.test";

    /// <summary>
    /// Stores an inbound mail with a PDF and a DOCX attachment and a reply in the Sent folder, then
    /// syncs. It checks charset decoding, attachment text extraction, threading, recipients,
    /// account state and the analysis queue, and expects a second sync to find nothing new.
    /// </summary>
    [Fact]
    public async Task Sync_stores_mail_with_attachment_text_and_thread_once()
    {
        MailEncoding.EnsureRegistered();
        var login = NewLogin();
        // The inbound mail and the reply use two different legacy charsets, so the Polish text
        // checks below only pass if each body is decoded by its own declared charset.
        var inbound = Mime(Jan, Me, "Umowa - prośba o podpis", "iso-8859-2", "Dzień dobry, proszę o podpisanie umowy do piątku.", "umowa-1@firma.test");
        var parts = (Multipart)inbound.Body!;
        parts.Add(Attachment("faktura.pdf", "application/pdf", TestFiles.Pdf("Faktura 2024/17 do zaplaty")));
        parts.Add(Attachment("umowa.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", TestFiles.Docx("Umowa o dzieło nr 5")));
        var reply = Mime(Me, Jan, "Re: Umowa - prośba o podpis", "windows-1250", "Podpiszę w czwartek, pozdrawiam.", "umowa-2@urzad.test");
        // InReplyTo carries the inbound mail's Message-ID, and the thread check below expects the
        // reply to land in the same thread as that mail.
        reply.InReplyTo = "umowa-1@firma.test";
        await ImapAsync(login, async c =>
        {
            await c.Inbox.AppendAsync(inbound);
            // The reply is stored as Seen in the server's Sent folder, and the sync is expected to
            // read it back as an Outbound message.
            await c.GetFolder(SpecialFolder.Sent)!.AppendAsync(reply, MessageFlags.Seen);
            return 0;
        });

        await using var sp = await HostAsync();
        using var scope = sp.CreateScope();
        // The password is passed apart from the account; the later check that ProtectedPassword
        // differs from it shows that it is not stored as given.
        await scope.ServiceProvider.GetRequiredService<AdminService>().SaveAccountAsync(Account(CertificateMode.AcceptAny, login), Password);
        // The count is the number of new messages stored: the inbound mail and the sent reply.
        Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<MailSyncService>().SyncAllAsync(default));

        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        // Ordering by Direction is relied on to put the inbound message first and the outbound
        // reply second in the deconstruction below.
        var msgs = await db.Messages.Include(m => m.Attachments).OrderBy(m => m.Direction).ToListAsync();
        var (got, sent) = (msgs[0], msgs[1]);
        Assert.Equal(("Umowa - prośba o podpis", MessageDirection.Inbound), (got.Subject, got.Direction));
        Assert.Contains("do piątku", got.BodyText);
        Assert.Contains("Faktura 2024/17", got.Attachments.Single(a => a.FileName == "faktura.pdf").ExtractedText);
        Assert.Contains("Umowa o dzieło", got.Attachments.Single(a => a.FileName == "umowa.docx").ExtractedText);
        Assert.Equal((MessageDirection.Outbound, got.ThreadId), (sent.Direction, sent.ThreadId));
        Assert.Contains("Podpiszę w czwartek", sent.BodyText);
        // The account's own address is recorded, through a Contact row, as a recipient of the
        // inbound mail.
        Assert.True(await db.Recipients.AnyAsync(r => r.MessageId == got.Id && r.Contact!.Email == Me));

        var imap = await db.Accounts.SingleAsync(a => a.SourceType == MailSourceType.Imap);
        Assert.Null(imap.LastSyncError);
        Assert.NotEqual(Password, imap.ProtectedPassword);
        // Under AcceptAny the first successful connection pins the server certificate as a
        // 64-character thumbprint.
        Assert.Equal(64, imap.PinnedCertThumbprint?.Length);
        // The default Outlook account fails on its own; the IMAP account above still synced.
        if (!OperatingSystem.IsWindows())
            Assert.Contains("Outlook nie jest dostępny", (await db.Accounts.SingleAsync(a => a.SourceType == MailSourceType.Outlook)).LastSyncError);
        // The status object, read from the root provider, also records this run's count of new
        // messages.
        Assert.Equal(2, sp.GetRequiredService<SyncStatus>().LastNewMessages);
        // TryRead takes only the head of the queue; it must be one of the two stored message ids,
        // waiting for analysis.
        Assert.True(sp.GetRequiredService<AnalysisQueue>().Reader.TryRead(out var queued) && msgs.Any(m => m.Id == queued));

        using var again = sp.CreateScope();
        // A new scope and a second run find both messages already stored, so nothing new is
        // counted.
        Assert.Equal(0, await again.ServiceProvider.GetRequiredService<MailSyncService>().SyncAllAsync(default));
    }

    /// <summary>
    /// Saves a draft through DraftService after the default account is disabled. It then reads the
    /// Drafts folder directly on the server and expects the saved message to carry the Draft flag.
    /// </summary>
    [Fact]
    public async Task Draft_is_appended_to_Drafts_with_the_draft_flag()
    {
        var login = NewLogin();
        await using var sp = await HostAsync();
        using var scope = sp.CreateScope();
        var admin = scope.ServiceProvider.GetRequiredService<AdminService>();
        // As the wizard does for an IMAP setup: the default Outlook account is switched off.
        var outlook = (await admin.AccountsAsync()).Single(a => a.SourceType == MailSourceType.Outlook);
        outlook.Enabled = false;
        await admin.SaveAccountAsync(outlook);
        await admin.SaveAccountAsync(Account(CertificateMode.AcceptAny, login), Password);

        // SaveDraftAsync returns a success flag and a message; the message becomes the assertion
        // text if the save fails.
        var (ok, message) = await scope.ServiceProvider.GetRequiredService<DraftService>()
            .SaveDraftAsync(null, Jan, "Re: Umowa", "Dzień dobry, umowę podpiszę jutro.", null, null, default);

        Assert.True(ok, message);
        var flags = await ImapAsync(login, async c =>
        {
            var drafts = c.GetFolder(SpecialFolder.Drafts)!;
            await drafts.OpenAsync(FolderAccess.ReadOnly);
            // Single() throws unless exactly one message matches the subject, which holds because
            // the per-test mailbox starts empty.
            return (await drafts.FetchAsync(await drafts.SearchAsync(SearchQuery.SubjectContains("Re: Umowa")), MessageSummaryItems.Flags)).Single().Flags;
        });
        Assert.True(flags!.Value.HasFlag(MessageFlags.Draft));
    }

    /// <summary>
    /// Walks one account through certificate handling against the test server's self-signed
    /// certificate. Standard mode rejects it, AcceptAny accepts it and pins it, a pin that does not
    /// match is refused, and resetting the pin lets the connection succeed again.
    /// </summary>
    [Fact]
    public async Task Certificate_modes_and_pin_decide_the_connection()
    {
        await using var sp = await HostAsync();
        using var scope = sp.CreateScope();
        var admin = scope.ServiceProvider.GetRequiredService<AdminService>();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        var account = Account(CertificateMode.Standard);
        // Unlike the accounts in the other tests, this one connects with UseSsl on.
        account.UseSsl = true;
        await admin.SaveAccountAsync(account, Password);
        var id = (await db.Accounts.SingleAsync(a => a.SourceType == MailSourceType.Imap)).Id;

        var standard = await admin.TestAccountAsync(id, default);
        Assert.False(standard.Ok);
        Assert.Contains("samopodpisany", standard.Message);

        account = await db.Accounts.SingleAsync(a => a.Id == id);
        account.CertificateMode = CertificateMode.AcceptAny;
        // The account is saved this time without a password, and the next test connection still
        // logs in, so the stored password is kept.
        await admin.SaveAccountAsync(account);
        var first = await admin.TestAccountAsync(id, default);
        Assert.True(first.Ok, first.Message);
        Assert.Contains("Zapamiętano certyfikat", first.Message);

        // Overwriting the pin with a value the server's certificate cannot match makes the next
        // test report a changed certificate; it is saved straight through the DbContext.
        account.PinnedCertThumbprint = new string('A', 64);
        await db.SaveChangesAsync();
        var changed = await admin.TestAccountAsync(id, default);
        Assert.False(changed.Ok);
        Assert.Contains("zmienił się", changed.Message);

        // Once the pin is reset, the next test connection succeeds and the server certificate is
        // accepted afresh.
        await admin.ResetCertificatePinAsync(id, default);
        Assert.True((await admin.TestAccountAsync(id, default)).Ok);
    }

    /// <summary>
    /// A rejected login leaves an error on the account and no LastSyncAt, so a failed run does not
    /// count as a sync.
    /// </summary>
    [Fact]
    public async Task Wrong_password_sets_the_account_error()
    {
        await using var sp = await HostAsync();
        using var scope = sp.CreateScope();
        // Any password other than the server's configured one is rejected at login.
        await scope.ServiceProvider.GetRequiredService<AdminService>().SaveAccountAsync(Account(CertificateMode.AcceptAny), "niepoprawne");

        await scope.ServiceProvider.GetRequiredService<MailSyncService>().SyncAllAsync(default);

        var imap = await scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>().Accounts.SingleAsync(a => a.SourceType == MailSourceType.Imap);
        Assert.Contains("Serwer odrzucił login lub hasło", imap.LastSyncError);
        Assert.Null(imap.LastSyncAt);
    }

    /// <summary>
    /// Stores one message with an attachment straight through StoreAsync, then deletes the account
    /// from a new scope. It expects the message, the attachment and the account to be gone, while
    /// the seeded default account remains.
    /// </summary>
    [Fact]
    public async Task Deleting_an_account_removes_its_messages()
    {
        await using var sp = await HostAsync();
        using var scope = sp.CreateScope();
        var admin = scope.ServiceProvider.GetRequiredService<AdminService>();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        // No password is saved; StoreAsync takes already-built RawMail items, so this test never
        // contacts the server.
        await admin.SaveAccountAsync(Account(CertificateMode.Standard));
        var account = await db.Accounts.SingleAsync(a => a.SourceType == MailSourceType.Imap);
        await scope.ServiceProvider.GetRequiredService<MailSyncService>().StoreAsync(account, [new RawMail
        {
            SourceId = "INBOX/1/1", InternetMessageId = "<x1@firma.test>", From = new MailAddress(Jan, "Jan"), Subject = "Pismo",
            Body = "Treść", SentAt = DateTime.Now, ReceivedAt = DateTime.Now,
            Attachments = [new RawAttachment("a.txt", "text/plain", 3, "abc"u8.ToArray())],
        }], default);

        // A fresh scope gives the deletion a new DbContext that has not tracked the rows stored
        // above.
        using var settings = sp.CreateScope();
        // DeleteAccountAsync returns the number of messages it removed, here the single stored
        // one.
        Assert.Equal(1, await settings.ServiceProvider.GetRequiredService<AdminService>().DeleteAccountAsync(account.Id, default));
        db = settings.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        Assert.False(await db.Messages.AnyAsync() || await db.Attachments.AnyAsync() || await db.Accounts.AnyAsync(a => a.Id == account.Id));
        Assert.True(await db.Accounts.AnyAsync());
    }

    /// <summary>
    /// Takes 12 characters of a GUID in N format (hex digits, no dashes), so each call yields a
    /// login the server has not seen before.
    /// </summary>
    private static string NewLogin() => User + "@" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Builds an unsaved IMAP account for the configured server with SSL off; without a login
    /// argument it gets a new one and so an empty mailbox.
    /// </summary>
    private static MailAccount Account(CertificateMode mode, string? login = null) => new()
    {
        Name = "Dovecot", Address = Me, SourceType = MailSourceType.Imap, ImapHost = Host, ImapPort = Port,
        UseSsl = false, Username = login ?? NewLogin(), CertificateMode = mode, Enabled = true,
    };

    /// <summary>
    /// Each call builds a separate provider over a new temporary directory, so tests share no
    /// database; the database is initialised before the provider is returned.
    /// </summary>
    private static async Task<ServiceProvider> HostAsync()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AiWorker:DataDirectory"] = Directory.CreateTempSubdirectory("aiw-mail-").FullName,
            ["AiWorker:Database:Encrypt"] = "false",
            ["AiWorker:Qdrant:Enabled"] = "false",
        }).Build();
        var sp = new ServiceCollection().AddLogging().AddAiWorkerInfrastructure(config).BuildServiceProvider();
        await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
        return sp;
    }

    /// <summary>
    /// Encodes both the Subject header and the plain-text body in the given charset, and wraps the
    /// body in multipart/mixed so attachments can be added later by casting Body to Multipart.
    /// </summary>
    private static MimeMessage Mime(string from, string to, string subject, string charset, string text, string id)
    {
        var m = new MimeMessage { MessageId = id, Date = DateTimeOffset.Now };
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse(to));
        m.Headers.Replace(HeaderId.Subject, Encoding.GetEncoding(charset), subject);
        var body = new TextPart("plain");
        body.SetText(charset, text);
        m.Body = new Multipart("mixed") { body };
        return m;
    }

    private static MimePart Attachment(string name, string type, byte[] data) => new(type)
    {
        FileName = name, Content = new MimeContent(new MemoryStream(data)), ContentTransferEncoding = ContentEncoding.Base64,
    };

    /// <summary>
    /// Connects with STARTTLS and accepts any server certificate, so this helper works against the
    /// self-signed server whatever certificate mode the account under test uses; work's result is
    /// returned after a clean disconnect.
    /// </summary>
    private static async Task<T> ImapAsync<T>(string login, Func<ImapClient, Task<T>> work)
    {
        using var c = new ImapClient { ServerCertificateValidationCallback = (_, _, _, _) => true };
        await c.ConnectAsync(Host, Port, MailKit.Security.SecureSocketOptions.StartTls);
        await c.AuthenticateAsync(login, Password);
        var result = await work(c);
        await c.DisconnectAsync(true);
        return result;
    }
}
