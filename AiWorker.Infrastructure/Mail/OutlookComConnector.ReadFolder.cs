/*
 * Reads one Outlook folder into the shared result list, newest first and only from the requested
 * start time onward. Items are sorted by date, filtered with a DASL query, then walked with
 * GetFirst/GetNext until MaxPerFolder items are taken or cancellation is requested. Each accepted
 * item is mapped to a RawMail, and every COM object is released as soon as it is done with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    private void ReadFolder(dynamic folder, FolderKind kind, string path,
                            SyncRequest req, List<RawMail> result, CancellationToken ct)
    {
            dynamic items = folder.Items;
            // Calendar folders use last-modification time, matching the DAV:getlastmodified
            // property in the filter below.
            string dateDasl = kind == FolderKind.Calendar ? "[LastModificationTime]" : "[ReceivedTime]";
            items.Sort(dateDasl, true); // malejąco → wczesne przerwanie okna

            // Seconds are dropped, so the bound rounds down and items up to 59 seconds earlier
            // still pass the >= filter.
            string since = req.Since.ToUniversalTime()
                               .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string restrict = kind == FolderKind.Calendar
                ? "DAV:getlastmodified"
                : "urn:schemas:httpmail:datereceived";
            dynamic filtered = items.Restrict($"@SQL=\"{restrict}\" >= '{since}'");

            dynamic? item = filtered.GetFirst();
            int taken = 0;
            // Only mapped items count, so skipped classes and failed items don't use up
            // MaxPerFolder.
            while (item != null && taken < req.MaxPerFolder && !ct.IsCancellationRequested)
            {
                try
                {
                    // olMail lub któryś z wariantów meetingu (53–57)
                    var cls = (int)item.Class;
                    if (cls == OlMail || (cls >= 53 && cls <= 57))
                    {
                        result.Add(Map(item, kind, path, req.MaxAttachmentBytes));
                        taken++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing item is skipped and the loop moves on.
                    _log.LogDebug(ex, "Pominięto element w {Path}", path);
                }
                finally
                {
                    // Runs whether the item was mapped, skipped or threw.
                    Release(item);
                }
                item = filtered.GetNext();
            }
            // The item fetched after the limit or cancellation is released too.
            Release(item);
            Release(filtered);
            Release(items);
            _log.LogInformation("Outlook: {Path} – pobrano {Count} wiadomości", path, taken);
        }
}
