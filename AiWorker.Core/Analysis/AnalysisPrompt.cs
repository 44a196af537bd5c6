using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AiWorker.Core.Domain;

namespace AiWorker.Core.Analysis;

/// <summary>
/// Wszystko co trafia do modelu razem z wiadomością. To nie to samo co
/// <see cref="AnalysisResult"/> (wynik idzie <i>od</i> modelu <i>do</i> bazy).
/// </summary>
public sealed class AnalysisInput
{
    /// <summary>
    /// Supplied by the caller rather than read from the clock, so relative dates in the message
    /// resolve against a fixed moment.
    /// </summary>
    public required DateTime Now { get; init; }
    public required string MyName { get; init; }
    public required IReadOnlyCollection<string> MyEmails { get; init; }
    public required string Organization { get; init; }
    public required MessageDirection Direction { get; init; }
    public required FolderKind Folder { get; init; }
    public required string From { get; init; }
    public required string FromEmail { get; init; }
    public required string To { get; init; }
    public required string Cc { get; init; }
    public required string Subject { get; init; }
    public required DateTime Date { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// Optional lists default to empty, never null, so prompt building can enumerate them without
    /// checks.
    /// </summary>
    public IReadOnlyList<ThreadEntry> ThreadHistory { get; init; } = [];
    /// <summary>Pary (nazwa, treść tekstowa) załączników.</summary>
    public IReadOnlyList<(string Name, string Text)> Attachments { get; init; } = [];
    /// <summary>
    /// Lists the requests still open in the thread; ResolvesRequest in the result names one of
    /// these or "none".
    /// </summary>
    public IReadOnlyList<string> OpenRequestsInThread { get; init; } = [];
    /// <summary>Znane sprawy, do których model może przypisać wiadomość.</summary>
    public IReadOnlyList<string> KnownCases { get; init; } = [];
    /// <summary>Preferencje użytkownika, których model nie zna (delegacje, uwagi jednorazowe).</summary>
    public IReadOnlyList<string> UserPreferences { get; init; } = [];
    /// <summary>
    /// A List-Unsubscribe header marks bulk mail and supports the newsletter category.
    /// </summary>
    public bool HasListUnsubscribe { get; init; }
    public bool IsExternal { get; init; }
    public bool IsDirectlyToMe { get; init; }
}

/// <summary>Jedno ogniwo wątku — potrzebne do wykrycia, co jeszcze nie doszło.</summary>
public sealed record ThreadEntry(DateTime Date, string From, bool FromMe, string Text);

/// <summary>Wynik analizy modelu.</summary>
public sealed class AnalysisResult
{
    /// <summary>Nazwa sprawy, do której model przypisał wiadomość.</summary>
    public string? CaseName { get; set; }

    /// <summary>
    /// Znak sprawy EZD, jeśli występuje w wiadomości (np. WO.V.272.4.46.2026).
    /// </summary>
    public string? CaseSignature { get; set; }

    /// <summary>Wiadomość czeka na moją odpowiedź.</summary>
    public bool NeedsReply { get; set; }
    public bool NeedsAction { get; set; }

    /// <summary>
    /// Stays 0 when the model omits it; no range is enforced here.
    /// </summary>
    public int Urgency { get; set; }
    /// <summary>
    /// The defaults apply whenever the model leaves the field out, so a bare response still maps to
    /// Informational.
    /// </summary>
    public string Category { get; set; } = "informacyjne";
    public List<string> Categories { get; set; } = [];
    public string Importance { get; set; } = "informacyjne";
    public string Summary { get; set; } = "";
    public string Topic { get; set; } = "";
    public List<TaskDto> Tasks { get; set; } = [];
    public List<CommitmentDto> Commitments { get; set; } = [];
    public List<DelegationDto> Delegations { get; set; } = [];
    public List<EventDto> Events { get; set; } = [];
    public List<MissingInfoDto> MissingInfo { get; set; } = [];
    /// <summary>Numer agendy z wątku, którą ta wiadomość rozwiązuje, jeśli taka jest.</summary>
    public string ResolvesRequest { get; set; } = "none";
    public SecurityDto Security { get; set; } = new();

    /// <summary>Format odpowiedzi rozpoznawalny po stronie aplikacji.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // Polskie znaki zapisywane wprost, bez zamiany na sekwencje unikodu.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Throws FormatException when no object is found or deserialization yields null; JsonException
    /// from malformed content passes through unchanged.
    /// </summary>
    public static AnalysisResult Parse(string json)
    {
        // Model owija odpowiedź w bloki ```json, czasem dodaje akapit przed.
        var start = json.IndexOf('{');
        // First '{' to last '}' drops fences and surrounding prose. Stray braces in that prose
        // would be included and make deserialization fail.
        var end = json.LastIndexOf('}');
        // end <= start also rejects text where a '}' only precedes the first '{'.
        if (start < 0 || end <= start)
        {
            throw new FormatException("Odpowiedź modelu nie zawiera obiektu JSON.");
        }

        // The range includes the closing brace, hence end + 1.
        return JsonSerializer.Deserialize<AnalysisResult>(json[start..(end + 1)], Json)
               ?? throw new FormatException("Pusty wynik analizy.");
    }

    /// <summary>
    /// Unknown names map to None, so they add nothing; if nothing at all is set, the result falls
    /// back to Informational instead of None.
    /// </summary>
    public MailCategory ToCategories()
    {
        var result = MailCategory.None;

        // [Categories] przenosi wszystkie kategorie, nie tylko tę jedną z [Category].
        foreach (var name in Categories.Append(Category))
            result |= MapCategory(name);

        // Odpowiedź i akcja wiszą nad wiadomością ZAWSZE, nie tylko gdy inna kategoria nazwała
        // je pierwsza.
        if (NeedsReply) result |= MailCategory.RequiresReply;
        if (NeedsAction) result |= MailCategory.RequiresAction;

        // Alert bezpieczeństwa zgłoszony przez model zawsze oznacza wiadomość.
        if (Security.IsAlert) result |= MailCategory.SecurityAlert;

        return result != MailCategory.None ? result : MailCategory.Informational;
    }

    /// <summary>
    /// Order matters: the first matching substring wins, so a name containing both "odpowiedz" and
    /// "termin" yields RequiresReply. Matching runs on folded text, so the patterns are written
    /// without Polish diacritics.
    /// </summary>
    public static MailCategory MapCategory(string name) => TextUtil.Fold(name) switch
    {
        var f when f.Length == 0                      => MailCategory.None,
        var f when f.Contains("odpowiedz")            => MailCategory.RequiresReply,
        var f when f.Contains("dzialan")              => MailCategory.RequiresAction,
        var f when f.Contains("newsletter")           => MailCategory.Newsletter,
        var f when f.Contains("spam")                 => MailCategory.Spam,
        var f when f.Contains("bezpiecz") || f.Contains("alert")
                                                      => MailCategory.SecurityAlert,
        var f when f.Contains("spotkan")              => MailCategory.Meeting,
        var f when f.Contains("termin")               => MailCategory.Deadline,
        var f when f.Contains("dokument")             => MailCategory.Documentation,
        var f when f.Contains("faktur")               => MailCategory.Invoice,
        var f when f.Contains("informac")             => MailCategory.Informational,
        // Nieznana kategoria od modelu nie dostaje domyślnej flagi.
        _                                             => MailCategory.None
    };

    /// <summary>Istotność z tekstu podanego przez model.</summary>
    public ImportanceLevel ToImportance() => TextUtil.Fold(Importance) switch
    {
        var f when f.StartsWith("waz")                => ImportanceLevel.Important,
        var f when f.StartsWith("malo") || f.Contains("spam") || f.Contains("newsletter")
                                                      => ImportanceLevel.Low,
        _                                             => ImportanceLevel.Informational,
    };
}

/// <summary>
/// Field values are strings as the model wrote them; deadlines and priority are parsed later, not
/// here.
/// </summary>
public sealed class TaskDto
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string Assignee { get; set; } = "me";
    public string Priority { get; set; } = "medium";
    public string? Deadline { get; set; }
    public string? DeadlineTime { get; set; }
    public string? DeadlineText { get; set; }
    public string? RequestedBy { get; set; }
    /// <summary>
    /// Defaults to 0.7 when the model gives no confidence, so a missing value is never read as
    /// zero.
    /// </summary>
    public double Confidence { get; set; } = 0.7;
}

public sealed class CommitmentDto
{
    public string What { get; set; } = "";
    public string? ToWhom { get; set; }
    public string? ToEmail { get; set; }
    public string? Deadline { get; set; }
    public string? DeadlineTime { get; set; }
    public string? DeadlineText { get; set; }
    public double Confidence { get; set; } = 0.7;
}

public sealed class DelegationDto
{
    public string What { get; set; } = "";
    public string? ToWhom { get; set; }
    public string? ToEmail { get; set; }
    public string? Deadline { get; set; }
    public string? DeadlineText { get; set; }
    public string? Expects { get; set; }
    public double Confidence { get; set; } = 0.7;
}

public sealed class EventDto
{
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "meeting";
    public string? Date { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? Location { get; set; }
    public bool IsOnline { get; set; }
}

public sealed class MissingInfoDto
{
    public string Issue { get; set; } = "";
    public List<string> Missing { get; set; } = [];
    public string? SuggestedReply { get; set; }
}

public sealed class SecurityDto
{
    public bool IsAlert { get; set; }
    public bool PhishingSuspected { get; set; }
    public string? Reason { get; set; }
}

/// <summary>Priorytet jako tekst po polsku — model nie zna C# enuma.</summary>
public static class PriorityParsing
{
    /// <summary>
    /// Accepts English or Polish prefixes on folded text; empty or unknown text becomes Medium,
    /// matching the "medium" default in TaskDto.
    /// </summary>
    public static PriorityLevel Parse(string value) => TextUtil.Fold(value) switch
    {
        var f when f.StartsWith("crit") || f.StartsWith("kryt") => PriorityLevel.Critical,
        var f when f.StartsWith("high") || f.StartsWith("wys")  => PriorityLevel.High,
        var f when f.StartsWith("low")  || f.StartsWith("nis")  => PriorityLevel.Low,
        _                                                       => PriorityLevel.Medium,
    };
}
