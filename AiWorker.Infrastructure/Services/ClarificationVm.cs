namespace AiWorker.Infrastructure.Services;

using AiWorker.Core.Domain;

/// <summary>View entry of a clarification request.</summary>
public sealed record ClarificationVm(
    long Id, long? MessageId, string Title, string Issue,
    string? MissingFields, string? SuggestedReply, string? Sender,
    DateTime CreatedAt, ClarificationStatus Status);
