/*
 * Immutable value holding one scored search hit, linking a chunk to its message with display
 * fields; Subject may be null.
 */
using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Rag;

public sealed record SearchHit(
    long ChunkId,
    long MessageId,
    string Title,
    string Snippet,
    string Sender,
    DateTime Date,
    double Score,
    ChunkSourceType SourceType,
    string? Subject);
