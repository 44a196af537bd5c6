/*
 * Reads a Polish step text and turns a deadline phrase in it into a date relative to the given
 * local time, or returns null when no phrase is found. TryMatch tries three patterns in a fixed
 * order and the first that matches wins: end of a week, month or year, then a weekday with an
 * optional modifier, then "next week". Matched words are lowercased and stripped of diacritics
 * before comparison, so accented and plain spellings resolve alike.
 */
using System.Text.RegularExpressions;

namespace AiWorker.Core.Scheduler;

public static partial class AbsoluteRelativeDeadlineParser
{
    /// <summary>
    /// Stems are diacritic-free and are matched by prefix against normalized words, so one stem
    /// covers every inflected form of a day.
    /// </summary>
    private static readonly Dictionary<string, DayOfWeek> PolishWeekdays = new()
    {
        ["poniedzia"] = DayOfWeek.Monday,
        ["wtor"] = DayOfWeek.Tuesday,
        ["srod"] = DayOfWeek.Wednesday,
        ["czwart"] = DayOfWeek.Thursday,
        ["piat"] = DayOfWeek.Friday,
        ["sobot"] = DayOfWeek.Saturday,
        ["niedziel"] = DayOfWeek.Sunday,
    };

    /// <summary>
    /// The second argument of the result is false for an end-of-period date and true on the weekday
    /// and next-week paths.
    /// </summary>
    public static AbsoluteRelativeDeadlineMatch? TryMatch(
        string? stepText,
        TimeOnly defaultTime,
        DateTime localNow)
    {
        if (string.IsNullOrWhiteSpace(stepText))
        {
            return null;
        }

        var endOfPeriod = PeriodEndRegex().Match(stepText);
        if (endOfPeriod.Success)
        {
            var today = DateOnly.FromDateTime(localNow);
            // For "tygodnia" on a Wednesday, (0 - 3 + 7) % 7 = 4 gives the coming Sunday; on a
            // Sunday the result is today.
            DateOnly periodEnd = NormalizePolish(endOfPeriod.Groups[2].Value) switch
            {
                "tygodnia" => today.AddDays(((int)DayOfWeek.Sunday - (int)today.DayOfWeek + 7) % 7),
                "roku" => new(localNow.Year, 12, 31),
                _ => new(localNow.Year, localNow.Month, DateTime.DaysInMonth(localNow.Year, localNow.Month)),
            };
            return new(periodEnd, false, defaultTime);
        }

        // The weekday pattern is tried before the "next week" phrase. A text with both, such as "w
        // przyszłym tygodniu w piątek", therefore resolves to the named day of next week rather
        // than to plus seven days.
        var nextWeekday = WeekdayPhraseRegex().Match(stepText);
        if (nextWeekday.Success &&
            TryResolveWeekday(NormalizePolish(nextWeekday.Groups[2].Value), out var requestedWeekday))
        {
            // The result is 0..6, so without a modifier the named day, even today, falls within
            // the next six days. A modifier with today's weekday pushes it a full week ahead.
            var daysAhead = ((int)requestedWeekday - (int)localNow.DayOfWeek + 7) % 7;
            if (nextWeekday.Groups[1].Success && daysAhead == 0)
            {
                daysAhead = 7;
            }
            // With "w przyszłym tygodniu" a day still ahead in this week (weeks start on Monday)
            // moves into next week.
            if (daysAhead < 7 && NextWeekPhraseRegex().IsMatch(stepText)
                && ((int)requestedWeekday + 6) % 7 >= ((int)localNow.DayOfWeek + 6) % 7)
            {
                // Example: on a Wednesday (Monday-based index 2), Friday (index 4) goes from 2 to
                // 9 days ahead. Monday (index 0) stays at 5, already in next week.
                daysAhead += 7;
            }
            return new(
                DateAt(localNow.AddDays(daysAhead), defaultTime),
                true,
                defaultTime);
        }

        var nextPeriod = NextWeekPhraseRegex().Match(stepText);
        if (!nextPeriod.Success)
        {
            return null;
        }

        // Normalizing makes "przyszłym" and "przyszlym" meet the same label.
        var marker = NormalizePolish(nextPeriod.Groups[1].Value);
        return marker switch
        {
            "przyszlym" or "kolejnym" or "nastepnym" => new(
                DateAt(localNow.AddDays(7), defaultTime),
                true,
                defaultTime),
            _ => null,
        };
    }

    /// <summary>
    /// Expects an already normalized word; the first stem that prefixes it wins.
    /// </summary>
    private static bool TryResolveWeekday(string word, out DayOfWeek weekday)
    {
        foreach (var (stem, day) in PolishWeekdays)
        {
            if (word.StartsWith(stem, StringComparison.Ordinal))
            {
                weekday = day;
                return true;
            }
        }

        weekday = default;
        return false;
    }

    /// <summary>
    /// TimeOnly stays below 24 hours, so the returned date is always the calendar date of value.
    /// </summary>
    private static DateOnly DateAt(DateTime value, TimeOnly time) =>
        DateOnly.FromDateTime(value.Date.Add(time.ToTimeSpan()));

    /// <summary>
    /// Lowercasing first lets uppercase accented letters reach the replacements below.
    /// </summary>
    private static string NormalizePolish(string value)
    {
        return value.ToLowerInvariant()
            .Replace('ą', 'a')
            .Replace('ć', 'c')
            .Replace('ę', 'e')
            .Replace('ł', 'l')
            .Replace('ń', 'n')
            .Replace('ó', 'o')
            .Replace('ś', 's')
            .Replace('ż', 'z');
    }

    /// <summary>
    /// Group 1 holds the optional modifier and group 2 the day word; Wednesday forms need one of
    /// the listed endings.
    /// </summary>
    [GeneratedRegex(@"\b(?:(najbli[zż]sz\w*|przysz[lł]\w*|kolejn\w*)\s+)?(poniedzia[lł]\w*|wtor\w*|[sś]rod(?:[aąeęyo]|zie|ach|ami|om)|czwart\w*|pi[aą]t\w*|sobot\w*|niedziel\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WeekdayPhraseRegex();

    [GeneratedRegex(@"\bw\s+(przysz[lł]ym|kolejnym|nast[eę]pnym)\s+tygodniu\b", RegexOptions.IgnoreCase)]
    private static partial Regex NextWeekPhraseRegex();

    /// <summary>
    /// Group 2 captures the period noun; the leading "do" is optional.
    /// </summary>
    [GeneratedRegex(@"\b(do\s+)?ko[nń](?:ie)?c\w*\s+(tygodnia|miesi[aą]ca|roku)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PeriodEndRegex();
}
