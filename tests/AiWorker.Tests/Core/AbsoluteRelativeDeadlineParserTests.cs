/*
 * Checks AbsoluteRelativeDeadlineParser.TryMatch, which turns Polish deadline phrases into a date
 * relative to a reference moment and applies a default time when the phrase names none. Every case
 * uses a Wednesday afternoon as now and 9:00 as the default, and unknown or blank text gives null.
 */
using AiWorker.Core.Scheduler;

namespace AiWorker.Tests.Core;

public class AbsoluteRelativeDeadlineParserTests
{
    static readonly TimeOnly Nine = new(9, 0);
    static readonly DateTime Wednesday = new(2026, 6, 3, 14, 0, 0);

    [Fact]
    public void End_of_period_is_absolute()
    {
        // The end of the week, counted from Wednesday, is the Sunday four days on; the match is
        // not relative and carries the 9:00 default.
        Assert.Equal(new AbsoluteRelativeDeadlineMatch(new DateOnly(2026, 6, 7), false, Nine),
            AbsoluteRelativeDeadlineParser.TryMatch("Do końca tygodnia", Nine, Wednesday));
        // Text without Polish diacritics matches as well, giving the last day of the year.
        Assert.Equal(new DateOnly(2026, 12, 31), AbsoluteRelativeDeadlineParser.TryMatch("do konca roku", Nine, Wednesday)!.Date);
    }

    [Fact]
    public void Bare_weekday_today_means_today_but_a_qualifier_moves_it_a_week()
    {
        // A bare weekday equal to today's gives today, while "najbliższa" moves the date seven
        // days on and marks the match relative.
        Assert.Equal(new DateOnly(2026, 6, 3), AbsoluteRelativeDeadlineParser.TryMatch("w środę", Nine, Wednesday)!.Date);
        var next = AbsoluteRelativeDeadlineParser.TryMatch("najbliższa środa", Nine, Wednesday)!;
        Assert.Equal((new DateOnly(2026, 6, 10), true), (next.Date, next.IsRelative));
    }

    [Fact]
    public void Named_day_wins_over_next_week_phrase_and_unknown_text_gives_null()
    {
        // With a named day the date is that weekday of the following week: Friday is nine days on
        // and Monday five. Without a named day, the next-week phrase alone gives seven days on.
        Assert.Equal(new DateOnly(2026, 6, 12), AbsoluteRelativeDeadlineParser.TryMatch("w przyszłym tygodniu w piątek", Nine, Wednesday)!.Date);
        Assert.Equal(new DateOnly(2026, 6, 8), AbsoluteRelativeDeadlineParser.TryMatch("w przyszłym tygodniu w poniedziałek", Nine, Wednesday)!.Date);
        Assert.Equal(new DateOnly(2026, 6, 10), AbsoluteRelativeDeadlineParser.TryMatch("w kolejnym tygodniu", Nine, Wednesday)!.Date);
        Assert.Null(AbsoluteRelativeDeadlineParser.TryMatch("kiedyś", Nine, Wednesday));
        // A word that only begins like a weekday name does not match.
        Assert.Null(AbsoluteRelativeDeadlineParser.TryMatch("przygotuj środowisko testowe", Nine, Wednesday));
        Assert.Null(AbsoluteRelativeDeadlineParser.TryMatch(" ", Nine, Wednesday));
    }
}
