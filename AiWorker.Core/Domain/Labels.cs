/*
 * Maps the domain enums to the Polish labels and CSS class names shown in the interface, and
 * formats dates with Polish day and month names. The category table drives both the category label
 * and the splitting of combined category flags, so its order is the order of any joined label. The
 * other mappings are independent switches, each ending in a fallback arm, so an unlisted enum
 * value still gets a label instead of throwing.
 */
using System.Linq;

namespace AiWorker.Core.Domain;

/// <summary>Etykiety (po polsku) dla typów wyliczeniowych – używane w interfejsie.</summary>
public static class Labels
{
    /// <summary>
    /// Order matters: Split walks this table, so a combined category is listed from security alert
    /// down to spam. A MailCategory flag with no entry here is silently dropped from split output
    /// and from joined labels.
    /// </summary>
    public static readonly (MailCategory Value, string Label)[] CategoryLabels =
    [
        (MailCategory.SecurityAlert, "Alert bezpieczeństwa"),
        (MailCategory.RequiresReply, "Wymaga odpowiedzi"),
        (MailCategory.RequiresAction, "Wymaga działania"),
        (MailCategory.Deadline, "Termin"),
        (MailCategory.Meeting, "Spotkanie"),
        (MailCategory.Invoice, "Faktura"),
        (MailCategory.Documentation, "Dokumentacja"),
        (MailCategory.Informational, "Informacyjne"),
        (MailCategory.Newsletter, "Newsletter"),
        (MailCategory.Spam, "Spam")
    ];

    /// <summary>Kategorie wiadomości mogą być podwójnie — "wymaga odpowiedzi / wymaga działania / alert".</summary>
    public static string Label(this MailCategory c)
    {
        // An exact match with a single-flag entry wins first. Otherwise the value is split into
        // the table flags it contains, each labelled through this same method, and the labels are
        // joined. For example, RequiresReply|Deadline gives "Wymaga odpowiedzi, Termin".
        foreach (var (value, label) in CategoryLabels)
            if (c == value) return label;

        // Each element from Split is a table value, so the nested Label call returns on the first
        // loop. A value that contains none of the table's flags splits into nothing and yields an
        // empty string.
        return string.Join(", ", c.Split().Select(Label));
    }

    /// <summary>Pojedyncze kategorie wchodzące w skład kombinacji, w kolejności alarmowej.</summary>
    public static IEnumerable<MailCategory> Split(this MailCategory c) =>
        CategoryLabels.Select(x => x.Value).Where(x => c.HasFlag(x));

    /// <summary>
    /// Low, and any value not listed, falls through to the last arm.
    /// </summary>
    public static string Label(this PriorityLevel p) => p switch
    {
        PriorityLevel.Critical => "krytyczny",
        PriorityLevel.High     => "wysoki",
        PriorityLevel.Medium   => "średni",
        _                      => "niski",
    };

    /// <summary>Nazwa klasy CSS dla priorytetu (badge w widokach).</summary>
    public static string Css(this PriorityLevel p) => p switch
    {
        PriorityLevel.Critical => "crit",
        PriorityLevel.High     => "high",
        PriorityLevel.Medium   => "med",
        _                      => "low",
    };

    /// <summary>
    /// Every importance level other than Informational and Important gets the low-importance label.
    /// </summary>
    public static string Label(this ImportanceLevel i) => i switch
    {
        ImportanceLevel.Informational => "Informacyjne – bez działania",
        ImportanceLevel.Important     => "Ważne – wymagają reakcji",
        _                             => "Mało istotne / spam / newsletter",
    };

    /// <summary>
    /// Unlisted statuses show their enum name from ToString rather than a Polish label.
    /// </summary>
    public static string Label(this WorkItemStatus s) => s switch
    {
        WorkItemStatus.Open           => "otwarte",
        WorkItemStatus.Done           => "wykonano",
        WorkItemStatus.Cancelled      => "anulowano",
        WorkItemStatus.AwaitingReply  => "czekam na odpowiedź",
        WorkItemStatus.Answered       => "odpowiedział(a)",
        WorkItemStatus.NoResponse     => "brak reakcji",
        _                             => s.ToString(),
    };

    /// <summary>
    /// Done and Answered share one class, and Open or any unlisted status gets "med".
    /// </summary>
    public static string Css(this WorkItemStatus s) => s switch
    {
        WorkItemStatus.Done or WorkItemStatus.Answered => "ok",
        WorkItemStatus.AwaitingReply                   => "info",
        WorkItemStatus.NoResponse                      => "crit",
        WorkItemStatus.Cancelled                       => "muted",
        _                                              => "med",
    };

    /// <summary>
    /// Any kind other than Task and Commitment gets the "Zlecone" label.
    /// </summary>
    public static string Label(this WorkItemKind k) => k switch
    {
        WorkItemKind.Task       => "Zadanie",
        WorkItemKind.Commitment => "Zobowiązanie",
        _                       => "Zlecone",
    };

    /// <summary>
    /// The fallback arm covers every kind not listed, with "inne" as its label.
    /// </summary>
    public static string Label(this EventKind k) => k switch
    {
        EventKind.Meeting       => "spotkanie",
        EventKind.Task          => "termin zadania",
        EventKind.ReplyDeadline => "termin odpowiedzi",
        EventKind.Delegation    => "delegacja",
        EventKind.Important     => "wydarzenie ważne",
        _                       => "inne",
    };

    /// <summary>
    /// These class names follow the same arms as the EventKind label above, so a kind added to one
    /// switch needs adding to the other.
    /// </summary>
    public static string Css(this EventKind k) => k switch
    {
        EventKind.Meeting       => "ev-meeting",
        EventKind.Task          => "ev-task",
        EventKind.ReplyDeadline => "ev-reply",
        EventKind.Delegation    => "ev-deleg",
        EventKind.Important     => "ev-important",
        _                       => "ev-other",
    };

    /// <summary>Klasa CSS wg poziomu powiadomienia (badge/kropka w widokach).</summary>
    public static string Css(this NotificationLevel l) => l switch
    {
        NotificationLevel.Critical => "crit",
        NotificationLevel.High     => "high",
        NotificationLevel.Medium   => "med",
        _                          => "info",
    };

    /// <summary>
    /// Low and any unlisted level share "info", the same text the Css mapping uses as its fallback.
    /// </summary>
    public static string Label(this NotificationLevel l) => l switch
    {
        NotificationLevel.Critical => "krytyczny",
        NotificationLevel.High     => "wysoki",
        NotificationLevel.Medium   => "średni",
        _                          => "info",
    };

    /// <summary>Kolorowa kropka odzwierciedlająca istotność (widoczna nawet bez CSS).</summary>
    public static string Emoji(this NotificationLevel l) => l switch
    {
        NotificationLevel.Critical => "🔴",
        NotificationLevel.High     => "🟠",
        NotificationLevel.Medium   => "🟡",
        _                          => "🔵",
    };

    /// <summary>
    /// Every role other than the three listed is labelled read-only.
    /// </summary>
    public static string Label(this UserRole r) => r switch
    {
        UserRole.Administrator => "Administrator",
        UserRole.Auditor       => "Audytor",
        UserRole.User          => "Użytkownik",
        _                      => "Tylko odczyt",
    };

    /// <summary>
    /// Any status beyond FinalReportSent, or an unlisted one, is shown as closed.
    /// </summary>
    public static string Label(this IncidentStatus s) => s switch
    {
        IncidentStatus.Detected          => "wykryty",
        IncidentStatus.EarlyWarningSent  => "wczesne ostrzeżenie wysłane",
        IncidentStatus.NotificationSent  => "zgłoszenie wysłane",
        IncidentStatus.FinalReportSent   => "raport końcowy wysłany",
        _                                => "zamknięty",
    };

    /// <summary>
    /// Every status other than Open and OnHold is labelled closed.
    /// </summary>
    public static string Label(this CaseStatus s) => s switch
    {
        CaseStatus.Open    => "otwarta",
        CaseStatus.OnHold  => "wstrzymana",
        _                  => "zamknięta",
    };

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so both day arrays start with Sunday and are indexed by the
    /// enum value directly.
    /// </summary>
    private static readonly string[] Days = ["nd", "pn", "wt", "śr", "czw", "pt", "sb"];
    private static readonly string[] DaysLong = ["niedziela", "poniedziałek", "wtorek", "środa", "czwartek", "piątek", "sobota"];
    private static readonly string[] Months = ["styczeń", "luty", "marzec", "kwiecień", "maj", "czerwiec", "lipiec", "sierpień", "wrzesień", "październik", "listopad", "grudzień"];

    public static string DayShort(this DateTime d) => Days[(int)d.DayOfWeek];
    public static string DayLong(this DateTime d) => DaysLong[(int)d.DayOfWeek];
    /// <summary>
    /// DateTime.Month runs 1–12, so subtracting one gives the array index; for example, March (3)
    /// gives index 2, "marzec".
    /// </summary>
    public static string MonthName(this DateTime d) => Months[d.Month - 1];

    /// <summary>„pn 22.06" albo „pn 22.06, 15:00".</summary>
    public static string ShortDue(this DateTime d, bool withTime) =>
        withTime ? $"{d.DayShort()} {d:dd.MM}, {d:HH:mm}" : $"{d.DayShort()} {d:dd.MM}";

    /// <summary>„12 dni" / „1 dzień" / „dziś".</summary>
    public static string DaysAgo(int days) => days switch
    {
        0 => "dziś",
        1 => "1 dzień",
        _ => $"{days} dni",
    };
}
