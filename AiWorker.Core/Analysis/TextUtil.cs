using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AiWorker.Core.Analysis;

/// <summary>Wspólne operacje na tekście: porównywanie bez polskich znaków, skróty, tematy, skróty SHA-256.</summary>
public static partial class TextUtil
{
    /// <summary>
    /// Lower case without diacritics ("Proszę o odpowiedź" → "prosze o odpowiedz"), for matching
    /// against the accent-free keyword lists. One character in gives one character out, so
    /// positions in the folded text match the original.
    /// </summary>
    public static string Fold(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            var c = char.ToLowerInvariant(ch);
            if (c < 128) { sb.Append(c); continue; }
            // ł has no decomposition, so it is mapped by hand; other letters lose their marks.
            if (c == 'ł') { sb.Append('l'); continue; }
            var d = c.ToString().Normalize(NormalizationForm.FormD);
            sb.Append(d.Length > 1 && CharUnicodeInfo.GetUnicodeCategory(d[1]) == UnicodeCategory.NonSpacingMark ? d[0] : c);
        }
        return sb.ToString();
    }

    /// <summary>One line for lists: whitespace collapsed, cut to <paramref name="max"/> characters with "…".</summary>
    public static string Preview(string? s, int max)
    {
        var t = Spaces().Replace(s ?? "", " ").Trim();
        return t.Length <= max ? t : t[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>Hard cut to at most <paramref name="max"/> characters (text for storage and prompts).</summary>
    public static string Truncate(string? s, int max)
    {
        s ??= "";
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// The new part of a reply: stops at the quoted original ("-----Original Message-----",
    /// "Od: … Wysłano:", "W dniu … napisał:") and drops "&gt;" lines. A body that is only a quote is
    /// returned whole.
    /// </summary>
    public static string StripQuoted(string? body)
    {
        if (string.IsNullOrEmpty(body)) return "";
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (QuoteSeparator().IsMatch(line) || WroteLine().IsMatch(line)) break;
            if (HeaderFrom().IsMatch(line) && lines.Skip(i + 1).FirstOrDefault(l => l.Trim().Length > 0) is { } next
                && HeaderSent().IsMatch(next.Trim())) break;
            if (line.StartsWith('>')) continue;
            sb.Append(lines[i].TrimEnd()).Append('\n');
        }
        var text = sb.ToString().Trim();
        return text.Length > 0 ? text : body.Trim();
    }

    /// <summary>Subject without reply/forward prefixes (Re:, Fw:, Fwd:, PD:, Odp:, also repeated); null gives "".</summary>
    public static string NormalizeSubject(string? subject)
    {
        var s = Spaces().Replace(subject ?? "", " ").Trim();
        while (SubjectPrefix().Match(s) is { Success: true } m) s = s[m.Length..];
        return s;
    }

    /// <summary>
    /// A person's name for short texts: "Kowalski, Jan (UM)" → "Jan Kowalski",
    /// "\"Jan\" &lt;jan@x.pl&gt;" → "Jan"; with no name the part of the address before "@".
    /// </summary>
    public static string ShortPersonName(string? name)
    {
        var s = name ?? "";
        var email = Regex.Match(s, @"<([^>]*)>").Groups[1].Value;
        s = Regex.Replace(s, @"<[^>]*>|\([^)]*\)|\[[^\]]*\]", " ").Replace("\"", " ").Replace("'", " ");
        s = Spaces().Replace(s, " ").Trim();
        if (s.Contains('@')) { email = s; s = ""; }
        if (s.Length == 0) return email.Contains('@') ? email[..email.IndexOf('@')].Trim() : email.Trim();
        var comma = s.IndexOf(',');
        return comma > 0 ? (s[(comma + 1)..].Trim() + " " + s[..comma].Trim()).Trim() : s;
    }

    /// <summary>Lower-case domain of an address ("Jan &lt;jan@Firma.pl&gt;" → "firma.pl"); "" when there is no "@".</summary>
    public static string EmailDomain(string? email)
    {
        var s = email ?? "";
        var at = s.LastIndexOf('@');
        return at < 0 ? "" : s[(at + 1)..].Trim().TrimEnd('>').Trim().ToLowerInvariant();
    }

    /// <summary>Plain text of an HTML body: line breaks kept for block elements, scripts and styles dropped, entities decoded.</summary>
    public static string HtmlToText(string html)
    {
        var s = Regex.Replace(html ?? "", @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<!--.*?-->", "", RegexOptions.Singleline);
        s = Regex.Replace(s, @"<br\s*/?>|</(p|div|tr|ul|ol|h\d|table|blockquote)\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<li\b[^>]*>", "\n- ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<[^>]*>", "");
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        s = Regex.Replace(s, @"[ \t\r\f\v]+", " ");
        s = Regex.Replace(s, @" ?\n ?", "\n");
        return Regex.Replace(s, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>SHA-256 of the UTF-8 text as lower-case hex (64 characters).</summary>
    public static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text ?? ""));

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Sentences of a text: each line separately (greetings and signatures stand alone) and within a
    /// line at ".", "!" or "?" followed by a capital letter, so "godz. 10" or "2025 r. o" stay whole.
    /// Sentences keep their final punctuation.
    /// </summary>
    public static IEnumerable<string> Sentences(string? text) =>
        SentenceBreak().Split(text ?? "").Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Key for recognising the same item again: parts joined with "|", texts folded, dates as
    /// yyyy-MM-dd (with the time when it is not midnight), null as an empty part.
    /// </summary>
    public static string DedupKey(params object?[] parts) =>
        string.Join("|", parts.Select(p => p switch
        {
            null => "",
            string s => Spaces().Replace(Fold(s), " ").Trim(),
            DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                                        : d.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => p.ToString() ?? "",
        }));

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"^(re|fw|fwd|pd|odp)\s*(\[\d+\])?\s*:\s*", RegexOptions.IgnoreCase)]
    private static partial Regex SubjectPrefix();

    [GeneratedRegex(@"\r?\n|(?<=[.!?…])\s+(?=[\p{Lu}„""])")]
    private static partial Regex SentenceBreak();

    [GeneratedRegex(@"^(-{2,}\s*(original message|oryginalna wiadomo|wiadomo\w* oryginalna|forwarded message|wiadomo\w* przekazana)|_{8,}$)", RegexOptions.IgnoreCase)]
    private static partial Regex QuoteSeparator();

    [GeneratedRegex(@"^(w dniu|dnia|on)\b.*\b(napisa\w*|pisze|wrote)\s*:?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex WroteLine();

    [GeneratedRegex(@"^(od|from)\s*:", RegexOptions.IgnoreCase)]
    private static partial Regex HeaderFrom();

    [GeneratedRegex(@"^(wysłano|wysłane|wysłany|sent|data|date|do|to)\s*:", RegexOptions.IgnoreCase)]
    private static partial Regex HeaderSent();
}
