namespace AiWorker.Core.Scheduler;

/// <summary>
/// A deadline read from a step text. IsRelative is true when it was counted from today (a weekday,
/// "w przyszłym tygodniu") and false for the end of a week, month or year.
/// </summary>
public sealed record AbsoluteRelativeDeadlineMatch(DateOnly Date, bool IsRelative, TimeOnly Time);
