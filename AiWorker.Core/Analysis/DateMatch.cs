namespace AiWorker.Core.Analysis;

/// <summary>A date or time detected in text, with context about what it relates to.</summary>
public sealed record DateMatch(
    DateTime Date,
    bool HasTime,
    string Text,            // The matched text (e.g. "w piątek do 17:00")
    bool IsDeadline,        // True if context suggests a deadline/due date
    bool IsVague,           // True if the date is approximate (e.g. "end of month")
    int Index               // Character position in the source text
);
