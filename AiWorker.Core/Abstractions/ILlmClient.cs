namespace AiWorker.Core.Abstractions;

public interface ILlmClient
{
    string ChatModel { get; }
    /// <summary>
    /// Vectors from this model must match the dimension passed to
    /// IVectorStore.EnsureCollectionAsync.
    /// </summary>
    string EmbeddingModel { get; }

    Task<bool> IsAvailableAsync(CancellationToken ct);
    /// <summary>A call that expects a structured JSON reply (the format schema).</summary>
    Task<string> CompleteJsonAsync(string system, string user, string jsonSchema, CancellationToken ct);
    Task<string> CompleteAsync(IReadOnlyList<LlmMessage> messages, CancellationToken ct);
    /// <summary>
    /// Streaming form of CompleteAsync; cancelling ct ends the enumeration.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(IReadOnlyList<LlmMessage> messages, CancellationToken ct);
    Task<float[]> EmbedAsync(string text, CancellationToken ct);
    Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct);
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct);
    /// <summary>Digest of each local model.</summary>
    Task<IReadOnlyDictionary<string, string>> GetModelDigestsAsync(CancellationToken ct);
    /// <summary>
    /// Progress is reported through PullProgress while the model is fetched.
    /// </summary>
    Task PullAsync(string model, IProgress<PullProgress> progress, CancellationToken ct);

    /// <summary>Forms without a cancellation token (the setup wizard waits for them to finish).</summary>
    Task<IReadOnlyList<string>> ListModelsAsync() => ListModelsAsync(CancellationToken.None);
    Task PullAsync(string model, IProgress<PullProgress> progress) => PullAsync(model, progress, CancellationToken.None);
}
