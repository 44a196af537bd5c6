/*
 * Finds dates written in Polish text and turns each into a DateMatch relative to a reference time.
 * It handles ISO and numeric dates, a day plus a month word, words for today and the next two
 * days, weekday names, end of week, month or year, "next week", and "in N days/weeks". FindAll
 * runs every pattern over the whole text and passes each hit through Build, which attaches a time
 * found just after it and flags a deadline phrase just before it; overlapping hits are then
 * dropped. FindDeadline picks one candidate from that list, and ParseIso separately parses a date
 * string with an optional time field.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AiWorker.Core.Analysis;

public static partial class PolishDateParser
{
    // ---------- wzorce ----------
    [GeneratedRegex(@"(?<![\d.])(\d{4})-(\d{2})-(\d{2})(?![\d])")]
    private static partial Regex IsoDate();

    /// <summary>
    /// Matches a day and month separated by a dot or slash, with an optional 4- or 2-digit year.
    /// The lookarounds stop a match starting right after a digit, dot, comma or colon, or ending
    /// before a digit or a dot followed by a digit, so pieces of longer number chains are not read
    /// as dates.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.,:])(\d{1,2})[./](\d{1,2})(?:[./](\d{4}|\d{2}))?(?![\d]|\.\d)")]
    private static partial Regex NumericDate();

    /// <summary>
    /// Group 1 is the day, group 2 a month word matched by stem with any ending, and group 3 an
    /// optional four-digit year. MonthFromWord resolves the month word again to get its number.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{1,2})\s+(stycz\w*|lut\w*|marc\w*|kwiet\w*|maj\w*|czerw\w*|lip\w*|sierp\w*|wrze[sś]\w*|pa[zź]dziern\w*|listopad\w*|grud\w*)(?:\s+(\d{4}))?", RegexOptions.IgnoreCase)]
    private static partial Regex NamedDate();

    [GeneratedRegex(@"\b(dzi[sś]|dzisiaj|jutr\w*|pojutrz\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex RelativeDay();

    /// <summary>
    /// Group 1 is an optional qualifier and group 2 the weekday. The Wednesday stem lists its
    /// allowed endings explicitly instead of using \w*, so only those forms match.
    /// </summary>
    [GeneratedRegex(@"\b(?:(najbli[zż]sz\w*|przysz[lł]\w*|kolejn\w*)\s+)?(poniedzia[lł]\w*|wtor\w*|[sś]rod(?:[aąeęyo]|zie|ach|ami|om)|czwart\w*|pi[aą]t\w*|sobot\w*|niedziel\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WeekdayRx();

    [GeneratedRegex(@"\b(do\s+)?ko[nń](?:ie)?c\w*\s+(tygodnia|miesi[aą]ca|roku)\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndOf();

    [GeneratedRegex(@"\bw\s+(przysz[lł]ym|kolejnym|nast[eę]pnym)\s+tygodniu\b", RegexOptions.IgnoreCase)]
    private static partial Regex NextWeek();

    [GeneratedRegex(@"\bza\s+(\d{1,2})\s+(dni|dzie[nń]|tygodni\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex InDays();

    /// <summary>
    /// Has two alternatives. One is a prefix word (o, godz., godzin…, od) followed by an hour with
    /// optional minutes after ':' or '.', which fills groups 1–2. The other is a bare H:MM clock,
    /// which fills groups 3–4. Build reads whichever pair succeeded.
    /// </summary>
    [GeneratedRegex(@"(?:\b(?:o|godz\.?|godzin\w*|od)\s*(\d{1,2})(?:[:.](\d{2}))?\b)|(?<![\d.])(\d{1,2}):(\d{2})(?![\d])", RegexOptions.IgnoreCase)]
    private static partial Regex TimeRx();

    /// <summary>
    /// Anchored at $, so it only matches when the phrase ends exactly where the date begins, with
    /// "dnia", "dn." or ":" allowed in between.
    /// </summary>
    [GeneratedRegex(@"\b(do|przed|najp[oó][zź]niej|termin\w*|nie p[oó][zź]niej ni[zż]|deadline|until|by)\s*(dnia|dn\.|:)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex DeadlinePrefix();

    /// <summary>
    /// Checked in order with StartsWith against the folded word, and the first stem that fits wins.
    /// </summary>
    private static readonly (string Stem, DayOfWeek Day)[] Weekdays =
    {
        ("poniedzia", DayOfWeek.Monday), ("wtor", DayOfWeek.Tuesday), ("wtore", DayOfWeek.Tuesday),
        ("srod", DayOfWeek.Wednesday), ("czwart", DayOfWeek.Thursday), ("piat", DayOfWeek.Friday),
        ("sobot", DayOfWeek.Saturday), ("niedziel", DayOfWeek.Sunday)
    };

    // miesiące: nazwa lub 3-literowy rdzeń po usunięciu polskich znaków
    private static readonly string[] MonthStems =
    {
        "stycz", "lut", "marc", "kwiet", "maj", "czerw", "lip", "sierp", "wrzes", "pazdziern", "listopad", "grud"
    };

    /// <summary>
    /// Empty or whitespace text yields an empty list. Every pattern scans the full text
    /// independently, so one phrase can produce several candidates. The final pass keeps only
    /// non-overlapping ones, ordered by position.
    /// </summary>
    public static IReadOnlyList<DateMatch> FindAll(string text, DateTime reference)
    {
        var res = new List<DateMatch>();
        if (string.IsNullOrWhiteSpace(text)) return res;
        var refDay = reference.Date;

        foreach (Match m in IsoDate().Matches(text))
        {
            if (TryDate(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), out var d))
                res.Add(Build(text, m, d, false, reference));
        }
        foreach (Match m in NumericDate().Matches(text))
        {
            // odrzuć wzorce typu "15:30" (już złapane jako czas) lub wersje "o 15.30" – tu tylko pełne dni
            var prefix = text[Math.Max(0, m.Index - 6)..m.Index].ToLowerInvariant();
            // The six-character window is clipped at the start of the text and lowercased, so
            // "Godz." and "O " are caught as well.
            if (prefix.Contains("godz") || Regex.IsMatch(prefix, @"(^|\s)o\s$")) continue;
            var day = int.Parse(m.Groups[1].Value);
            var month = int.Parse(m.Groups[2].Value);
            // This check is only rough. A day such as 31 in a 30-day month passes here and is
            // rejected later by TryDate.
            if (month is < 1 or > 12 || day is < 1 or > 31) continue;
            // A two-digit year becomes 20xx, so "5.06.25" gives 2025. A missing year is inferred:
            // with a reference of 2025-10-10, "5.03" lands on 5 March 2025, which is more than 120
            // days back, so it becomes 2026.
            var year = m.Groups[3].Success ? NormalizeYear(int.Parse(m.Groups[3].Value)) : InferYear(day, month, refDay);
            if (TryDate(year, month, day, out var dd))
                res.Add(Build(text, m, dd, false, reference));
        }
        foreach (Match m in NamedDate().Matches(text))
        {
            var day = int.Parse(m.Groups[1].Value);
            var month = MonthFromWord(m.Groups[2].Value);
            // MonthFromWord returns 0 when no stem fits, and the hit is dropped.
            if (month == 0) continue;
            // No NormalizeYear is applied here because the pattern only accepts four-digit years.
            var year = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : InferYear(day, month, refDay);
            if (TryDate(year, month, day, out var dd))
                res.Add(Build(text, m, dd, false, reference));
        }
        foreach (Match m in RelativeDay().Matches(text))
        {
            var w = TextUtil.Fold(m.Value);
            // A folded word starting with "dzis" means the reference day and one starting with
            // "jutr" the next day. Any other word, which is the pojutrz… alternative, means two
            // days on.
            var d = w.StartsWith("dzis") ? refDay : w.StartsWith("jutr") ? refDay.AddDays(1) : refDay.AddDays(2);
            res.Add(Build(text, m, d, false, reference));
        }
        foreach (Match m in WeekdayRx().Matches(text))
        {
            var day = WeekdayFromWord(m.Groups[2].Value);
            if (day is null) continue;
            // Only a qualifier beginning with "przysz" asks for the following week. The najbliższ…
            // and kolejn… forms fall through to the plain next occurrence, which never returns the
            // reference day itself.
            var next = m.Groups[1].Success && TextUtil.Fold(m.Groups[1].Value).StartsWith("przysz");
            // Example: with a Wednesday reference, "piątek" gives Friday of the same week, while
            // "przyszły piątek" gives Friday of the week after.
            var d = NextWeekday(refDay, day.Value, next);
            res.Add(Build(text, m, d, false, reference));
        }
        foreach (Match m in EndOf().Matches(text))
        {
            var what = TextUtil.Fold(m.Groups[2].Value);
            DateTime d;
            // End of week means Friday, with allowToday set so a Friday reference returns that
            // same day; a Saturday reference returns the following Friday. End of month is the
            // last day of the reference month, and end of year is 31 December.
            if (what.StartsWith("tyg"))
                d = NextWeekday(refDay, DayOfWeek.Friday, false, true);
            else if (what.StartsWith("mies"))
                d = new DateTime(refDay.Year, refDay.Month, DateTime.DaysInMonth(refDay.Year, refDay.Month));
            else
                d = new DateTime(refDay.Year, 12, 31);
            // The match is always marked as a deadline. IsVague is set here because Build always
            // creates matches with it false.
            res.Add(Build(text, m, d, true, reference) with { IsVague = true });
        }
        foreach (Match m in NextWeek().Matches(text))
        {
            // This is the next Monday strictly after the reference day, so on a Sunday it is the
            // following day.
            var d = NextWeekday(refDay, DayOfWeek.Monday, false);
            res.Add(Build(text, m, d, false, reference) with { IsVague = true });
        }
        foreach (Match m in InDays().Matches(text))
        {
            var n = int.Parse(m.Groups[1].Value);
            var unit = TextUtil.Fold(m.Groups[2].Value);
            // Weeks are multiplied by seven, so "za 2 tygodnie" gives the reference day plus 14.
            var d = unit.StartsWith("tyg") ? refDay.AddDays(7 * n) : refDay.AddDays(n);
            res.Add(Build(text, m, d, false, reference));
        }

        // deduplikacja: gdy matche nakładają się, zostaje dłuższy / wcześniejszy
        return res
            .OrderBy(x => x.Index)
            .ThenByDescending(x => x.Text.Length)
            .Aggregate(new List<DateMatch>(), (acc, x) =>
            {
                var last = acc.LastOrDefault();
                // Sorting by start, with longer matches first, means the longest of several
                // same-start hits is kept. Any later hit that begins before the last kept one ends
                // is dropped, even if it is longer. For example, "przyszły piątek" survives and
                // the "piątek" inside it does not.
                if (last is null || x.Index >= last.Index + last.Text.Length) acc.Add(x);
                return acc;
            });
    }

    /// <summary>Najlepszy kandydat na termin: deadline-owy i najwcześniejszy.</summary>
    public static DateMatch? FindDeadline(string text, DateTime reference)
    {
        // Keeps dates from the day before the reference onward. It returns the earliest
        // deadline-marked match if there is one, otherwise the earliest of all, and null when
        // nothing is left.
        var all = FindAll(text, reference).Where(m => m.Date >= reference.Date.AddDays(-1)).ToList();
        return all.Where(m => m.IsDeadline).OrderBy(m => m.Date).FirstOrDefault()
               ?? all.OrderBy(m => m.Date).FirstOrDefault();
    }

    public static DateTime? ParseIso(string? value, string? time = null)
    {
        // Blank input and the literal text "null" (in any case) both yield null.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)) return null;
        // LLM czasem zwraca osobne pole z godziną ("15:00") zamiast "2026-06-04T15:00:00".
        if (!string.IsNullOrWhiteSpace(time) && TimeSpan.TryParse(time, out var t) && t < TimeSpan.FromHours(24))
            d = d.Date + t;
        return d;
    }

    /// <summary>
    /// Looks at up to 40 characters after the match for a time, accepted only if it starts within
    /// the first 25. Minutes default to 0, so "12.06 o 14" gives 14:00. The 25 characters before
    /// the match are tested against DeadlinePrefix. IsVague always comes out false here.
    /// </summary>
    private static DateMatch Build(string text, Match m, DateTime date, bool forceDeadline, DateTime reference)
    {
        // czas w tym samym fragmencie ("15:30", "o 10", "godz. 14")
        var after = text.Substring(m.Index + m.Length, Math.Min(40, text.Length - m.Index - m.Length));
        var hasTime = false;
        var tm = TimeRx().Match(after);
        if (tm.Success && tm.Index < 25)
        {
            // Group 1 is set by the prefixed form and group 3 by the bare clock form.
            var h = int.Parse(tm.Groups[1].Success ? tm.Groups[1].Value : tm.Groups[3].Value);
            var mi = tm.Groups[2].Success ? int.Parse(tm.Groups[2].Value) : tm.Groups[4].Success ? int.Parse(tm.Groups[4].Value) : 0;
            if (h is >= 0 and <= 23 && mi is >= 0 and <= 59)
            {
                date = date.Date.AddHours(h).AddMinutes(mi);
                hasTime = true;
            }
        }
        var before = text[Math.Max(0, m.Index - 25)..m.Index];
        var isDeadline = forceDeadline || DeadlinePrefix().IsMatch(before);
        return new DateMatch(date, hasTime, m.Value, isDeadline, IsVague: false, Index: m.Index);
    }

    /// <summary>Następny wystąpienie danego dnia tygodnia. nextWeek = ten z przyszłego tygodnia (tydz. po bieżącym).</summary>
    public static DateTime NextWeekday(DateTime from, DayOfWeek day, bool nextWeek, bool allowToday = false)
    {
        if (nextWeek)
        {
            // ((int)DayOfWeek + 6) % 7 counts days since Monday, so subtracting it from 7 lands on
            // next Monday. From a Sunday this gives 6, so +1 day; asking for Friday then adds 4
            // more.
            var monday = from.Date.AddDays(7 - ((int)from.DayOfWeek + 6) % 7);
            return monday.AddDays(((int)day + 6) % 7);
        }
        var diff = ((int)day - (int)from.DayOfWeek + 7) % 7;
        // diff runs from 0 to 6; a target equal to today becomes a week later unless allowToday is
        // set.
        if (diff == 0 && !allowToday) diff = 7;
        return from.Date.AddDays(diff);
    }

    private static DayOfWeek? WeekdayFromWord(string word)
    {
        var w = TextUtil.Fold(word);
        foreach (var (stem, day) in Weekdays)
            if (w.StartsWith(stem)) return day;
        return null;
    }

    private static int MonthFromWord(string word)
    {
        var w = TextUtil.Fold(word);
        for (var i = 0; i < MonthStems.Length; i++)
            if (w.StartsWith(MonthStems[i])) return i + 1;
        return 0;
    }

    /// <summary>
    /// Years from 100 up pass through unchanged, while 25 becomes 2025.
    /// </summary>
    private static int NormalizeYear(int y) => y >= 100 ? y : 2000 + y;

    /// <summary>Brak roku → bieżący rok, chyba że data wypadła ponad 4 miesiące temu → kolejny.</summary>
    private static int InferYear(int day, int month, DateTime refDay)
    {
        var year = refDay.Year;
        // If the day and month do not exist in the reference year, for example 29 February, the
        // year stays as it is and the caller's TryDate rejects the date.
        if (TryDate(year, month, day, out var d) && d < refDay.AddDays(-120)) year++;
        return year;
    }

    private static bool TryDate(int y, int m, int d, out DateTime date)
    {
        date = default;
        // The bounds are checked before DaysInMonth is called, because it throws for a month
        // outside 1–12. The per-month limit accounts for leap years.
        if (y is < 2000 or > 2100 || m is < 1 or > 12 || d is < 1 || d > DateTime.DaysInMonth(y, m)) return false;
        date = new DateTime(y, m, d);
        return true;
    }
}
