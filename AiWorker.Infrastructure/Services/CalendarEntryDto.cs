using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

/// <summary>Pozycja kalendarza w formularzu edycji (mutowalna): spotkanie/wydarzenie albo zadanie z terminem.</summary>
public sealed class CalendarEntryDto
{
    /// <summary>"ev{id}" (zdarzenie), "wi{id}" (zadanie) albo null dla nowego wpisu; po zapisie ustawiany na klucz zapisanego wpisu.</summary>
    public string? Key { get; set; }
    public CalendarEntryType Type { get; set; } = CalendarEntryType.Event;
    public string Title { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public bool AllDay { get; set; }
    /// <summary>Godziny jako tekst z formularza („9:30”, „13.30”, „13”).</summary>
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? Location { get; set; }
    public string? Notes { get; set; }
    /// <summary>Skąd pochodzi wpis (opis dla użytkownika).</summary>
    public string? SourceLabel { get; set; }
    /// <summary>Spotkanie z kalendarza Outlook — tylko do odczytu, można je jedynie ukryć.</summary>
    public bool IsOutlook { get; set; }
    public bool IsConfirmed { get; set; } = true;
    public string? Link { get; set; }
    public PriorityLevel Priority { get; set; } = PriorityLevel.Medium;
    public WorkItemKind TaskKind { get; set; } = WorkItemKind.Task;

    public bool IsTask => Type == CalendarEntryType.Task;
}
