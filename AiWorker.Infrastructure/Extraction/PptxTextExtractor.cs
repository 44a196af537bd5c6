/*
 * Opens a presentation read-only and walks its slides in presentation order, emitting each drawing
 * paragraph as one line until the character limit stops it.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>PowerPoint (.pptx, OpenXML): tekst slajdów w kolejności prezentacji, akapit w linii.</summary>
public sealed class PptxTextExtractor() : TextExtractorBase(".pptx", ".pptm")
{
    public override string Extract(Stream content, string fileName, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = PresentationDocument.Open(content, false);
        var pres = doc.PresentationPart;
        // Order comes from SlideIdList rather than the order of slide parts in the package; a
        // missing list gives no slides.
        var ids = pres?.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? [];
        foreach (var id in ids)
        {
            // Skips ids that have no relationship id or that do not resolve to a SlidePart.
            if (id.RelationshipId?.Value is not { } rid || pres!.GetPartById(rid) is not SlidePart slide) continue;
            foreach (var para in slide.Slide?.Descendants<A.Paragraph>() ?? [])
                if (!Append(sb, string.Concat(para.Descendants<A.Text>().Select(t => t.Text)), maxChars)) return sb.ToString();
        }
        return sb.ToString();
    }
}
