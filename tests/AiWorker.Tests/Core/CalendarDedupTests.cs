/*
 * Checks CalendarDedup, which decides whether two calendar entries describe the same event. It
 * weighs title similarity after normalization, a start-time window that depends on the entries'
 * source, rules for user entries and external ids, and which entry of a duplicate group to keep.
 * Entries are built by E with most fields left at defaults.
 */
using AiWorker.Core.Analysis;

namespace AiWorker.Tests.Core;

public class CalendarDedupTests
{
    static readonly DateTime Day = new(2026, 6, 10, 9, 0, 0);

    /// <summary>
    /// E fills DedupEntry positionally: key, title, start, all-day flag, an empty string field,
    /// source rank, Outlook flag, user flag and external id.
    /// </summary>
    static DedupEntry E(string key, string title, DateTime start, int rank, bool outlook = false, bool user = false,
        bool allDay = false, string? ext = null) => new(key, title, start, allDay, "", rank, outlook, user, ext);

    [Fact]
    public void Mail_markers_and_diacritics_do_not_make_titles_different()
    {
        // Reply and invitation prefixes, punctuation, case and diacritics are removed before
        // comparing, so these two titles score exactly 1.
        Assert.Equal(1d, CalendarDedup.Similarity("RE: Zaproszenie: Przegląd serwerowni!", "przeglad serwerowni"));
        Assert.Equal(0d, CalendarDedup.Similarity("Spotkanie:", "w"));
    }

    [Fact]
    public void Different_group_numbers_only_ask_the_model()
    {
        // Titles that differ only in the group numeral are neither merged nor kept apart; they are
        // left to the model.
        Assert.Equal(DedupVerdict.AskAi, CalendarDedup.Compare(
            E("a", "Szkolenie SZBI – grupa I", Day, CalendarDedup.RankAi), E("b", "Szkolenie SZBI – grupa II", Day, CalendarDedup.RankOutlook, outlook: true)));
    }

    [Fact]
    public void Time_window_is_wider_for_ai_entries_and_outlook_pairs_need_the_same_minute()
    {
        var ai = E("a", "Przegląd serwerowni", Day, CalendarDedup.RankAi);
        var manual = E("b", "Przegląd serwerowni", Day.AddHours(3), CalendarDedup.RankManual);
        // An AI entry matches a manual one three hours later, but the same pair with a task rank
        // is Different, so the wide window depends on the AI rank.
        Assert.Equal(DedupVerdict.Duplicate, CalendarDedup.Compare(ai, manual));
        Assert.Equal(DedupVerdict.Different, CalendarDedup.Compare(ai with { SourceRank = CalendarDedup.RankTask }, manual));
        // Two Outlook entries half an hour apart are Different.
        Assert.Equal(DedupVerdict.Different, CalendarDedup.Compare(
            E("c", "Przegląd serwerowni", Day, 5, outlook: true), E("d", "Przegląd serwerowni", Day.AddMinutes(30), 5, outlook: true)));
    }

    [Fact]
    public void User_entries_stay_apart_and_a_shared_external_id_joins_any_titles()
    {
        // Entries marked as the user's are never merged, even with equal titles and times. A
        // shared external id makes a duplicate despite different titles and an eight-hour gap.
        Assert.Equal(DedupVerdict.Different, CalendarDedup.Compare(E("a", "Narada", Day, 4, user: true), E("b", "Narada", Day, 4, user: true)));
        Assert.Equal(DedupVerdict.Duplicate, CalendarDedup.Compare(E("a", "Narada", Day, 1, ext: "X1"), E("b", "Inne", Day.AddHours(8), 5, ext: "X1")));
    }

    [Fact]
    public void Keeper_prefers_source_rank_then_a_timed_entry()
    {
        var outlookAllDay = E("o", "Audyt", Day.Date, CalendarDedup.RankOutlook, outlook: true, allDay: true);
        var ai = E("a", "Audyt systemu kadrowego", Day, CalendarDedup.RankAi);
        // The Outlook entry wins over the AI entry by source rank, even though it is all-day and
        // has the shorter title; at equal rank the timed entry wins.
        Assert.Same(outlookAllDay, CalendarDedup.Keeper([ai, outlookAllDay]));
        var manualAllDay = E("m", "Audyt", Day.Date, CalendarDedup.RankManual, allDay: true);
        var manualTimed = E("n", "Audyt", Day, CalendarDedup.RankManual);
        Assert.Same(manualTimed, CalendarDedup.Keeper([manualAllDay, manualTimed]));
    }
}
