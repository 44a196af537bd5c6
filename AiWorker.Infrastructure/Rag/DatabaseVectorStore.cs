/*
 * Answers similarity searches straight from stored chunk rows, where each embedding is a float
 * array packed into bytes by ToBytes. SearchAsync streams the filtered rows, scores each blob with
 * Cosine and keeps the best matches in a bounded heap. Collection setup, upsert and delete
 * complete without doing anything, because embeddings are read from the chunk rows.
 */
using System.Runtime.InteropServices;
using AiWorker.Core.Abstractions;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Infrastructure.Rag;

/// <summary>
/// Wektory leżą w lokalnej bazie (EF: Chunks.Embedding, BLOB float[]),
/// wyszukiwanie = brute-force cosinus po przefiltrowanych wektorach. Wolniejsze niż Qdrant,
/// ale bez zewnętrznych usług.
/// </summary>
public sealed class DatabaseVectorStore : IVectorStore
{
    private readonly IServiceScopeFactory _scopes;

    public DatabaseVectorStore(IServiceScopeFactory scopes) => _scopes = scopes;

    public string Name => "Lokalna baza (cosinus)";

    public Task<bool> IsAvailableAsync(CancellationToken ct) => Task.FromResult(true);

    public Task EnsureCollectionAsync(int dimension, CancellationToken ct) => Task.CompletedTask;

    public Task UpsertAsync(IReadOnlyList<VectorPoint> points, CancellationToken ct) => Task.CompletedTask; // Embedding zapisany w DocumentChunk

    public Task DeleteByMessageAsync(long messageId, CancellationToken ct) => Task.CompletedTask;

    public async Task<IReadOnlyList<VectorHit>> SearchAsync(float[] vector, int limit, VectorFilter? filter, CancellationToken ct)
    {
        // A scope per call gives each search its own DbContext, which is disposed when the method
        // returns.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();

        // Rows without an embedding are skipped. Each filter value that is set adds an AND
        // condition, and a null filter searches every embedded chunk.
        var q = db.Chunks.AsNoTracking().Where(c => c.Embedding != null);
        if (filter?.CaseId is { } cid) q = q.Where(c => c.CaseId == cid);
        if (filter?.ThreadId is { } tid) q = q.Where(c => c.ThreadId == tid);
        if (filter?.From is { } from) q = q.Where(c => c.SourceDate >= from);
        if (filter?.To is { } to) q = q.Where(c => c.SourceDate <= to);

        var norm = Norm(vector);
        // min-heap o rozmiarze limit
        var heap = new PriorityQueue<VectorHit, double>();
        await foreach (var row in q.Select(c => new { c.Id, c.VectorId, c.Embedding }).AsAsyncEnumerable().WithCancellation(ct))
        {
            var sim = Cosine(row.Embedding!, vector, norm);
            if (double.IsNaN(sim)) continue;
            heap.Enqueue(new VectorHit(row.VectorId, sim, row.Id), sim);
            // PriorityQueue dequeues the lowest priority first, so dropping on overflow keeps the
            // limit highest similarities. For example, limit 2 with scores 0.9, 0.3 and 0.7 leaves
            // 0.7 and 0.9. A limit of 0 returns nothing.
            if (heap.Count > limit) heap.Dequeue();
        }

        var list = new List<VectorHit>();
        while (heap.Count > 0) list.Add(heap.Dequeue());
        // Draining the heap gives ascending order (0.7, 0.9), so reversing it returns the best
        // match first.
        list.Reverse();
        return list;
    }

    private static double Cosine(byte[] raw, float[] vector, double norm)
    {
        var stored = MemoryMarshal.Cast<byte, float>(raw.AsSpan());
        // A length mismatch yields NaN, which SearchAsync skips. Trailing bytes that do not fill a
        // whole float are dropped by the cast.
        if (stored.Length != vector.Length) return double.NaN;
        double dot = 0, n2 = 0;
        for (var i = 0; i < stored.Length; i++)
        {
            dot += stored[i] * vector[i];
            n2 += stored[i] * stored[i];
        }
        // The 1e-9 term stops an all-zero vector from dividing by zero, and the score is then 0.
        return dot / (norm * Math.Sqrt(n2) + 1e-9);
    }

    /// <summary>
    /// Writes four bytes per float in machine byte order, the same layout that Cosine reads back.
    /// </summary>
    public static byte[] ToBytes(float[] v) => MemoryMarshal.AsBytes(v.AsSpan()).ToArray();

    private static double Norm(float[] v) => Math.Sqrt(v.Sum(x => (double)x * x));
}
