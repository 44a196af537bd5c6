using System.IO;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using Microsoft.Win32;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Desktop Outlook (classic) driven through COM interop, pinned to one STA worker thread so the
/// apartment and proxy marshalling stay coherent. Works against any Outlook mailbox/profile the
/// operating user has configured — no account IDs are hard-coded.
/// </summary>
public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    private static readonly string[] SentNames = ["Sent Items", "Sent", "Elementy wysłane", "Wysłane", "Sent Messages"];
    private static readonly string[] ArchiveNames = ["Archive", "Archiwum", "Archives"];
    // Attachments that are never real content — Outlook images/embeds, not documents.
    private static readonly string[] SkipAttachmentExt = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".emz", ".wmz", ".ico"];

    /// <summary>Reduce a mail sender to a comparable SMTP address: a plain SMTP Address as is, otherwise the
    /// PR_SMTP_ADDRESS property, then the Exchange user's primary SMTP address, finally the raw Address.</summary>
    private static string ResolveSmtp(dynamic recipient)
    {
        // Address is an SMTP address for internet senders but an Exchange distinguished name for
        // Exchange users; an '@' is the cheap test for the first case.
        string raw = SafeGet(() => (string)recipient.Address) ?? "";
        if (raw.Contains('@')) return raw.ToLowerInvariant();
        string? smtp = SafeGet(() => (string)recipient.PropertyAccessor.GetProperty(PrSmtpAddress))
                       ?? SafeGet(() => (string)recipient.AddressEntry.GetExchangeUser().PrimarySmtpAddress);
        // When every lookup fails, the raw value is still lowercased so comparisons stay
        // case-insensitive.
        return (smtp ?? raw).ToLowerInvariant();
    }

    /// <summary>Read calendar appointments (CDO/MAPI) over a window, for commitment→calendar reconciliation.</summary>
    public Task<IReadOnlyList<RawCalendarItem>> GetEventsAsync(DateTime from, DateTime to, CancellationToken ct) => _sta.Run(() => ReadCalendarItems(from, to, ct));

    // Create a real draft in Outlook's Drafts — never send (write-without-send).
    public Task<(bool ok, string message)> CreateDraftAsync(MailAccount account, string to, string subject, string body,
        string? replyToSourceId, CancellationToken ct) => _sta.Run(() =>
    {
        dynamic? app = null; dynamic? ns = null; dynamic? defDrafts = null;
        dynamic? original = null; dynamic? item = null; dynamic? recips = null;
        try
        {
            EnsureProfile();
            app = App();
            ns = app.GetNamespace("MAPI");
            defDrafts = ns.GetDefaultFolder(OlFolderDrafts);     // validates that the drafts folder is reachable for this profile

            if (!string.IsNullOrWhiteSpace(replyToSourceId))      // thread the draft under the original
            {
                // An ID that no longer resolves falls back to a fresh message instead of failing
                // the draft.
                original = SafeGet(() => ns.GetItemFromID(replyToSourceId));
                // ReplyAll keeps the thread, but its prefilled recipients are overwritten with the
                // requested address.
                if (original != null) { item = original.ReplyAll(); item.To = to; }
                else { item = app.CreateItem(0); item.To = to; }
            }
            else { item = app.CreateItem(0); item.To = to; }

            item.Subject = subject;
            item.Body = body;                                     // plain, no auto-signature
            // Resolving before Save turns display names into address entries; unresolved names are
            // still saved rather than raising.
            recips = item.Recipients; recips.ResolveAll();
            item.Save();                                          // an unsent item is saved into Drafts
            return (true, "Zapisano w Outlooku → Szkice");
        }
        catch (Exception ex) { return (false, "Brak zapisu: " + ex.Message); }
        finally
        {
            // The release order runs from the item outward to the namespace, and entries that
            // are still null are skipped; the cached application stays usable.
            foreach (var o in new object?[] { original, recips, item, defDrafts, ns })
                Release(o);
        }
    });

    private static void EnsureProfile()
    {
        // Outlook must have at least one profile/mail account. Without it the first call
        // blocks in a modal "choose a profile" dialog that can't be answered remotely.
        if (OutlookProfileProbe.Probe().MailAccounts == 0)
            throw new InvalidOperationException("Outlook nie ma skonfigurowanego konta pocztowego.");
    }

    private dynamic App()
    {
        if (_app != null)
        {
            // Touching Version throws if the user closed Outlook, which drops the cached proxy so
            // a new instance is created.
            try { _ = _app.Version; return _app; }    // cheap wakeup: the cached instance may have been closed by the user
            catch { _app = null; }
        }
        var t = Type.GetTypeFromProgID("Outlook.Application")
                ?? throw new InvalidOperationException("Microsoft Outlook nie jest zainstalowany (brak ProgID Outlook.Application).");
        _app = Activator.CreateInstance(t)
               ?? throw new InvalidOperationException("Nie można uruchomić Outlooka.");
        return _app;
    }

    /// <summary>Read-only connectivity check: reach the running desktop Outlook and enumerate its stores.</summary>
    public Task<(bool Ok, string Detail)> CheckConnection() => _sta.Run(() =>
    {
        try
        {
            dynamic app = App();
            dynamic stores = app.GetNamespace("MAPI").Stores;
            var names = new List<string>();
            foreach (dynamic s in stores) names.Add((string)s.DisplayName);
            return (true, "Outlook OK. Magazyny: " + string.Join(", ", names));
        }
        catch (Exception ex) { _app = null; return (false, "Brak dostępu do Outlooka: " + ex.Message); }
    });

    // ----- helpers (run on the STA thread) -----

    private static T? SafeGet<T>(Func<T> f) { try { return f(); } catch { return default; } }

    /// <summary>
    /// Non-COM values and nulls are ignored, so callers can release optional objects without
    /// checks.
    /// </summary>
    private static void Release(object? o) { if (o is not null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o); }

    private static string MimeFromName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".txt" => "text/plain",
        ".ics" => "text/calendar",
        _ => "application/octet-stream",
    };

    public void Dispose() => _sta.Dispose();
}
