using System.Text.RegularExpressions;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Classic (MAPI) Outlook connector for Exchange/Microsoft 365/internal on-prem Exchange accounts.
/// Drives the locally running Outlook instance over COM via late binding (C# dynamic) — no PIA to
/// add. All COM calls run on a dedicated STA thread. Slow/stuck discovery calls are abandoned after
/// a bounded wait and the STA thread is replaced.
/// </summary>
public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    private ILogger<OutlookComConnector> _log;
    private StaRunner _sta;
    private dynamic? _app;

    public OutlookComConnector(ILogger<OutlookComConnector> log)
    {
        _log = log;
        _sta = new StaRunner("Outlook-STA");
    }

    /// <summary>An Exchange directory (X.500) address — Outlook MAPI wants "/o=…", not an SMTP address.</summary>
    public static bool IsExchangeDn(string? address)
        => address?.TrimStart().StartsWith("/o=", StringComparison.OrdinalIgnoreCase) == true;

    // PR_TRANSPORT_MESSAGE_HEADERS (RFC 822 headers retained by Exchange MAPI).
    private const string PrHeaders = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
    // PR_INTERNET_MESSAGE_ID — the RFC 5322 Message-ID, set when the mail is submitted via Outlook/Exchange (not SMTP).
    private const string PrMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
    // PR_INTERNET_REFERENCES / PR_IN_REPLY_TO_ID — threading headers on received mail.
    private const string PrInReplyTo = "http://schemas.microsoft.com/mapi/proptag/0x1042001F";
    private const string PrReferences = "http://schemas.microsoft.com/mapi/proptag/0x1039001F";
    // PR_SMTP_ADDRESS — the real SMTP address behind an Exchange sender/recipient (PR_SENDER_EMAIL_ADDRESS is often an X.500 DN).
    private const string PrSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";
    // PR_SENDER_SMTP_ADDRESS — the real SMTP address behind the message's Sender (Exchange re-writes PR_SENDER_EMAIL_ADDRESS to an X.500 DN).
    private const string PrSenderSmtp = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
    // PR_SENT_REPRESENTING_SMTP_ADDRESS — the real SMTP address behind the From (PR_SENT_REPRESENTING_EMAIL_ADDRESS is an X.500 DN on Exchange).
    private const string PrSentRepresentingSmtp = "http://schemas.microsoft.com/mapi/proptag/0x5D02001F";
    private const int OlFolderInbox = 6, OlFolderSent = 5, OlFolderDrafts = 16, OlFolderCalendar = 9;
    private const int OlMail = 43;

    [GeneratedRegex("https://teams\\.microsoft\\.com/l/meetup-join/[^\\s\"<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex TeamsUrl();

    public MailSourceType SourceType => MailSourceType.Outlook;

    /// <summary>Connectivity test for the wizard "Test połączenia" button — live Outlook over MAPI.</summary>
    private Task<(bool ok, string message)> TestComAsync(MailAccount account, CancellationToken ct)
    {
        // Unlike DiscoverAsync, this test has no timeout, so a hung Outlook blocks the returned
        // task.
        return _sta.Run(() =>
        {
            dynamic app = App();
            var ns = app.GetNamespace("MAPI");
            string address = ns.CurrentUser?.Address ?? "?";
            string version = app.Version;
            return (true, $"Połączono z Outlookiem {version} – {address}");
        });
    }

    /// <summary>Detects a locally installed Outlook (classic) and lists its configured mail accounts and stores. Runs on the dedicated STA thread with a hard 30 s ceiling — if Outlook hangs (e.g. on a modal dialog) the wait gives up instead of blocking the caller.</summary>
    public async Task<OutlookDiscovery> DiscoverAsync()
    {
        var probe = OutlookProfileProbe.Probe();
        if (!probe.Installed)
        {
            return new OutlookDiscovery(false, "Microsoft Outlook nie jest zainstalowany.", null, null, Array.Empty<OutlookAccountInfo>(), Array.Empty<string>());
        }

        // The profile probe reads local data without starting Outlook, so with zero accounts no
        // COM call or 30 s wait happens.
        if (probe.MailAccounts == 0)
        {
            // No mail account in the profile: fail fast with a profile-creation message instead of probing over COM.
            return new OutlookDiscovery(false, "Outlook jest zainstalowany, ale nie ma skonfigurowanego konta pocztowego. Uruchom Outlooka, dodaj konto i kliknij „Sprawdź ponownie”.", null, probe.Version, Array.Empty<OutlookAccountInfo>(), Array.Empty<string>());
        }

        // Discovery runs through the STA runner because Outlook COM objects need a single-threaded
        // apartment.
        var work = _sta.Run<OutlookDiscovery>(() =>
        {
            try
            {
                dynamic app = App();
                var ns = app.GetNamespace("MAPI");
                var accounts = new List<OutlookAccountInfo>();
                foreach (dynamic account in ns.Accounts)
                {
                    try
                    {
                        // SmtpAddress and DeliveryStore can fail per account; SafeGet turns that
                        // into an empty string so one odd account does not abort the listing.
                        string smtp = SafeGet<string>(() => (string)account.SmtpAddress) ?? "";
                        string store = SafeGet<string>(() => (string)account.DeliveryStore.DisplayName) ?? "";
                        // The SMTP address is lowercased so later matching against addresses
                        // ignores case.
                        accounts.Add(new OutlookAccountInfo((string)account.DisplayName, smtp.ToLowerInvariant(), store));
                    }
                    finally { Release(account); }
                }

                // Stores = mailbox root folders (PST/OST files, secondary mailboxes).
                var stores = new List<string>();
                foreach (dynamic store in ns.Stores)
                {
                    try { stores.Add((string)store.DisplayName); }
                    finally { Release(store); }
                }

                // CurrentUser and Version may come back null; unlike failures above, this still
                // reports success.
                string currentUser = SafeGet<string>(() => (string)ns.CurrentUser.Name);
                string version = SafeGet<string>(() => (string)app.Version);
                return new OutlookDiscovery(true, null, currentUser, version, accounts, stores);
            }
            catch (Exception ex)
            {
                // Any COM failure drops the cached application so the next call reconnects instead
                // of reusing a dead reference.
                _app = null;
                return new OutlookDiscovery(false, ex.Message, null, null, Array.Empty<OutlookAccountInfo>(), Array.Empty<string>());
            }
        });

        // The 30 s ceiling only stops the wait; the STA work item keeps running and is not
        // cancelled, so a late result from work is simply dropped.
        var finished = await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(30)));
        // Task.WhenAny returns the task that finished first, so a reference check tells the
        // discovery result apart from the delay.
        if (ReferenceEquals(finished, work))
        {
            // Awaiting again does not block here: work has already completed, and the inner catch
            // means it yields a failed discovery rather than throwing for COM errors.
            return await work;
        }

        _log.LogWarning("Outlook nie odpowiedział w ciągu 30 s.");   // abandon the stuck STA thread and start a fresh one for later calls.
        // The old StaRunner is replaced, not disposed, so calls made after a timeout never queue
        // behind the stuck COM call.
        _sta = new StaRunner("Outlook-STA");
        // Clearing the cached application makes the next App() call bind afresh on the new thread,
        // because a COM object belongs to the STA that created it.
        _app = null;
        return new OutlookDiscovery(false, "Outlook nie odpowiada – sprawdź, czy nie wyświetla okna dialogowego, i kliknij „Sprawdź ponownie”.", null, probe.Version, Array.Empty<OutlookAccountInfo>(), Array.Empty<string>());
    }

}
