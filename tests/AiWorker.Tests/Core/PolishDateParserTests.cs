/*
 * Checks PolishDateParser, which finds dates, times and deadline phrases in Polish text relative
 * to a reference Thursday morning. FindDeadline picks the deadline among several dates, while
 * FindAll returns every match with flags for time, deadline and vague periods.
 */
using AiWorker.Core.Analysis;

namespace AiWorker.Tests.Core;

public class PolishDateParserTests
{
    static readonly DateTime Ref = new(2026, 6, 4, 9, 0, 0); // czwartek

    [Fact]
    public void Deadline_with_time_after_deadline_word_wins_over_an_earlier_plain_date()
    {
        // The later date wins because it follows a deadline word and carries an hour, even though
        // a plain date comes first.
        var d = PolishDateParser.FindDeadline("Spotkanie było 10.06, ale raport proszę przesłać do dnia 15.06 godz. 12:30.", Ref)!;
        Assert.Equal(new DateTime(2026, 6, 15, 12, 30, 0), d.Date);
        Assert.True(d.HasTime);
        Assert.True(d.IsDeadline);
    }

    [Fact]
    public void Time_after_o_is_not_a_date_and_invalid_days_are_dropped()
    {
        // Digits after "o" read as a time, and a 31st of February is dropped, so nothing is found.
        Assert.Empty(PolishDateParser.FindAll("Zaczynamy o 15.30, termin 31.02.", Ref));
    }

    [Fact]
    public void Named_date_long_past_moves_to_next_year_and_overlaps_keep_the_longer_match()
    {
        // A January date without a year, months behind the reference, moves to the next year,
        // while the May date keeps its written year although it is past. The overlapping shorter
        // "15 maja" gives way to the match that includes the year.
        var all = PolishDateParser.FindAll("3 stycznia oraz 15 maja 2026", Ref);
        Assert.Equal(new[] { new DateTime(2027, 1, 3), new DateTime(2026, 5, 15) }, all.Select(m => m.Date));
        Assert.Equal("15 maja 2026", all[1].Text);
    }

    [Fact]
    public void Weekdays_relative_days_and_period_ends()
    {
        DateTime One(string t) => PolishDateParser.FindAll(t, Ref).Single().Date;
        Assert.Equal(new DateTime(2026, 6, 11), One("w czwartek"));            // ten sam dzień → za tydzień
        Assert.Equal(new DateTime(2026, 6, 12), One("w przyszły piątek"));     // piątek przyszłego tygodnia
        // "pojutrze" is two days on, and "za 2 tygodnie" is fourteen.
        Assert.Equal(new DateTime(2026, 6, 6), One("pojutrze"));
        Assert.Equal(new DateTime(2026, 6, 18), One("za 2 tygodnie"));
        // The end of the month is its last day, flagged as both a deadline and vague.
        var end = PolishDateParser.FindAll("do końca miesiąca", Ref).Single();
        Assert.Equal((new DateTime(2026, 6, 30), true, true), (end.Date, end.IsDeadline, end.IsVague));
    }
}
