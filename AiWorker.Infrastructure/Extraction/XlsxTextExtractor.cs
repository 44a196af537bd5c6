/*
 * Reads a workbook read-only, resolving shared strings once, then writes each sheet as a "[Name]"
 * line followed by its non-blank rows with cells joined by tabs, stopping at the character limit.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>Excel (.xlsx, OpenXML): arkusz po arkuszu, wiersz = wartości komórek rozdzielone tabulatorem.</summary>
public sealed class XlsxTextExtractor() : TextExtractorBase(".xlsx", ".xlsm")
{
    public override string Extract(Stream content, string fileName, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = SpreadsheetDocument.Open(content, false);
        var wb = doc.WorkbookPart;
        if (wb?.Workbook?.Sheets is null) return "";
        // Shared strings are kept in table order because cells refer to them by position.
        var shared = wb.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i => i.InnerText).ToList() ?? [];
        foreach (var sheet in wb.Workbook.Sheets.Elements<Sheet>())
        {
            if (sheet.Id?.Value is not { } rid || wb.GetPartById(rid) is not WorksheetPart part) continue;
            // The sheet header line counts towards the limit as well, so a full buffer ends
            // extraction before any rows of this sheet.
            if (!Append(sb, "[" + sheet.Name + "]", maxChars)) break;
            foreach (var row in part.Worksheet?.Descendants<Row>() ?? [])
            {
                // Only cells present in the row element are joined, so the tab count follows the
                // stored cells rather than column letters.
                var cells = row.Elements<Cell>().Select(c => CellText(c, shared)).ToList();
                if (cells.All(string.IsNullOrWhiteSpace)) continue;
                if (!Append(sb, string.Join("\t", cells), maxChars)) return sb.ToString();
            }
        }
        return sb.ToString();
    }

    private static string CellText(Cell c, List<string> shared)
    {
        var v = c.CellValue?.Text ?? "";
        // A shared-string index that is not a number or is out of range falls back to the raw
        // value; with three shared strings, index "3" returns "3".
        if (c.DataType?.Value == CellValues.SharedString && int.TryParse(v, out var i) && i >= 0 && i < shared.Count) return shared[i];
        if (c.DataType?.Value == CellValues.InlineString) return c.InlineString?.InnerText ?? "";
        return v;
    }
}
