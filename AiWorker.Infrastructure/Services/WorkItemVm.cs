using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// The in-memory projection of a task / follow-up / deadline for the list views.
/// A flat snapshot that also carries the answer summary, the pinned case and the notes.
/// </summary>
public sealed record WorkItemVm(
    long Id,
    WorkItemKind Kind,
    string Title,
    string? Description,
    string? Counterparty,
    string? SourceLabel,
    long? SourceMessageId,
    DateTime? DueAt,
    bool DueHasTime,
    string? DueText,
    PriorityLevel Priority,
    int Score,
    WorkItemStatus Status,
    DateTime CreatedAt,
    bool IsNew,
    string? AnswerSummary,
    string? CaseName,
    long? CaseId,
    string? Notes
);
