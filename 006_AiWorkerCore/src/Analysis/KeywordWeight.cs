using AiWorker.Core.Configuration;
using AiWorker.Core.Models;
using AiWorker.Core.Utils;

namespace AiWorker.Core.Analysis;

/// <summary>
/// A keyword weighting entry.
/// </summary>
public sealed record KeywordWeight(string Pattern, int Weight, bool IsRegex);
