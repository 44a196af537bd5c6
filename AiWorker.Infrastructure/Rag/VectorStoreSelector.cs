/*
 * Picks the Qdrant store or the local store on each call, and probes Qdrant only when it is
 * enabled in settings.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Options;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Rag;

/// <summary>
/// Wybór magazynu: Qdrant jeśli włączony w ustawieniach i dostępny (z cache ~2 min),
/// w przeciwnym razie lokalna baza.
/// </summary>
public sealed class VectorStoreSelector
{
    private readonly QdrantVectorStore _qdrant;
    private readonly DatabaseVectorStore _local;
    private readonly IOptions<AiWorkerOptions> _options;
    /// <summary>
    /// These fields are static, so the probe result and its time are shared by all selector
    /// instances. A null value forces the first probe.
    /// </summary>
    private static bool? _qdrantUp;
    private static DateTime _checkedAt;

    public VectorStoreSelector(QdrantVectorStore qdrant, DatabaseVectorStore local, IOptions<AiWorkerOptions> options)
    {
        _qdrant = qdrant; _local = local; _options = options;
    }

    public async Task<IVectorStore> GetAsync(CancellationToken ct)
    {
        if (!_options.Value.Qdrant.Enabled) return _local;
        // A probe result is reused for two minutes. A failed probe at 10:00 keeps returning the
        // local store until just after 10:02.
        if (_qdrantUp is null || DateTime.UtcNow - _checkedAt > TimeSpan.FromMinutes(2))
        {
            _qdrantUp = await _qdrant.IsAvailableAsync(ct);
            _checkedAt = DateTime.UtcNow;
        }
        return _qdrantUp == true ? _qdrant : _local;
    }
}
