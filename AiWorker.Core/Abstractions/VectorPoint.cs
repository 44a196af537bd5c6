namespace AiWorker.Core.Abstractions;

/// <summary>
/// One point in the semantic search vector store.
/// </summary>
/// <param name="Id">Identifier of the point.</param>
/// <param name="Vector">Its length is the dimension passed to <see cref="IVectorStore.EnsureCollectionAsync"/>.</param>
/// <param name="Payload">Attributes attached to the point.</param>
public sealed record VectorPoint(Guid Id, float[] Vector, IReadOnlyDictionary<string, object?> Payload);

/// <summary>Search hit. A higher <paramref name="Score"/> is more similar (cosine: for normalised vectors, near 1 means the same).</summary>
public sealed record VectorHit(Guid Id, double Score, long ChunkId);

/// <summary>
/// Semantic search filter: narrows by CaseId, ThreadId and date range.
/// </summary>
public sealed record VectorFilter(
    long? CaseId = null,
    long? ThreadId = null,
    DateTime? From = null,
    DateTime? To = null);
