namespace AiWorker.Core.Abstractions;

/// <summary>
/// Raw appointment data read from an external calendar source.
/// The COM version drops Outlook-specific details (EntryID / OrganizerAddress).
/// </summary>
public sealed record RawCalendarItem(
    string ExternalId,
    string Subject,
    DateTime Start,
    DateTime End,
    bool AllDay,
    string? Location,
    string? Organizer,
    string? Body,
    bool IsCancelled,
    bool IsTeams,
    string? JoinUrl);
