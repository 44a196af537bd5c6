using System.Text;
using AiWorker.Core.Abstractions;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>Wspólne: rozpoznanie po rozszerzeniu i zbieranie tekstu do limitu znaków.</summary>
public abstract class TextExtractorBase(params string[] extensions) : ITextExtractor
{
    public bool CanHandle(string fileName) =>
        extensions.Contains(Path.GetExtension(fileName ?? ""), StringComparer.OrdinalIgnoreCase);

    public abstract string Extract(Stream content, string fileName, int maxChars);

    /// <summary>Dokleja kolejne fragmenty (każdy w nowej linii) aż do limitu; false = limit osiągnięty.</summary>
    protected static bool Append(StringBuilder sb, string? part, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(part)) return sb.Length < maxChars;
        if (sb.Length > 0) sb.Append('\n');
        sb.Append(part.Trim());
        if (sb.Length < maxChars) return true;
        sb.Length = maxChars;
        return false;
    }
}
