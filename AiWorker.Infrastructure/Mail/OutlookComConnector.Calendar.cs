/*
 * Reads the Outlook calendar appointments that overlap a time window, using late-bound COM calls,
 * and turns each one into a RawCalendarItem. It opens the default calendar folder, expands
 * recurring meetings, filters with a Restrict query, then walks the matches with GetFirst and
 * GetNext, releasing each COM object after use.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    private IReadOnlyList<RawCalendarItem> ReadCalendarItems(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        dynamic cur;
        List<RawCalendarItem> result = new List<RawCalendarItem>();
        EnsureProfile();
        dynamic ns = App().GetNamespace("MAPI");
        dynamic folder = ns.GetDefaultFolder(OlFolderCalendar);
        dynamic items = folder.Items;
        // Outlook expands recurring series into separate occurrences only when IncludeRecurrences
        // is set and the collection is sorted by Start before Restrict is called.
        items.IncludeRecurrences = true;
        items.Sort("[Start]");
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Keeps items that start no later than the window end and end no earlier than the window
        // start. The dates are written in the current culture's general short pattern, which drops
        // seconds.
        dynamic restricted = items.Restrict($"[Start] <= '{to.ToString("g", culture)}' AND [End] >= '{from.ToString("g", culture)}'");
        cur = restricted.GetFirst();
        int i = 0;
        // The loop stops when the items run out, after 2000 items, or on cancellation.
        while (cur != null && i++ < 2000 && !ct.IsCancellationRequested)
        {
            try
            {
                string body = SafeGet<string>(() => cur.Body) ?? "";
                DateTime localStart = (DateTime)cur.Start;
                Match teamsMatch = TeamsUrl().Match(body);
                int status = SafeGet<int?>(() => cur.MeetingStatus) ?? 0;
                // Adding the start time, to the minute, to the id gives each occurrence of one
                // recurring series its own ExternalId. The random GUID fallback changes on every
                // read.
                string raw = SafeGet<string>(() => cur.GlobalAppointmentID) ?? SafeGet<string>(() => cur.EntryID) ?? Guid.NewGuid().ToString();
                result.Add(new RawCalendarItem(
                    ExternalId: $"{raw}:{localStart:yyyyMMddHHmm}",
                    Subject: SafeGet<string>(() => cur.Subject) ?? "(bez tytułu)",
                    Start: localStart,
                    End: cur.End,
                    AllDay: SafeGet<bool?>(() => cur.AllDayEvent) ?? false,
                    Location: SafeGet<string>(() => cur.Location),
                    Organizer: SafeGet<string>(() => cur.Organizer),
                    Body: TextUtil.Truncate(body, 4000),
                    // 5 = meeting canceled, 7 = meeting received and canceled
                    IsCancelled: status == 5 || status == 7,
                    IsTeams: teamsMatch.Success || (SafeGet<string>(() => cur.Location) ?? "").Contains("Teams", StringComparison.OrdinalIgnoreCase),
                    JoinUrl: teamsMatch.Success ? teamsMatch.Value : null));
            }
            catch
            {
                // An item whose property cannot be read is skipped.
            }
            finally
            {
                Release(cur);
            }

            cur = restricted.GetNext();
        }

        // The item fetched after the limit or cancellation is released too.
        Release(cur);
        // The COM objects are released in the reverse order from the one in which they were
        // obtained.
        Release(restricted);
        Release(items);
        Release(folder);
        Release(ns);
        return result;
    }
}
