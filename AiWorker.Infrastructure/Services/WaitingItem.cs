using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// The in-memory projection of a "waiting after us" row.
/// </summary>
public sealed record WaitingItem(
    long WorkItemId,
    string Title,
    string? Expects,
    string Counterparty,
    string? CounterpartyEmail,
    DateTime RequestedAt,
    int WorkingDaysWaiting,
    WorkItemStatus Status,
    string? AnswerSummary,
    DateTime? LastMessageAt,
    string? LastMessageFrom,
    string? LastMessagePreview,
    int ReminderCount,
    DateTime? LastReminderAt,
    DateTime? DueAt,
    PriorityLevel Risk,
    long? SourceMessageId);
