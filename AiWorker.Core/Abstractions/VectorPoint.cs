namespace AiWorker.Core.Abstractions;

/// <summary>
/// 意味検索ベクトルストアの 1 点。
/// </summary>
/// <param name="Id">点の識別子。</param>
/// <param name="Vector">次元 = <see cref="IVectorStore.Dimension"/>。</param>
/// <param name="Payload">点に付随する属性。</param>
public sealed record VectorPoint(Guid Id, float[] Vector, IReadOnlyDictionary<string, object?> Payload);

/// <summary>検索ヒット。<paramref name="Score"/> は大きいほど類似（Cosine: 正規化済みなら 1 に近いほど同一）。</summary>
public sealed record VectorHit(Guid Id, double Score, long ChunkId);

/// <summary>
/// 意味検索のフィルタ。CaseId / ThreadId / 期間で絞り込む。
/// </summary>
public sealed record VectorFilter(
    long? CaseId = null,
    long? ThreadId = null,
    DateTime? From = null,
    DateTime? To = null);
