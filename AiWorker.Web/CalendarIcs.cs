/*
 * Builds the iCalendar text by writing every property through Line, which adds the CRLF ending and
 * folds long lines. Free text passes through Escape first. A fixed VCALENDAR header and footer
 * wrap one VEVENT per item, in the order the items come. Only DTSTAMP is converted to UTC; start
 * and end keep their local clock time with no zone suffix.
 */
using System.Text;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web;

/// <summary>
/// Wspólny kalendarz jako iCalendar (RFC 5545) do subskrypcji w Outlooku
/// (GET /api/calendar.ics). Czasy lokalne bez strefy („floating”), całodniowe jako daty.
/// </summary>
public static class CalendarIcs
{
    public static string Build(IEnumerable<CalendarItemVm> items, DateTime now)
    {
        var sb = new StringBuilder();
        Line(sb, "BEGIN:VCALENDAR");
        Line(sb, "VERSION:2.0");
        Line(sb, "PRODID:-//AI Workplace Assistant//Kalendarz//PL");
        Line(sb, "CALSCALE:GREGORIAN");
        Line(sb, "METHOD:PUBLISH");
        Line(sb, "X-WR-CALNAME:" + Escape("AI Workplace Assistant"));
        foreach (var e in items)
        {
            Line(sb, "BEGIN:VEVENT");
            // The UID depends only on the item's Key, so the same item gets the same UID on every
            // build.
            Line(sb, "UID:" + e.Key + "@aiworker.local");
            Line(sb, "DTSTAMP:" + now.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"));
            if (e.AllDay)
            {
                // Example: an all-day item starting on day D with no end, or ending on D, gets
                // DTEND D+1; one ending on D+2 gets DTEND D+3.
                Line(sb, "DTSTART;VALUE=DATE:" + e.Start.ToString("yyyyMMdd"));
                // DTEND of an all-day event is exclusive: the day after its last day.
                Line(sb, "DTEND;VALUE=DATE:" + ((e.End?.Date > e.Start.Date ? e.End.Value.Date : e.Start.Date).AddDays(1)).ToString("yyyyMMdd"));
            }
            else
            {
                Line(sb, "DTSTART:" + e.Start.ToString("yyyyMMdd'T'HHmmss"));
                // A timed item whose End is missing, or not after Start, is written with no DTEND
                // at all.
                if (e.End is { } end && end > e.Start) Line(sb, "DTEND:" + end.ToString("yyyyMMdd'T'HHmmss"));
            }
            Line(sb, "SUMMARY:" + Escape(e.Title));
            if (!string.IsNullOrWhiteSpace(e.Location)) Line(sb, "LOCATION:" + Escape(e.Location));
            // A blank subtitle or join URL is dropped, but the source line always stays because
            // its prefix is never blank.
            var description = string.Join("\n", new[] { e.Subtitle, e.JoinUrl, "Źródło: " + e.Source }.Where(s => !string.IsNullOrWhiteSpace(s)));
            Line(sb, "DESCRIPTION:" + Escape(description));
            // A cancelled item is always written as cancelled, whatever IsConfirmed says.
            if (e.IsCancelled) Line(sb, "STATUS:CANCELLED");
            else Line(sb, e.IsConfirmed ? "STATUS:CONFIRMED" : "STATUS:TENTATIVE");
            Line(sb, "END:VEVENT");
        }
        Line(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before ';', ',' and newlines are not
    /// doubled. CRLF and a lone CR become LF first, so each line break ends up as a single \n.
    /// </summary>
    private static string Escape(string? s) => (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");

    /// <summary>Lines longer than 75 octets are folded: CRLF followed by one space.</summary>
    private static void Line(StringBuilder sb, string line)
    {
        // Octets are counted per UTF-8 rune, so a multi-byte character is never split. Example: 80
        // ASCII characters give 75 octets, then CRLF and a space, then 5 more; the space is
        // counted, so the second line holds 6 octets.
        var count = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            if (count + rune.Utf8SequenceLength > 75) { sb.Append("\r\n "); count = 1; }
            sb.Append(rune.ToString());
            count += rune.Utf8SequenceLength;
        }
        sb.Append("\r\n");
    }
}
