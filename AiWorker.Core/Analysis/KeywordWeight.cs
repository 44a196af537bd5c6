
namespace AiWorker.Core.Analysis;

/// <summary>
/// A keyword weighting entry.
/// </summary>
public sealed record KeywordWeight(string Pattern, int Weight, bool IsRegex = false);
