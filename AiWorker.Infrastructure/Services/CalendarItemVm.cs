namespace AiWorker.Infrastructure.Services;

using AiWorker.Core.Domain;

/// <summary>A calendar entry in the app (a confirmed appointment or an external hint).</summary>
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
