/*
 * Two immutable records: a labelled count and a per-person count.
 */
namespace AiWorker.Infrastructure.Services;

public sealed record StatValue(string Label, int Count);

public sealed record StatPerson(string Name, string Email, int Count, string? Extra = null);
