namespace AiWorker.Core.Analysis;

using System.Globalization;
using System.Text;

/// <summary>Jeden wpis kalendarza w tym samym dniu — do wykrywania dubli.</summary>
public sealed record DedupEntry(
    string Key,
    string Title,
    DateTime Start,
    bool AllDay,
    string Location,
    int SourceRank,
    bool IsOutlook,
    bool IsUserCreated,
    string? ExternalId = null,
    long? ThreadId = null);

/// <summary>Werdykt porównania dwóch wpisów.</summary>
public enum DedupVerdict
{
    /// <summary>To ten sam wpis.</summary>
    Duplicate,

    /// <summary>Na pewno to inne wpisy.</summary>
    Different,

    /// <summary>Wątpliwość — pytamy model.</summary>
    AskAi,

    LocalDuplicate = Duplicate,
    NeedsAi = AskAi,
}

/// <summary>Wykrywanie dubli w kalendarzu — wydzielone z CalendarReviewer, żeby dało się testować.</summary>
public static class CalendarDedup
{
    /// <summary>Poziomy zaufania źródła wpisu (wyższy wygrywa przy łączeniu).</summary>
    public const int RankAi = 1;

    /// <summary>Wykrycie AI potwierdzone drugim przejściem (AI zgłosiło i DRUGIE POTWIERDZENIE zgodziło się)</summary>
    public const int RankAiConfirmed = 2;

    /// <summary>Zadanie.</summary>
    public const int RankTask = 3;

    /// <summary>Wpis wprowadzony ręcznie.</summary>
    public const int RankManual = 4;

    /// <summary>Wpis z Outlooka.</summary>
    public const int RankOutlook = 5;

    /// <summary>Instrukcja dla modelu rozstrzygającego wątpliwość.</summary>
    public const string AiSystem =
        "Porównujesz dwa wpisy z kalendarza pracownika biurowego z tego samego dnia. Często to samo wydarzenie jest zapisane dwa razy: raz w Outlooku, raz wykryte w mailu, gdzie tytuł jest inaczej sformułowany – skrócony, z dopiskami typu „udział w”, „potwierdzenie obecności”, „zaproszenie”, „przypomnienie”, „termin”, z inną kolejnością słów, a godzina może się różnić. Brak miejsca lub szczegółów w jednym wpisie NIE jest różnicą. Odpowiedz same=true, gdy oba wpisy dotyczą tej samej sprawy, tego samego spotkania lub zadania. Odpowiedz same=false, gdy dotyczą innych spraw, innych tematów, innych uczestników albo innej grupy, etapu lub części (np. „grupa I” i „grupa II”).";

    /// <summary>Schemat odpowiedzi binarnej.</summary>
    public const string AiSchema = """{"type":"object","properties":{"same":{"type":"boolean"},"reason":{"type":"string"}},"required":["same","reason"]}""";

    /// <summary>
    /// Prefixes are matched only when followed by ":", " -" or " –". A word that merely starts the
    /// title is kept.
    /// </summary>
    private static readonly string[] Prefixes = ["oczekiwany termin", "obiecałem", "termin", "re", "fw", "fwd", "pd", "odp", "spotkanie", "zaproszenie", "wydarzenie", "przypomnienie", "zadanie", "aktualizacja", "zaktualizowano", "updated", "invitation", "meeting"];
    /// <summary>
    /// Stop words are checked after folding, so entries must be lowercase and without diacritics.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal) { "dla", "oraz", "przez", "przy", "pod", "nad", "jest", "the", "and", "for", "ten", "tej", "tego", "ta", "do", "na", "w", "z", "ze", "od", "po", "o", "i", "a", "u", "we", "dot", "dotyczy", "godz", "dnia", "dzien", "r", "nr" };
    private static readonly HashSet<string> Roman = new(StringComparer.Ordinal) { "ii", "iii", "iv", "v", "vi", "vii", "viii", "ix", "x", "xi", "xii" };

    /// <summary>
    /// Sprowadza tytuł do porównywalnej postaci — bez znaczników pocztowych, emotikonów, interpunkcji.
    /// </summary>
    public static string Normalize(string title)
    {
        // Folding first means prefix and stop-word checks see lowercase text without diacritics.
        var n = Fold(title ?? "").Replace("🗒", " ");
        bool cut;
        // Repeats until no prefix matches, so stacked markers such as "re: fw: zaproszenie:" are
        // all removed.
        do
        {
            cut = false;
            n = n.Trim(' ', ':', '-', '–', '.', ',', '"', '\'');
            foreach (var p in Prefixes)
            {
                // Prefixes are folded the same way as the title, so accented entries in the list
                // still match.
                var fp = Fold(p);
                if (n.StartsWith(fp + ":", StringComparison.Ordinal) || n.StartsWith(fp + " -", StringComparison.Ordinal) || n.StartsWith(fp + " –", StringComparison.Ordinal))
                {
                    // Removes the prefix plus one separator character. After " -" or " –" the dash
                    // is left behind, and the next pass trims it away.
                    n = n[(fp.Length + 1) ..];
                    cut = true;
                }
            }
        } while (cut);

        var b = new StringBuilder(n.Length);
        foreach (var ch in n)
        {
            b.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }

        return string.Join(' ', b.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Liczby i numery rzymskie w tytule (grupa 1 vs grupa 2).</summary>
    public static HashSet<string> Numbers(string title)
    {
        var toks = Normalize(title).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var set = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < toks.Length; i++)
        {
            var t = toks[i];
            if (t.All(char.IsDigit))
            {
                // Leading zeros are dropped so "01" and "1" compare equal. A token of only zeros
                // becomes an empty string.
                set.Add(t.TrimStart('0'));
            }
            else if (Roman.Contains(t) || (t == "i" && i == toks.Length - 1 && i > 0))
            {
                set.Add(t);
            }
        }

        return set;
    }

    /// <summary>Słowa znaczące (bez liczb, bez łączników).</summary>
    public static HashSet<string> Tokens(string title) => [.. Normalize(title).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 2 && !Stop.Contains(w)).Select(w => w.Length > 5 ? w[..5] : w)];

    /// <summary>Podobieństwo tytułów: identyczny po normalizacji = 1; poza tym połączenie zawierania tokenów i Jaccarda.</summary>
    public static double Similarity(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        // A non-empty check stops two titles that normalise to nothing from scoring 1.
        if (na.Length > 0 && na == nb)
        {
            return 1d;
        }

        var ta = Tokens(a);
        var tb = Tokens(b);
        // If either side has no significant tokens, the score is 0. This keeps the divisions below
        // from dividing by zero.
        if (ta.Count == 0 || tb.Count == 0)
        {
            return 0d;
        }

        var inter = ta.Intersect(tb).Count();
        // Containment is measured against the smaller set, so a short title fully contained in a
        // longer one scores high. For example, 2 tokens against 4 with 2 shared gives contain 1,
        // Jaccard 0.5, and a score of 0.8.
        var contain = (double)inter / Math.Min(ta.Count, tb.Count);
        var jacc = (double)inter / ta.Union(tb).Count();

        // pojedyncze wspólne słowo przy różnej długości tekstu to za mało, by uznać dublet
        if (inter == 1 && Math.Min(ta.Count, tb.Count) <= 2 && Math.Max(ta.Count, tb.Count) > 2)
        {
            // For example, 1 shared token, sets of 2 and 3: contain 0.5 becomes 0.3 and Jaccard is
            // 0.25. The score is 0.18 + 0.1 = 0.28, which is below the 0.3 AskAi threshold.
            contain *= 0.6;
        }

        var s = (contain * 0.6) + (jacc * 0.4);
        return Math.Round(s, 3);
    }

    /// <summary>Ocenia, czy dwa wpisy to ten sam.</summary>
    public static DedupVerdict Compare(DedupEntry a, DedupEntry b)
    {
        if (a.Start.Date != b.Start.Date)
        {
            return DedupVerdict.Different;
        }

        // dwa wpisy utworzone przez użytkownika to celowe dwa spotkania
        if (a.IsUserCreated && b.IsUserCreated)
        {
            return DedupVerdict.Different;
        }

        // Requires a non-null ExternalId, so two entries both without an id are not matched here.
        if (a.ExternalId is not null && a.ExternalId == b.ExternalId)
        {
            return DedupVerdict.Duplicate;
        }

        var sim = Similarity(a.Title, b.Title);

        var timed = !a.AllDay && !b.AllDay;
        // When either entry is all-day, the difference is 0, so the time window never rules it
        // out.
        var minutesApart = timed ? Math.Abs((a.Start - b.Start).TotalMinutes) : 0d;

        // True when at least one entry has an AI rank (1 or 2). Such times are less reliable, so
        // the window widens.
        var aiSource = Math.Min(a.SourceRank, b.SourceRank) <= RankAiConfirmed;

        if (a.IsOutlook && b.IsOutlook)
        {
            // dwa wpisy z Outlooka to ten sam wpis tylko przy tej samej godzinie i prawie identycznym tytule
            return timed && minutesApart == 0 && sim >= 0.9 ? DedupVerdict.Duplicate : DedupVerdict.Different;
        }

        // godzina: 4 h, gdy jeden z wpisów pochodzi z AI, w pozostałych 1 h
        var window = aiSource ? 240 : 60;
        if (minutesApart > window)
        {
            return DedupVerdict.Different;
        }

        // Differing numbers ("grupa 1" vs "grupa 2") never yield Duplicate directly. At most the
        // model is asked.
        var sameNumber = Numbers(a.Title).SetEquals(Numbers(b.Title));

        // Null ThreadIds never count as the same thread.
        var sameThread = a.ThreadId is not null && a.ThreadId == b.ThreadId;
        if (!sameNumber)
        {
            return sim >= 0.3 ? DedupVerdict.AskAi : DedupVerdict.Different;
        }

        if (sim >= 0.8 || (sameThread && sim >= 0.6))
        {
            return DedupVerdict.Duplicate;
        }

        // A shared thread alone is enough to ask the model, even with dissimilar titles.
        return sim >= 0.3 || sameThread ? DedupVerdict.AskAi : DedupVerdict.Different;
    }

    /// <summary>Wybiera wpis do zachowania z grupy dubli — wyżej od źródła (nie AI), ma godzinę, dłuższy tytuł.</summary>
    public static DedupEntry Keeper(IEnumerable<DedupEntry> group) =>
        group.OrderByDescending(e => e.SourceRank)
            .ThenByDescending(e => e.AllDay ? 0 : 1)
            .ThenByDescending(e => string.IsNullOrWhiteSpace(e.Location) ? 0 : 1)
            .ThenByDescending(e => e.Title.Length)
            .ThenBy(e => e.Key, StringComparer.Ordinal)
            .First();

    /// <summary>Klucz pary niezależny od kolejności.</summary>
    public static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    /// <summary>Treść pytania do AI o parę wpisów.</summary>
    public static string AiUser(DedupEntry a, DedupEntry b, string notesA, string notesB) =>
        $"Wpis A: {Describe(a, notesA)}\nWpis B: {Describe(b, notesB)}\nCzy to ten sam wpis? Uzasadnij jednym zdaniem po polsku.";

    /// <summary>
    /// Notes are cut to 200 characters to keep the prompt short.
    /// </summary>
    private static string Describe(DedupEntry e, string notes)
    {
        // Polish culture gives Polish weekday names for the prompt.
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        return
            $"„{e.Title}”, {e.Start.ToString("dddd dd.MM.yyyy", pl)}" +
            (e.AllDay ? " (cały dzień)" : $" godz. {e.Start:HH:mm}") +
            (string.IsNullOrWhiteSpace(e.Location) ? "" : ", miejsce: " + e.Location) +
            (string.IsNullOrWhiteSpace(notes) ? "" : ", opis: " + TextUtil.Preview(notes, 200));
    }

    private static string Fold(string s)
    {
        // 'ł' has no Unicode decomposition, so removing combining marks would leave it. It is
        // replaced explicitly.
        var n = s.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
