/*
 * Carries the signals PriorityScorer.Score reads, set once through init properties. ScoreResult
 * holds its output: total, level and the per-factor breakdown.
 */
using AiWorker.Core.Domain;

namespace AiWorker.Core.Analysis;

/// <summary>Dane wejściowe do punktacji.</summary>
public sealed class ScoringInput
{
    public string Text { get; init; } = "";
    public MailCategory Categories { get; init; }
    public MessageDirection Direction { get; init; }
    public bool SenderIsVip { get; init; }
    public int SenderWeight { get; init; }
    public bool SenderIsInternal { get; init; }
    public int SenderHistoryCount { get; init; }
    public double MyReplyRateToSender { get; init; }
    public bool IsDirectTo { get; init; }
    public bool IsCcOnly { get; init; }
    public bool IsFlagged { get; init; }
    /// <summary>
    /// Score adds points only at 2 or more, so the default of 1 adds nothing.
    /// </summary>
    public int OutlookImportance { get; init; } = 1;
    public int Urgency { get; init; }
    public DateTime? NearestDeadline { get; init; }
    /// <summary>
    /// Score reads only this list, so an empty default means no keyword points unless a list is
    /// supplied.
    /// </summary>
    public IReadOnlyList<KeywordWeight> Keywords { get; init; } = Array.Empty<KeywordWeight>();
    public DateTime Now { get; init; }
    public DateTime MessageDate { get; init; }
    public bool AwaitingMyReply { get; init; }
    public int ReminderCount { get; init; }
    public bool PhishingSuspected { get; init; }
}

/// <summary>Wynik wyceny: score 0–100, poziom oraz rozkład punktów.</summary>
public sealed record ScoreResult(
    int Score,
    PriorityLevel Level,
    IReadOnlyList<(string Label, int Points)> Breakdown)
{
    /// <summary>
    /// Produces text such as "kategoria +25; tylko DW -5".
    /// </summary>
    public string BreakdownText => string.Join("; ",
        Breakdown.Select(b => $"{b.Label} {(b.Points >= 0 ? "+" : "")}{b.Points}"));
}
