/*
 * Reads a Word package read-only and collects the text of each body paragraph, one per line, until
 * the character limit is reached.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>Word (.docx, OpenXML): akapity treści głównej, w tym w tabelach.</summary>
public sealed class DocxTextExtractor() : TextExtractorBase(".docx", ".docm")
{
    public override string Extract(Stream content, string fileName, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = WordprocessingDocument.Open(content, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        // A package without a main document body yields an empty string.
        if (body is null) return "";
        // Descendants visits paragraphs in document order, including those nested in table cells,
        // and stops once Append reports the limit.
        foreach (var p in body.Descendants<W.Paragraph>())
            if (!Append(sb, p.InnerText, maxChars)) break;
        return sb.ToString();
    }
}
