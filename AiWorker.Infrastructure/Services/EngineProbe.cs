using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Result of probing a local Ollama server: reachability, version, installed models and the error, if any.
/// </summary>
public sealed record EngineProbe(
    bool Reachable,
    string? Version,
    IReadOnlyList<EngineModel> Models,
    string? Error);

public sealed record EngineModel(string Name, long SizeBytes, string Parameters)
{
    /// <summary>Classification of vectorization models by name token "bge" / "embed".</summary>
    public bool IsEmbedding => Name.Contains("bge", StringComparison.OrdinalIgnoreCase)
                               || Name.Contains("embed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses binary gigabytes: 5368709120 bytes gives "5.0 GB". Zero or negative size gives an empty
    /// label.
    /// </summary>
    public string SizeLabel => SizeBytes > 0 ? $"{SizeBytes / 1024d / 1024 / 1024:0.0} GB" : "";
}
