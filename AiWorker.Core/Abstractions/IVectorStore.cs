/*
 * Declares a vector store port: collection setup, upsert, filtered similarity search and deletion
 * by message.
 */
namespace AiWorker.Core.Abstractions;

/// <summary>
/// Vector store port.
/// </summary>
public interface IVectorStore
{
    string Name { get; }
    /// <summary>
    /// Point vectors passed to UpsertAsync must match this dimension.
    /// </summary>
    Task EnsureCollectionAsync(int dimension, CancellationToken ct);
    Task UpsertAsync(IReadOnlyList<VectorPoint> points, CancellationToken ct);
    Task<IReadOnlyList<VectorHit>> SearchAsync(float[] vector, int limit, VectorFilter filter, CancellationToken ct);
    Task DeleteByMessageAsync(long messageId, CancellationToken ct);
    Task<bool> IsAvailableAsync(CancellationToken ct);
}
