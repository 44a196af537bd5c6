using AiWorker.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>
/// Wyciąga tekst z załączników: wybiera pierwszy ekstraktor, który obsługuje nazwę pliku.
/// Nigdy nie rzuca – wynik to (tekst albo null, status: ok / empty / unsupported / too-large / error: …).
/// </summary>
public sealed class TextExtractionService(IEnumerable<ITextExtractor> extractors, ILogger<TextExtractionService> log)
{
    public (string? text, string status) TryExtract(byte[]? content, string fileName, int maxChars)
    {
        if (content is null) return (null, "too-large");
        var extractor = extractors.FirstOrDefault(e => e.CanHandle(fileName));
        if (extractor is null) return (null, "unsupported");
        try
        {
            using var stream = new MemoryStream(content, writable: false);
            var text = extractor.Extract(stream, fileName, maxChars);
            return string.IsNullOrWhiteSpace(text) ? (null, "empty") : (text, "ok");
        }
        catch (Exception ex)
        {
            log.LogWarning("Nie udało się odczytać tekstu z załącznika {File}: {Error}", fileName, ex.Message);
            return (null, "error: " + ex.Message);
        }
    }
}
