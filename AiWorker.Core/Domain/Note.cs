namespace AiWorker.Core.Domain;

/// <summary>
/// Notatka spisana ręcznie przez użytkownika — <b>osobne dane aplikacji</b>, nigdy nie
/// trafia do Outlooka (zasada 2: skrzynka tylko do odczytu). Może mieć daty ustawione
/// ręcznie — wtedy pojawia się w kalendarzu obok analizy wiadomości.
/// </summary>
public class Note : Entity
{
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsPinned { get; set; }

    /// <summary>„Ustaw datę w aplikacji" — null, gdy notatka ma tylko treść.</summary>
    public DateTime? CalendarAt { get; set; }
    /// <summary>
    /// Defaults to all-day, so a date set without a time appears as a whole-day entry.
    /// </summary>
    public bool CalendarAllDay { get; set; } = true;

    /// <summary>Wydarzenie kalendarza powiązane z notatką.</summary>
    public long? CalendarEventId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Kept separately from CreatedAt so edits can be told apart from creation.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
