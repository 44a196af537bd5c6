namespace AiWorker.Infrastructure.Services;

using AiWorker.Core.Domain;

/// <summary>Ein Kalender-Eintrag in der App (bestätigter Termin oder externer Hinweis).</summary>
public sealed record CalendarItemVm(
    string Key,
    DateTime Start,
    DateTime? End,
    bool AllDay,
    string Title,
    EventKind Kind,
    bool IsTeams,
    bool IsCancelled,
    bool IsConfirmed,
    string? Subtitle,
    string? Location,
    string? JoinUrl,
    string? Link,
    string Source);
