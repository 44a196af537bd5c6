/*
 * Immutable record of one notification's level, text, optional link and read state.
 */
namespace AiWorker.Infrastructure.Services;

public sealed record NotificationVm(long Id, System.DateTime CreatedAt, AiWorker.Core.Domain.NotificationLevel Level,
    string Title, string? Body, string? Link, bool IsRead);
