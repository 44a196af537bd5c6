using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AiWorker.Tests.Infrastructure;

/// <summary>Small attachment files built in memory for the extraction and mail tests.</summary>
internal static class TestFiles
{
    public static byte[] Pdf(string text)
    {
        var b = new PdfDocumentBuilder();
        b.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), b.AddStandard14Font(Standard14Font.Helvetica));
        return b.Build();
    }

    public static byte[] Docx(string text) => Build(ms =>
    {
        using var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
    });

    public static byte[] Xlsx(string text) => Build(ms =>
    {
        using var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new S.Workbook();
        var ws = wb.AddNewPart<WorksheetPart>();
        ws.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
            new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(text)) },
            new S.Cell { CellValue = new S.CellValue("42") })));
        wb.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Arkusz1" }));
    });

    public static byte[] Pptx(string text) => Build(ms =>
    {
        using var doc = PresentationDocument.Create(ms, PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        pres.Presentation = new P.Presentation();
        var slide = pres.AddNewPart<SlidePart>();
        slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "T" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(),
            new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text))))))));
        pres.Presentation.SlideIdList = new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = pres.GetIdOfPart(slide) });
    });

    public static byte[] Cp1250(string text)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1250).GetBytes(text);
    }

    private static byte[] Build(Action<MemoryStream> write)
    {
        using var ms = new MemoryStream();
        write(ms);
        return ms.ToArray();
    }
}
