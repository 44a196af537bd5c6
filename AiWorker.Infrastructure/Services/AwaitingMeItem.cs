namespace AiWorker.Infrastructure.Services;

using AiWorker.Core.Domain;

/// <summary>An inbox entry with an open question in an active thread.</summary>
public sealed record AwaitingMeItem(
    long MessageId, string Sender, string SenderEmail, string Subject,
    string? Summary, DateTime ReceivedAt, int WorkingDays,
    PriorityLevel Risk, int Score, int Reminders, bool IsVip);
