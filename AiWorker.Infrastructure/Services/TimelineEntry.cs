/*
 * Immutable record for one dated timeline item, with an optional message id.
 */
namespace AiWorker.Infrastructure.Services;

public sealed record TimelineEntry(System.DateTime When, string Type, string Title, string? Subtitle, string? Link, string? Css, long? MessageId);
