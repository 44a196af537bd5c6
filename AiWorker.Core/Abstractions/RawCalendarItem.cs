namespace AiWorker.Core.Abstractions;

/// <summary>
/// 外部カレンダーソースから取得した生の予定データ。
/// COM 版は Outlook 固有情報（EntryID / OrganizerAddress）を落とす。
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
