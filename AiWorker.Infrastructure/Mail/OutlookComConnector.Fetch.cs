/*
 * Collects raw Outlook mail by running all COM work inside the _sta.Run callback. It walks the
 * profile's stores and keeps those matching the account's store filter. For each requested folder
 * kind, ResolveFolders supplies folder objects and ReadFolder appends their mail to one shared
 * results list. Each folder is released after reading, whether or not the read failed.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
#endregion

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    public Task<IReadOnlyList<RawMail>> FetchAsync(MailAccount account, SyncRequest request, CancellationToken ct)
    {
        return _sta.Run<IReadOnlyList<RawMail>>(() =>
        {
            var results = new List<RawMail>();
            EnsureProfile();
            dynamic stores = App().GetNamespace("MAPI").Stores;
            foreach (var store in stores)
            {
                string storeName = (string)store.DisplayName;
                // A blank filter accepts every store; otherwise a case-insensitive substring match
                // is enough, so "work" keeps a store named "Work Mailbox".
                if (!string.IsNullOrWhiteSpace(account.OutlookStore)
                    && !storeName.Contains(account.OutlookStore!, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var kind in request.Folders)
                {
                    // Cancellation is checked once per folder kind and returns the mail collected
                    // so far instead of throwing.
                    if (ct.IsCancellationRequested) return results;
                    foreach (var folder in ResolveFolders(store, kind))
                    {
                        try
                        {
                            string? path = (string)folder.FolderPath;
                            ReadFolder(folder, kind, path, request, results, ct);
                        }
                        catch (Exception ex)
                        {
                            // A failing folder is logged and skipped, so the remaining folders and
                            // stores are still read.
                            _log.LogWarning(ex, "Błąd odczytu folderu {Kind} w magazynie {Store}", kind, storeName);
                        }
                        finally { Release(folder); }
                    }
                }
            }
            return results;
        });
    }

    private IEnumerable<dynamic> ResolveFolders(dynamic store, FolderKind kind)
    {
        var found = new List<dynamic>();
        // Only Inbox, Sent and Drafts have a default-folder index; Archive and other kinds go
        // straight to the name search.
        int? idx = kind switch
        {
            FolderKind.Inbox => OlFolderInbox,
            FolderKind.Sent => OlFolderSent,
            FolderKind.Drafts => OlFolderDrafts,
            _ => null
        };
        if (idx is not null)
        {
            // A default folder is returned alone; a COMException falls through to the name search.
            try { found.Add(store.GetDefaultFolder(idx.Value)); return found; } catch (COMException) { }
        }
        string[] names = kind switch
        {
            FolderKind.Sent => SentNames,
            FolderKind.Archive => ArchiveNames,
            FolderKind.Drafts => ["Drafts", "Kopie robocze"],
            _ => ["Inbox", "Skrzynka odbiorcza"]
        };
        try
        {
            dynamic root = store.GetRootFolder();
            // Only direct children of the root are compared; rejected folders are released here
            // because the caller releases only returned ones.
            foreach (dynamic f in root.Folders)
            {
                string name = f.Name;
                if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                    found.Add(f);
                else
                    Release(f);
            }
        }
        catch (COMException ex) { _log.LogDebug(ex, "Nie można odczytać folderów magazynu."); }
        return found;
    }
}
