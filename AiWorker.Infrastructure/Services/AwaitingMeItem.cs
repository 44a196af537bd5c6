namespace AiWorker.Infrastructure.Services;

using AiWorker.Core.Domain;

/// <summary>Ein Posteingang-Eintrag mit offener Rückfrage im aktiven Thread.</summary>
public sealed record AwaitingMeItem(
    long MessageId, string Sender, string SenderEmail, string Subject,
    string? Summary, DateTime ReceivedAt, int WorkingDays,
    PriorityLevel Risk, int Score, int Reminders, bool IsVip);
