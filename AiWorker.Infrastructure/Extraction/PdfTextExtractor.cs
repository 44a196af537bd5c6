using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>PDF (PdfPig): tekst stron w kolejności treści; skany bez warstwy tekstowej dają pusty wynik.</summary>
public sealed class PdfTextExtractor() : TextExtractorBase(".pdf")
{
    public override string Extract(Stream content, string fileName, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = PdfDocument.Open(content);
        foreach (var page in doc.GetPages())
            if (!Append(sb, ContentOrderTextExtractor.GetText(page), maxChars)) break;
        return sb.ToString();
    }
}
