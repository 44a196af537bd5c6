using System.Text;

namespace AiWorker.Infrastructure.Mail;

/// <summary>Kodowania poczty: strony kodowe (windows-1250, ISO-8859-2) i wykrywanie „krzaków”.</summary>
public static class MailEncoding
{
    private static int _registered;

    /// <summary>Rejestruje strony kodowe Windows/ISO – bez tego GetEncoding(1250) rzuca wyjątek.</summary>
    public static void EnsureRegistered()
    {
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Czy tekst wygląda na UTF-8 odczytane w złym kodowaniu („zaÅ¼Ã³Å‚Ä‡” zamiast „zażółć”)
    /// albo zawiera znak zastępczy U+FFFD.
    /// </summary>
    public static bool LooksGarbled(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        if (text.Contains('\uFFFD')) return true;
        if (text.All(c => c < 0x80)) return false;
        EnsureRegistered();
        var utf8 = new UTF8Encoding(false, true);
        // Mojibake goes back to valid UTF-8 when its characters are re-encoded in the code page
        // that misread it; real Polish or German text in those code pages is not valid UTF-8.
        foreach (var cp in new[] { 28591, 1252, 1250, 28592 })
        {
            var enc = Encoding.GetEncoding(cp, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            try
            {
                var decoded = utf8.GetString(enc.GetBytes(text));
                if (decoded != text) return true;
            }
            catch (ArgumentException) { }
        }
        return false;
    }
}
