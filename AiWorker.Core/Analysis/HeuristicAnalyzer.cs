/*
 * Classifies one message offline with keyword and regex heuristics and fills an AnalysisResult.
 * Analyze builds a folded copy of the subject and body and of the sender fields. It turns keyword
 * hits into flags, then into categories, importance, urgency and a phishing flag. PolishDateParser
 * supplies deadlines, and the body sentences drive task extraction for incoming mail or commitment
 * and delegation extraction for outgoing mail. MakeTaskTitle turns request sentences into
 * imperative titles. DetectMissingInfo runs last and reads the importance already set, so Analyze
 * must assign Importance before calling it.
 */
using System.Text.RegularExpressions;
using AiWorker.Core.Domain;

namespace AiWorker.Core.Analysis;

/// <summary>
/// Offline analiza wiadomości po słowach kluczowych (język polski).
/// </summary>
public static partial class HeuristicAnalyzer
{
    /// <summary>
    /// The keyword lists are written lowercase without Polish diacritics because they are compared
    /// against folded text. This list is also checked against the folded sender address and name,
    /// so a sender containing "noreply" alone marks the message as a newsletter.
    /// </summary>
    private static readonly string[] NewsletterWords =
    {
        "newsletter", "unsubscribe", "wypisz sie", "rezygnacja z subskrypcji", "webinar", "promocj",
        "oferta specjalna", "zapisz sie", "no-reply", "noreply", "marketing"
    };

    private static readonly string[] SpamWords =
    {
        "wygrales", "wygrana", "lottery", "bitcoin", "kryptowalut", "viagra", "pozyczka bez", "zarobek", "inheritance"
    };

    /// <summary>
    /// These words are matched with a leading word boundary only, so "atak" hits "atakiem" but not
    /// a word that merely contains it. They are ignored entirely when the message is a newsletter.
    /// </summary>
    private static readonly string[] SecurityWords =
    {
        "alert", "incydent", "phishing", "malware", "ransomware", "podatnosc", "vulnerability", "cert pl", "cert gov",
        "csirt", "ostrzezenie", "zagrozeni", "atak", "naruszeni", "wyciek", "defender", "eset", "wazuh", "siem", "edr",
        "kompromitac", "cve"
    };

    private static readonly string[] MeetingWords =
    {
        "spotkani", "zaproszenie", "teams microsoft com", "microsoft teams", "wideokonferencj", "narad", "posiedzeni", "warsztat", "szkoleni"
    };

    private static readonly string[] InvoiceWords =
    {
        "faktur", "proforma", "invoice", "rachunek nr", "nota obciazeniowa", "fv "
    };

    private static readonly string[] DocWords =
    {
        "dokumentacj", "procedur", "polityk", "instrukcj", "regulamin", "projekt dokumentu", "zalacznik", "specyfikacj", "opz", "swz"
    };

    /// <summary>
    /// Used twice: once on the whole folded text to set NeedsReply, and again per sentence to pick
    /// which sentences become tasks or delegations.
    /// </summary>
    private static readonly string[] ReplyPatterns =
    {
        // prośby o odpowiedź / informację
        "prosze o odpowiedz", "prosze o informacj", "prosze o potwierdzeni", "prosze o opini",
        "czy moglby", "czy moglaby", "czy mozesz", "czy mozecie", "daj znac", "dajcie znac",
        "prosze o kontakt", "czekam na odpowiedz", "prosze o stanowisko", "uprzejmie prosze o informacj",
        "prosze o decyzj", "czy jest mozliwosc", "czy wyrazasz zgode"
    };

    private static readonly string[] ActionPatterns =
    {
        // prośby o działanie
        "prosze o przygotowani", "prosze przygotowac", "prosze o przeslani", "prosze przeslac",
        "prosze o uzupelnieni", "prosze uzupelnic", "prosze o weryfikacj", "prosze zweryfikowac",
        "prosze o sprawdzeni", "prosze sprawdzic", "nalezy", "prosze o wykonani", "prosze wykonac",
        "prosze o przekazani", "prosze przekazac", "prosze o zgloszeni", "prosze zglosic", "prosze o podpisani",
        "prosze podpisac", "uprzejmie prosze", "prosimy o", "zobowiazuje", "polecam", "do realizacji",
        "prosze o zapoznanie", "prosze o przejscie", "prosze o udzial", "prosze o dostarczeni",
        "prosze o opracowani", "prosze opracowac"
    };

    /// <summary>
    /// Matched as whole words, with boundaries on both sides, only in outbound mail; a hit makes
    /// the sentence a commitment even if it also contains a request pattern.
    /// </summary>
    private static readonly string[] CommitmentVerbs =
    {
        "przygotuje", "przesle", "wysle", "sprawdze", "zrobie", "dostarcze", "przekaze", "odpowiem",
        "uzupelnie", "zweryfikuje", "zadzwonie", "potwierdze", "opracuje", "zajme sie", "dopilnuje",
        "zorganizuje", "poprawie", "zaktualizuje", "dam znac", "wrocimy", "wroce z odpowiedzia", "zglosze", "umowie"
    };

    /// <summary>
    /// Prefixes matched with a leading word boundary; a sentence must contain one of them before
    /// DetectMissingInfo looks for a date in it.
    /// </summary>
    private static readonly string[] EventNouns =
    {
        "spotkani", "test", "szkoleni", "wizyt", "przeglad", "kontrol", "warsztat", "wdrozeni", "narad",
        "prezentacj", "audyt", "odbior", "wylaczeni", "migracj", "call"
    };

    /// <summary>
    /// Entries such as "pok " and "ul " end in a space, which is why DetectMissingInfo appends a
    /// space to each sentence: they can then match a word at the very end.
    /// </summary>
    private static readonly string[] PlaceWords =
    {
        "sala", "sali", "pok ", "pokoj", "teams", "online", "zdaln", "ul ", "budyn", "siedzib", "gabinet", "link", "zoom", "webex", "stacjonarn", "pietro"
    };

    /// <summary>
    /// MakeTaskTitle tries these longest noun first, so "zapoznanie się z" wins over "zapoznanie
    /// się" and keeps the preposition in the verb form.
    /// </summary>
    private static readonly (string noun, string verb)[] NounToVerb =
    {
        ("przygotowanie", "Przygotować"), ("przekazanie", "Przekazać"), ("przesłanie", "Przesłać"),
        ("uzupełnienie", "Uzupełnić"), ("weryfikację", "Zweryfikować"), ("sprawdzenie", "Sprawdzić"),
        ("potwierdzenie", "Potwierdzić"), ("podpisanie", "Podpisać"), ("opracowanie", "Opracować"),
        ("zapoznanie się z", "Zapoznać się z"), ("zapoznanie się", "Zapoznać się"), ("przejście", "Przejść"),
        ("informację", "Przekazać informację:"), ("odpowiedź", "Odpowiedzieć"), ("udział", "Wziąć udział"),
        ("wykonanie", "Wykonać"), ("zgłoszenie", "Zgłosić"), ("dostarczenie", "Dostarczyć"),
        ("opinię", "Wydać opinię:"), ("stanowisko", "Przedstawić stanowisko:"),
        ("samodzielne przejście", "Samodzielnie przejść"), ("akceptację", "Zaakceptować"), ("decyzję", "Podjąć decyzję:")
    };

    /// <summary>Wyszukuje sygnatury spraw EZD/PUB (np. IT.080.151.2026).</summary>
    [GeneratedRegex(@"\b([A-Z]{1,5}(?:\.[A-Z0-9]{1,6}){1,6}\.\d{4})\b")]
    public static partial Regex EzdSignature();

    /// <summary>Słowa kluczowe typowych tematów roboczych w zespole bezpieczeństwa.</summary>
    [GeneratedRegex(@"\b(SZBI|NIS2|KSC|RODO|IOD|EZD(?: RP)?|ITSM|IAM|SOC|SIEM|BCP|DRP|ISO ?27001|KRI|UKSC|CSIRT ?\w*|LOG ?Plus|ServiceDesk|Cyberbezpieczny Rz[aą]d)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TopicTokens();

    public static AnalysisResult Analyze(AnalysisInput i)
    {
        var r = new AnalysisResult();
        // The subject is concatenated as is, while the body is guarded against null; sentences are
        // taken from the body only.
        var body = i.Body ?? "";
        var all = i.Subject + "\n" + body;
        var folded = TextUtil.Fold(all);
        var fromF = TextUtil.Fold(i.FromEmail + " " + i.From);
        var sentences = TextUtil.Sentences(body).ToList();

        // Newsletter przed analizą (nie traktujemy go jako alertu, pomimo słów ostrzegawczych)
        var isNewsletter = i.HasListUnsubscribe || NewsletterWords.Any(w => folded.Contains(w) || fromF.Contains(w));
        var isSpam = SpamWords.Any(folded.Contains);
        var isAlert = SecurityWords.Any(w => Regex.IsMatch(folded, @"\b" + Regex.Escape(w))) && !isNewsletter;
        var isMeeting = MeetingWords.Any(folded.Contains);
        var isInvoice = InvoiceWords.Any(folded.Contains);
        var hasDocs = DocWords.Any(folded.Contains) || i.Attachments.Count > 0;

        var isOutbound = i.Direction == MessageDirection.Outbound;
        // A question mark only counts toward NeedsReply when the message is addressed directly to
        // me.
        var hasQuestionToMe = sentences.Any(s => s.TrimEnd().EndsWith('?'));
        var needsReply = !isOutbound && !isNewsletter && !isSpam &&
                         (ReplyPatterns.Any(folded.Contains) || (i.IsDirectlyToMe && hasQuestionToMe));
        var needsAction = !isOutbound && !isNewsletter && !isSpam && ActionPatterns.Any(folded.Contains);

        var cats = new List<string>();
        // Spam and newsletter are mutually exclusive; spam takes precedence. The order of
        // additions sets priority, since Category becomes the first entry.
        if (isSpam) cats.Add("spam");
        else if (isNewsletter) cats.Add("newsletter");
        if (isAlert) cats.Add("alert_bezpieczenstwa");
        if (needsReply) cats.Add("wymaga_odpowiedzi");
        if (needsAction) cats.Add("wymaga_dzialania");
        if (isMeeting) cats.Add("spotkanie");
        if (isInvoice) cats.Add("faktura");
        if (hasDocs) cats.Add("dokumentacja");

        var date = PolishDateParser.FindDeadline(all, i.Date);
        // A date alone adds "termin" only if it is a real deadline; otherwise it must come with a
        // reply or action request.
        if (date != null && (needsAction || needsReply || date.IsDeadline)) cats.Add("termin");

        if (cats.Count == 0) cats.Add("informacyjne");
        r.Categories = cats;
        r.Category = cats[0];

        r.NeedsReply = needsReply;
        r.NeedsAction = needsAction;

        // Spam or newsletter always yields low importance, even when a security alert or a request
        // was detected.
        r.Importance = isSpam || isNewsletter ? "malo_istotne" :
            (needsReply || needsAction || isAlert) ? "wazne" : "informacyjne";
        r.Topic = TextUtil.NormalizeSubject(i.Subject);
        // The summary skips greeting sentences and falls back to the normalized subject when no
        // other sentence exists.
        r.Summary = TextUtil.Preview(sentences.FirstOrDefault(s => !s.StartsWith("Dzień dobry", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("Witam", StringComparison.OrdinalIgnoreCase)) ?? r.Topic, 200);

        // Sygnatura sprawy i znany temat z treści
        r.CaseSignature = EzdSignature().Match(all) is { Success: true } sig ? sig.Value : null;
        var topic = TopicTokens().Match(all);
        r.CaseName = topic.Success ? NormalizeTopic(topic.Value) : null;

        // Pilność
        r.Urgency = date == null ? ((needsAction || needsReply) ? 3 : 1) : (date.Date.Date - i.Now.Date).TotalDays switch
        {
            <= 0 => 9,
            <= 1 => 8,
            <= 3 => 6,
            <= 7 => 4,
            _ => 2
        };
        // Urgent wording raises urgency to at least 8 but never lowers a higher value such as 9.
        if (folded.Contains("pilne") || folded.Contains("pilnie") || folded.Contains("niezwlocznie") || folded.Contains("asap"))
            r.Urgency = Math.Max(r.Urgency, 8);

        r.Security = new SecurityDto { IsAlert = isAlert, PhishingSuspected = LooksLikePhishing(folded, i) };
        if (r.Security.PhishingSuspected)
            r.Security.Reason = "Wzorce typowe dla phishingu (prośba o logowanie/hasło/płatność, ponaglenie).";

        // Zadania i deleg. z całej treści
        if (!isOutbound)
        {
            foreach (var s in sentences)
            {
                var sf = TextUtil.Fold(s);
                if (ActionPatterns.Any(sf.Contains) || ReplyPatterns.Any(sf.Contains))
                {
                    // A deadline found in the sentence itself takes precedence over the
                    // message-level deadline.
                    var d = PolishDateParser.FindDeadline(s, i.Date) ?? date;
                    r.Tasks.Add(new TaskDto
                    {
                        Title = MakeTaskTitle(s),
                        Description = TextUtil.Preview(s, 300),
                        Deadline = d?.Date.ToString("yyyy-MM-dd"),
                        DeadlineTime = d?.HasTime == true ? d.Date.ToString("HH:mm") : null,
                        DeadlineText = d?.Text,
                        Priority = r.Urgency >= 8 ? "high" : r.Urgency >= 4 ? "medium" : "low",
                        Assignee = "me",
                        RequestedBy = i.From,
                        Confidence = 0.5
                    });
                    // At most three tasks are extracted per message.
                    if (r.Tasks.Count >= 3) break;
                }
            }
        }
        else
        {
            // zobowiązania i prośby w wiadomości wysłanej (ja => ktoś)
            var otherSide = i.To.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            // A `"Name" <addr>` entry is reduced to Name by removing the bracketed part and
            // surrounding quotes.
            if (otherSide != null && otherSide.Contains('<'))
                otherSide = Regex.Replace(otherSide, @"<.*?>", "").Trim().Trim('"');
            foreach (var s in sentences)
            {
                var sf = TextUtil.Fold(s);
                var d = PolishDateParser.FindDeadline(s, i.Date);
                if (CommitmentVerbs.Any(v => Regex.IsMatch(sf, @"\b" + Regex.Escape(v) + @"\b")))
                {
                    r.Commitments.Add(new CommitmentDto
                    {
                        What = TextUtil.Preview(s, 200),
                        ToWhom = otherSide,
                        Deadline = d?.Date.ToString("yyyy-MM-dd"),
                        DeadlineTime = d?.HasTime == true ? d.Date.ToString("HH:mm") : null,
                        DeadlineText = d?.Text,
                        Confidence = 0.5
                    });
                }
                else if (ActionPatterns.Any(sf.Contains) || ReplyPatterns.Any(sf.Contains))
                {
                    r.Delegations.Add(new DelegationDto
                    {
                        What = TextUtil.Preview(s, 200),
                        ToWhom = otherSide,
                        Deadline = d?.Date.ToString("yyyy-MM-dd"),
                        DeadlineText = d?.Text,
                        Expects = "Odpowiedzi lub realizacji prośby",
                        Confidence = 0.5
                    });
                }
                // Commitments and delegations together are capped at four sentences.
                if (r.Commitments.Count + r.Delegations.Count >= 4) break;
            }
        }

        // Kilka delegacji łączymy w jedną
        if (r.Delegations.Count > 1)
        {
            // Multiple delegations collapse into the first one: texts are joined and cut to 300
            // characters, and a missing deadline is taken from the first later delegation that has
            // one.
            var first = r.Delegations[0];
            first.What = TextUtil.Preview(string.Join(" ", r.Delegations.Select(d => d.What)), 300);
            first.Deadline ??= r.Delegations.Select(d => d.Deadline).FirstOrDefault(d => d != null);
            first.DeadlineText ??= r.Delegations.Select(d => d.DeadlineText).FirstOrDefault(d => d != null);
            r.Delegations = new List<DelegationDto> { first };
        }

        // Titles are built after the merge so the joined text is shortened into one imperative
        // title.
        foreach (var d in r.Delegations)
            d.What = MakeTaskTitle(d.What);

        DetectMissingInfo(i, sentences, r);
        return r;
    }

    private static void DetectMissingInfo(AnalysisInput i, List<string> sentences, AnalysisResult r)
    {
        // Wiadomości mało istotne pomijamy.
        if (r.Importance == "malo_istotne")
            return;

        foreach (var s in sentences)
        {
            var sf = TextUtil.Fold(s) + " ";
            // Rozpoznajemy, czy zdanie zapowiada wydarzenie
            bool isEvent = EventNouns.FirstOrDefault(n => Regex.IsMatch(sf, @"\b" + n)) != null;
            if (!isEvent) continue;

            var dates = PolishDateParser.FindAll(s, i.Date);
            if (dates.Count == 0) continue;

            // Only the first date in the sentence is checked for completeness.
            var cand = dates[0];
            var missing = new List<string>();
            // A time counts as present if the parser found one or the sentence mentions "godz" or
            // "o" followed by a digit.
            if (!cand.HasTime && !Regex.IsMatch(sf, @"\b(godz|o \d)")) missing.Add("godzina");
            if (!PlaceWords.Any(sf.Contains)) missing.Add("miejsce lub forma (stacjonarnie / Teams)");
            if (cand.IsVague) missing.Add("dokładna data");

            if (missing.Count > 0)
            {
                var quote = TextUtil.Preview(s, 160);
                r.MissingInfo.Add(new MissingInfoDto
                {
                    Issue = $"Niepełna informacja: „{quote}”",
                    Missing = missing,
                    SuggestedReply = $"Dzień dobry,\n\ndziękuję za wiadomość. Proszę o doprecyzowanie: {string.Join(", ", missing)} " +
                                     $"– dotyczy: {cand.Text} ({cand.Date:dd.MM.yyyy}).\n\nZ poważaniem"
                });

                // Category was already taken from the list, so adding "termin" here affects only
                // Categories. At most two missing-info entries are produced.
                if (!r.Categories.Contains("termin")) r.Categories.Add("termin");
                if (r.MissingInfo.Count >= 2) break;
            }
        }
    }

    private static bool LooksLikePhishing(string folded, AnalysisInput i)
    {
        // Internal messages are never flagged; external ones need at least two distinct phrases,
        // e.g. "kliknij" and "haslo".
        if (!i.IsExternal) return false;
        var hits = 0;
        foreach (var w in new[] { "zaloguj", "haslo", "weryfikacja konta", "potwierdz dane", "kliknij", "blokada konta", "wygasa", "platnosc", "przelew", "dopłat", "doplat", "paczka zatrzymana" })
            if (folded.Contains(w)) hits++;
        return hits >= 2;
    }

    private static string MakeTaskTitle(string sentence)
    {
        // wytnij uprzejmości z początku zdania, zostaw działanie
        var cleaned = Regex.Replace(sentence, @"^.*?\b(uprzejmie\s+)?(prosz[eę]|prosimy)\s+(o\s+)?", "", RegexOptions.IgnoreCase).Trim();
        cleaned = Regex.Replace(cleaned, @"^(pana|pani|państwa)\s+", "", RegexOptions.IgnoreCase);

        foreach (var (noun, verb) in NounToVerb.OrderByDescending(x => x.noun.Length))
        {
            if (cleaned.StartsWith(noun, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = verb + cleaned[noun.Length..];
                break;
            }
        }
        // Guard against an empty result before uppercasing the first character.
        if (cleaned.Length > 0) cleaned = char.ToUpper(cleaned[0]) + cleaned[1..];
        return TextUtil.Preview(cleaned.TrimEnd('.', '?', '!'), 140);
    }

    private static string NormalizeTopic(string token)
    {
        var t = token.Trim();
        // The folded token is compared with lowercase, diacritic-free forms; unmatched tokens are
        // uppercased, so "iso 27001" becomes "ISO 27001".
        return TextUtil.Fold(t) switch
        {
            "log plus" or "logplus" => "LOG Plus",
            "ezd" or "ezd rp" => "EZD RP",
            "cyberbezpieczny rzad" => "Cyberbezpieczny Rząd",
            "servicedesk" => "ServiceDesk",
            _ => t.ToUpperInvariant()
        };
    }
}
