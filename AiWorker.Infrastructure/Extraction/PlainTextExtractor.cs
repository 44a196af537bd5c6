using System.Text;
using AiWorker.Infrastructure.Mail;

namespace AiWorker.Infrastructure.Extraction;

/// <summary>
/// Pliki tekstowe (.txt, .csv, .md, .ics, …): UTF-8 (także z BOM/UTF-16 z BOM), a gdy bajty nie są
/// poprawnym UTF-8 – windows-1250 (polskie pliki z Excela/Windows).
/// </summary>
public sealed class PlainTextExtractor() : TextExtractorBase(".txt", ".csv", ".tsv", ".md", ".log", ".ics", ".vcf", ".json", ".xml")
{
    public override string Extract(Stream content, string fileName, int maxChars)
    {
        using var ms = new MemoryStream();
        content.CopyTo(ms);
        var bytes = ms.ToArray();
        string text;
        using (var probe = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true))
        {
            try { text = probe.ReadToEnd(); }
            catch (DecoderFallbackException)
            {
                MailEncoding.EnsureRegistered();
                text = Encoding.GetEncoding(1250).GetString(bytes);
            }
        }
        return text.Length > maxChars ? text[..maxChars] : text;
    }
}
