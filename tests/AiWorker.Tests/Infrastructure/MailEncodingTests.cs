/*
 * Checks that MailEncoding.LooksGarbled flags UTF-8 text decoded through a single-byte Windows
 * code page, or text holding the U+FFFD replacement character, and leaves correctly decoded Polish
 * and German text alone.
 */
using System.Text;
using AiWorker.Infrastructure.Mail;

namespace AiWorker.Tests.Infrastructure;

public class MailEncodingTests
{
    [Theory]
    [InlineData(1252, true)]   // UTF-8 read as windows-1252 / Latin-1
    [InlineData(1250, true)]   // UTF-8 read as windows-1250
    [InlineData(0, false)]     // the right text
    public void LooksGarbled_spots_utf8_read_in_the_wrong_code_page(int misreadAs, bool garbled)
    {
        MailEncoding.EnsureRegistered();
        const string text = "Zażółć gęślą jaźń – Grüße";
        // A code page of 0 means no misreading, so the text is checked exactly as written.
        var shown = misreadAs == 0 ? text : Encoding.GetEncoding(misreadAs).GetString(Encoding.UTF8.GetBytes(text));
        Assert.Equal(garbled, MailEncoding.LooksGarbled(shown));
        Assert.True(MailEncoding.LooksGarbled("Odpowied\uFFFD"));
    }
}
