using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Ai;

/// <summary>
/// Links incoming messages to <see cref="Case"/> files. The match is keyword based:
/// a word of the case's name or keywords in the whole folded text
/// -- subject + body of the inbox message (with a simple stem for longer keywords:
/// the last two characters may differ). The case with the most hits wins (ties → the most recently
/// active ones). LLM confidence does not participate in the match, so the case is linked
/// also when the ANALYSIS has not finished yet.
/// If the message's thread is already linked to a case, the reply stays in it.
/// </summary>
public sealed class CaseLinker
{
    private readonly AiWorkerDbContext _db;

    public CaseLinker(AiWorkerDbContext db) => _db = db;

    public async Task<Case?> LinkAsync(MailMessage msg, CancellationToken ct)
    {
        // The thread link wins over keyword matching, so a reply stays in its case even when its
        // words no longer match.
        var thread = msg.Thread;
        Case? match = null;

        if (thread.CaseId is { } existingId)
        {
            // A linked case is loaded even when archived; if it no longer exists, keyword matching
            // runs instead.
            match = await _db.Cases.FirstOrDefaultAsync(c => c.Id == existingId, ct);
        }

        if (match is null)
        {
            // Archived cases are never chosen by keywords.
            var cases = await _db.Cases.Where(c => c.Status != CaseStatus.Archived).ToListAsync(ct);
            var folded = TextFor(msg.Subject, msg.BodyText);
            match = Match(cases, folded);
        }

        if (match is null) return null;

        thread.Case = match;
        // Only moves forward, so an older message processed late does not roll back the activity
        // time.
        if (msg.When > match.LastActivityAt) match.LastActivityAt = msg.When;
        return match;
    }

    /// <summary>
    /// Pure decision (so it is testable): the case with the most distinct keyword hits
    /// (name + keywords, in folded text). Zero hits → no match.
    /// </summary>
    public static Case? Match(IEnumerable<Case> cases, string foldedText)
    {
        // Score counts distinct keywords, so a word repeated in the text counts once; ties go to
        // the case with the later LastActivityAt.
        var scored = cases
            .Select(c => (Case: c, Score: KeywordList(c).Count(k => ContainsWord(foldedText, k))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Case.LastActivityAt)
            .Select(x => x.Case);

        return scored.FirstOrDefault();
    }

    /// <summary>
    /// Whole-word match; a single keyword of at least 6 characters also matches
    /// words that start with it without its last two characters.
    /// </summary>
    private static bool ContainsWord(string hay, string word)
    {
        if ((" " + hay + " ").Contains(" " + word + " ", StringComparison.Ordinal)) return true;
        // Multi-word keywords and short keywords match only as whole words.
        if (word.Length < 6 || word.Contains(' ')) return false;
        // Example: "contracts" (9 characters) gives stem "contrac", which also matches "contract"
        // and "contracting".
        var stem = word[..^2];
        // Only the word start is anchored, so any word beginning with the stem counts.
        return (" " + hay).Contains(" " + stem, StringComparison.Ordinal);
    }

    /// <summary>Folded text for matching: subject + the new body of the inbox message.</summary>
    public static string TextFor(string subject, string body) =>
        TextUtil.Fold(subject + " " + TextUtil.Truncate(TextUtil.StripQuoted(body), 4000));

    /// <summary>Name + keywords, folded, relevant ones (at least 3 characters).</summary>
    public static IEnumerable<string> KeywordList(Case c) =>
        c.Keywords.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .Append(c.Name)
          .Select(TextUtil.Fold)
          .Where(k => k.Length >= 3)
          .Distinct();
}
