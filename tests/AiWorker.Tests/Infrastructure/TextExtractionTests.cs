using AiWorker.Core.Abstractions;
using AiWorker.Infrastructure.Extraction;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiWorker.Tests.Infrastructure;

public class TextExtractionTests
{
    private static readonly TextExtractionService Service = new(new ITextExtractor[]
    {
        new PdfTextExtractor(), new DocxTextExtractor(), new XlsxTextExtractor(), new PptxTextExtractor(), new PlainTextExtractor(),
    }, NullLogger<TextExtractionService>.Instance);

    public static TheoryData<string, byte[], string> Files => new()
    {
        { "faktura.pdf", TestFiles.Pdf("Faktura 2024/17 do zaplaty"), "Faktura 2024/17 do zaplaty" },
        { "umowa.docx", TestFiles.Docx("Umowa o dzieło nr 5"), "Umowa o dzieło nr 5" },
        { "budżet.xlsx", TestFiles.Xlsx("Wydatki zł"), "Wydatki zł\t42" },
        { "plan.pptx", TestFiles.Pptx("Harmonogram wdrożenia"), "Harmonogram wdrożenia" },
        { "lista.csv", TestFiles.Cp1250("nazwisko;kwota\nŻółkiewski;120"), "Żółkiewski;120" },
    };

    [Theory, MemberData(nameof(Files))]
    public void Reads_text_of_each_format(string name, byte[] content, string expected)
    {
        var (text, status) = Service.TryExtract(content, name, 200_000);
        Assert.Equal("ok", status);
        Assert.Contains(expected, text);
    }

    [Fact]
    public void Reports_missing_unsupported_broken_and_cuts_at_limit()
    {
        Assert.Equal((null, "too-large"), Service.TryExtract(null, "a.pdf", 100));
        Assert.Equal((null, "unsupported"), Service.TryExtract([1, 2, 3], "foto.jpg", 100));
        Assert.StartsWith("error:", Service.TryExtract([1, 2, 3], "zepsuty.docx", 100).status);
        Assert.Equal("Umowa", Service.TryExtract(TestFiles.Docx("Umowa o dzieło"), "u.docx", 5).text);
    }
}
