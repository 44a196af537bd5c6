/*
 * Turns a mail user's plain-language instruction into a rule made of a scope (sender, domain,
 * subject phrase or all mail) and a set of action flags, and applies such rules to an analysis
 * result. The AI path builds its request from InterpretSystem, InterpretSchema and InterpretUser,
 * then reads the reply with ParseModel. The keyword-based Interpret must run first, because its
 * draft is ParseModel's fallback and supplies the rule's original text. Matches decides whether a
 * stored rule covers a given mail, Apply then overwrites fields of the AnalysisResult, and
 * Describe with ActionLabels builds the Polish summary shown to the user.
 */
using System.Text.Json;
using AiWorker.Core.Domain;

namespace AiWorker.Core.Analysis;

/// <summary>
/// Reguły użytkownika.
///
/// Polecenie użytkownika trafia do modelu AI, który tłumaczy je na regułę w formacie JSON.
/// Moduł deterministyczny (<see cref="Interpret"/>) służy jako fallback, gdy model jest niedostępny.
/// </summary>
public static partial class RuleEngine
{
    /// <summary>
    /// The action and scope names listed here must equal the strings ParseModel maps, since any
    /// other action name becomes RuleAction.None and any other scope becomes Global.
    /// </summary>
    public const string InterpretSystem =
        "Zamieniasz polecenie użytkownika (pracownika urzędu) dotyczące obsługi jego poczty na regułę w formacie JSON.\n" +
        "Zwracasz wyłącznie JSON zgodny ze schematem.\n" +
        "scope: \"sender\" (ten nadawca / ta osoba / „taki mail” gdy podano nadawcę), \"domain\" (cała domena / urząd / instytucja),\n" +
        "\"subject\" (maile z określoną frazą w temacie), \"global\" (wszystkie maile).\n" +
        "scope_value: adres e-mail dla sender, domena (bez @) dla domain, fraza dla subject, null dla global.\n" +
        "actions – tylko z listy: not_phishing (to nie phishing/spam, mail jest OK), ignore_external (nie zwracaj uwagi,\n" +
        "że mail jest z zewnątrz / baner ZEWNĘTRZNY E-MAIL), add_to_calendar (dodaj do kalendarza), mark_important (zawsze ważne),\n" +
        "mark_low (mało istotne / ignoruj), no_tasks (nie twórz zadań). Jeśli polecenie nie pasuje do żadnej akcji – pusta lista\n" +
        "(zostanie użyte jako preferencja dla modelu).\n" +
        "summary: jedno zdanie po polsku, co reguła robi.";

    /// <summary>
    /// Only scope, actions and summary are required, so a reply may omit scope_value, and
    /// ParseModel then reads it as null.
    /// </summary>
    public const string InterpretSchema =
        "{\"type\":\"object\",\"properties\":{\n  \"scope\":{\"type\":\"string\",\"enum\":[\"sender\",\"domain\",\"subject\",\"global\"]},\n  \"scope_value\":{\"type\":[\"string\",\"null\"]},\n  \"actions\":{\"type\":\"array\",\"items\":{\"type\":\"string\",\"enum\":[\"not_phishing\",\"ignore_external\",\"add_to_calendar\",\"mark_important\",\"mark_low\",\"no_tasks\"]}},\n  \"summary\":{\"type\":\"string\"}},\n \"required\":[\"scope\",\"actions\",\"summary\"]}";

    /// <summary>Czy reguła dotyczy tego maila (po adresie, domenie, fragmencie tematu lub globalnie).</summary>
    public static bool Matches(UserRule rule, string? senderEmail, string? subject)
        => rule.Enabled && Matches(rule.Scope, rule.ScopeValue, senderEmail, subject);

    /// <summary>
    /// An empty or null value means a Sender, Domain or SubjectContains rule never matches. Only
    /// Global and a disabled rule ignore the value.
    /// </summary>
    public static bool Matches(RuleScope scope, string? value, string? senderEmail, string? subject)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        // A Sender rule needs the whole trimmed, lowercased address to be equal, so a matching
        // domain alone is not enough.
        var sender = (senderEmail ?? "").Trim().ToLowerInvariant();
        // For Domain the value's leading @ is dropped and the dot before the suffix is required:
        // value 'urzad.gov.pl' matches sender domain 'sub.urzad.gov.pl' but not 'xurzad.gov.pl'.
        return scope switch
        {
            RuleScope.Global => true,
            RuleScope.Sender => v.Length > 0 && sender == v,
            RuleScope.Domain => v.Length > 0 && ((TextUtil.EmailDomain(sender) == v.TrimStart('@')) || TextUtil.EmailDomain(sender).EndsWith("." + v.TrimStart('@'))),
            RuleScope.SubjectContains => v.Length > 0 && TextUtil.Fold(subject).Contains(TextUtil.Fold(v)),
            _ => false
        };
    }

    /// <summary>
    /// Znacznik poczty zewnętrznej dodawany do tematu maila
    /// (np. ZEWNĘTRZNY E-MAIL!! / ZEWNĘTRZNA WIADOMOŚĆ / [ZEWNĘTRZNY E-MAIL!!]).
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\[?\s*(ZEWN[ĘE]TRZNY|EXTERNAL)\s+(E-?MAIL|MAIL|WIADOMO[ŚS][ĆC])\s*\]?:?|\bZEWN[ĘE]TRZNY E-?MAIL\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ExternalBanner();

    /// <summary>Usuwa z ciągu (tematu) fragment dodawany przez program wysyłkowy (ZEWNĘTRZNY E-MAIL!! itp.).</summary>
    public static string StripExternalBanner(string? text)
        => ExternalBanner().Replace(text ?? "", " ").Trim();

    /// <summary>Nakłada działania reguły na wynik analizy deterministycznie (po odpowiedzi modelu).</summary>
    public static void Apply(AnalysisResult r, RuleAction actions)
    {
        // NotPhishing reuses the trusted-sender treatment. It clears the phishing flag and reason,
        // removes the spam category, and lifts a low importance to 'wazne' or 'informacyjne'
        // unless the mail is a newsletter.
        if (actions.HasFlag(RuleAction.NotPhishing))
            SenderTrust.Apply(r, SenderTrust.Trusted);
        // Unlike NotPhishing, this leaves categories and importance untouched and only drops the
        // phishing suspicion.
        if (actions.HasFlag(RuleAction.IgnoreExternal))
        {
            r.Security.PhishingSuspected = false;
            r.Security.Reason = null;
        }
        if (actions.HasFlag(RuleAction.NoTasks))
            r.Tasks.Clear();
        if (actions.HasFlag(RuleAction.MarkImportant))
            r.Importance = "wazne";
        // This runs after MarkImportant, so if both flags are set the final importance is
        // 'malo_istotne'.
        if (actions.HasFlag(RuleAction.MarkLow))
        {
            r.Importance = "malo_istotne";
            r.NeedsReply = false;
            r.NeedsAction = false;
            r.Urgency = 0;
        }
    }

    // ---- Fallback deterministyczny (gdy model jest niedostępny) ----------------------------------

    [System.Text.RegularExpressions.GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")]
    private static partial System.Text.RegularExpressions.Regex EmailRx();

    /// <summary>
    /// Group 1 is the dotted name after a word beginning 'domen' or after '@'. For example, 'z
    /// domeny urzad.gov.pl' yields 'urzad.gov.pl'. A full address never gets here, because EmailRx
    /// is tried first.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:domen\w*|@)\s*([\w-]+(\.[\w-]+)+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex DomainRx();

    /// <summary>
    /// Group 1 is the phrase in quotes after a word starting 'temat', with an optional word
    /// starting 'zawiera' in between. The opening quote may be „ " ' « and the closing one " ” ' ».
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"temat\w*\s+(?:zawiera\w*\s+)?[„""'«]([^""”'»]+)[""”'»]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SubjectRx();

    /// <summary>Prosta interpretacja bez AI (słowa kluczowe po polsku). Zwraca szkic reguły.</summary>
    public static RuleDraft Interpret(string text, string? senderEmail, string? subject)
    {
        // The space padding lets a keyword that starts with a space, such as ' wazn', match the
        // first word. It also keeps that keyword from matching inside a longer word like
        // 'niewazne'.
        var f = " " + TextUtil.Fold(text) + " ";
        bool ContainsAny(params string[] words) => words.Any(w => f.Contains(w));
        RuleAction actions = RuleAction.None;

        // Each keyword group adds its flag on its own, so one instruction can yield several
        // actions.
        if (ContainsAny(new[] { "kalendarz", "terminarz" })) actions |= RuleAction.AddToCalendar;
        if (ContainsAny(new[] { "z zewnatrz", "zewnetrzn", "external" })) actions |= RuleAction.IgnoreExternal;
        if (ContainsAny(new[] { "phishing", "nie jest spam", "to nie spam", "nie spam", "bezpieczn", "zaufan", "jest ok", "mail ok", "jest w porzadku", "ufam" })) actions |= RuleAction.NotPhishing;
        if (ContainsAny(new[] { "nie tworz zadan", "bez zadan", "nie dodawaj zadan", "zadnych zadan" })) actions |= RuleAction.NoTasks;
        if (ContainsAny(new[] { " wazn", "pilne", "priorytet", "zawsze pokazuj" })) actions |= RuleAction.MarkImportant;
        if (ContainsAny(new[] { "nieistotn", "malo istotn", "ignoruj", "nie interesuj", "newsletter", "nie zwracaj uwagi na takie" })) actions |= RuleAction.MarkLow;

        // When both importance flags are found, the low mark wins, just as Apply would let MarkLow
        // win.
        if (actions.HasFlag(RuleAction.MarkLow) && actions.HasFlag(RuleAction.MarkImportant)) actions &= ~RuleAction.MarkImportant;
        // "nie zwracaj uwagi na takie" (mark such mail low) together with an external keyword drops
        // IgnoreExternal. It is kept only if the text also contains "nieistotn" or "ignoruj takie".
        if (actions.HasFlag(RuleAction.IgnoreExternal) && ContainsAny(new[] { "nie zwracaj uwagi na takie" })
            && !ContainsAny(new[] { "nieistotn", "ignoruj takie" }))
            actions &= ~RuleAction.IgnoreExternal;

        // Zakres
        RuleScope scope;
        string? value;
        // Scope is chosen in priority order: an address in the text, then a domain, a quoted
        // subject phrase, all-mail words, and finally the current mail's sender. Example: 'maile z
        // tej domeny to nie spam' with a sender gives a Domain rule on the sender's domain with
        // NotPhishing.
        var em = EmailRx().Match(text);
        if (em.Success) { scope = RuleScope.Sender; value = em.Value.ToLowerInvariant(); }
        else
        {
            var dm = DomainRx().Match(text);
            if (dm.Success) { scope = RuleScope.Domain; value = dm.Groups[1].Value.ToLowerInvariant(); }
            else
            {
                var sm = SubjectRx().Match(text);
                // The subject phrase keeps its case, because Matches folds both sides before
                // comparing.
                if (sm.Success) { scope = RuleScope.SubjectContains; value = sm.Groups[1].Value.Trim(); }
                else if (ContainsAny(new[] { "wszystkie maile", "kazdy mail", "zawsze ", "wszystkich maili", "wszystkie wiadomosci" }))
                {
                    // All-mail words start as Global, but a phrase pointing at this domain or this
                    // sender narrows the scope when the mail's sender is known.
                    scope = RuleScope.Global; value = null;
                    if (senderEmail != null && ContainsAny(new[] { "z tej domeny", "z tego urzedu", "z tej instytucji", "z tej firmy" }))
                    { scope = RuleScope.Domain; value = TextUtil.EmailDomain(senderEmail); }
                    else if (senderEmail != null && ContainsAny(new[] { "od tego nadawcy", "od tej osoby", "od niego", "od niej" }))
                    { scope = RuleScope.Sender; value = senderEmail.ToLowerInvariant(); }
                }
                else if (senderEmail != null && ContainsAny(new[] { "z tej domeny", "z tego urzedu", "z tej instytucji", "z tej firmy" }))
                { scope = RuleScope.Domain; value = TextUtil.EmailDomain(senderEmail); }
                else if (senderEmail != null)
                { scope = RuleScope.Sender; value = senderEmail.ToLowerInvariant(); }
                else
                { scope = RuleScope.Global; value = null; }
            }
        }

        // The draft's summary is built with Describe, so the text shown to the user always
        // reflects the scope and actions actually chosen.
        return new RuleDraft(text.Trim(), scope, value, actions, Describe(scope, value, actions));
    }

    /// <summary>Opis reguły po polsku (też używany do komunikatu zwrotnego).</summary>
    public static string Describe(RuleScope scope, string? value, RuleAction actions)
    {
        var who = scope switch
        {
            RuleScope.Sender => $"maile od {value}",
            RuleScope.Domain => $"maile z domeny {value}",
            RuleScope.SubjectContains => $"maile z „{value}” w temacie",
            _ => "wszystkie maile"
        };
        var acts = ActionLabels(actions).ToList();
        return Capitalize(who) + ": " + (acts.Count > 0 ? string.Join(", ", acts) + "." : "polecenie przekazywane modelowi AI jako Twoja preferencja.");
    }

    /// <summary>
    /// Labels come out in this fixed order, whatever order the flags were set in.
    /// </summary>
    public static IEnumerable<string> ActionLabels(RuleAction a)
    {
        if (a.HasFlag(RuleAction.NotPhishing)) yield return "to nie phishing ani spam";
        if (a.HasFlag(RuleAction.IgnoreExternal)) yield return "nie zwracaj uwagi, że są z zewnątrz";
        if (a.HasFlag(RuleAction.AddToCalendar)) yield return "dodaj do kalendarza";
        if (a.HasFlag(RuleAction.MarkImportant)) yield return "zawsze ważne";
        if (a.HasFlag(RuleAction.MarkLow)) yield return "mało istotne";
        if (a.HasFlag(RuleAction.NoTasks)) yield return "nie twórz zadań";
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>Treść pytania do modelu tłumaczącego polecenie użytkownika na JSON-regułę.</summary>
    public static string InterpretUser(string text, string? senderEmail, string? subject)
        => "Polecenie: " + text + "\n"
           + (senderEmail == null ? "Brak kontekstu maila.\n" : $"Kontekst – mail od: {senderEmail} (domena {TextUtil.EmailDomain(senderEmail)}), temat: {subject}\n");

    /// <summary>Parsuje odpowiedź modelu (JSON) do szkicu reguły; przy błędzie zwraca <paramref name="fallback"/>.</summary>
    public static RuleDraft ParseModel(string json, RuleDraft fallback)
    {
        try
        {
            // Slicing from the first '{' to the last '}' skips any text the model wraps around the
            // JSON. If a brace is missing or the braces are out of order, the slice throws
            // ArgumentOutOfRangeException, and the catch turns that into the fallback.
            var start = json.IndexOf('{');
            var end = json.LastIndexOf('}');
            using var doc = JsonDocument.Parse(json[start..(end + 1)]);
            var root = doc.RootElement;
            // A missing key throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException, and both lead to the fallback. An unknown scope string
            // becomes Global.
            var scope = root.GetProperty("scope").GetString() switch
            {
                "sender" => RuleScope.Sender,
                "domain" => RuleScope.Domain,
                "subject" => RuleScope.SubjectContains,
                _ => RuleScope.Global
            };
            // A scope_value that is missing, null or not a string is treated as null.
            var value = root.TryGetProperty("scope_value", out var sv) && sv.ValueKind == JsonValueKind.String
                ? sv.GetString()?.Trim() : null;
            // A non-global scope without a value takes both the scope and the value from the
            // deterministic draft. That value is then normalized by the two lines below like the
            // model's own value.
            if (scope != RuleScope.Global && string.IsNullOrWhiteSpace(value)) { scope = fallback.Scope; value = fallback.ScopeValue; }
            if (scope == RuleScope.Domain) value = value?.TrimStart('@').ToLowerInvariant();   // domena bez „@”
            if (scope == RuleScope.Sender) value = value?.ToLowerInvariant();
            RuleAction actions = RuleAction.None;
            // A missing actions key, or one that is not an array, throws, and the whole fallback
            // draft is returned.
            foreach (var a in root.GetProperty("actions").EnumerateArray())
                actions |= a.GetString() switch
                {
                    "not_phishing" => RuleAction.NotPhishing,
                    "ignore_external" => RuleAction.IgnoreExternal,
                    "add_to_calendar" => RuleAction.AddToCalendar,
                    "mark_important" => RuleAction.MarkImportant,
                    "mark_low" => RuleAction.MarkLow,
                    "no_tasks" => RuleAction.NoTasks,
                    _ => RuleAction.None
                };
            // Only four of the fallback's flags survive, so the importance marks are dropped. A
            // fallback of NotPhishing|MarkLow with an empty model list gives just NotPhishing.
            if (actions == RuleAction.None)        // model nie rozpoznał polecenia – zachowaj rozumienie deterministyczne
                actions = fallback.Actions & (RuleAction.NotPhishing | RuleAction.IgnoreExternal | RuleAction.AddToCalendar | RuleAction.NoTasks);
            // The rule keeps the user's original text from the fallback. Any summary the model
            // wrote is ignored and rebuilt by Describe.
            return new RuleDraft(fallback.Text, scope, value, actions, Describe(scope, value, actions));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            // Only the four listed exception kinds return the unchanged fallback. Any other
            // exception propagates to the caller.
            return fallback;
        }
    }
}

/// <summary>Szkic reguły: polecenie w zwykłym języku + rozpoznany zakres i działania.</summary>
public sealed record RuleDraft(string Text, RuleScope Scope, string? ScopeValue, RuleAction Actions, string Summary);
