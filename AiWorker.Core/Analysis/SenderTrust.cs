namespace AiWorker.Core.Analysis;

/// <summary>
/// Warstwa zaufania do nadawców: zaufany nadawca zdejmuje podejrzenie phishingu i kategorię spam,
/// nadawca zablokowany – oznacza mail jako mało istotny spam i czyści zadania, wydarzenia i braki.
/// </summary>
public static class SenderTrust
{
    public const int Trusted = 1;
    public const int Neutral = 0;
    public const int Blocked = -1;

    public static void Apply(AnalysisResult r, int trustLevel)
    {
        if (trustLevel == Trusted)
        {
            r.Security.PhishingSuspected = false;
            r.Security.Reason = null;
            r.Categories.RemoveAll(c => TextUtil.Fold(c) == "spam");
            if (TextUtil.Fold(r.Category) == "spam")
                r.Category = r.Categories.FirstOrDefault() ?? "informacyjne";
            // Low importance is lifted for trusted senders unless the mail is a newsletter. It
            // becomes "wazne" only when a reply or action is needed, otherwise "informacyjne".
            if (TextUtil.Fold(r.Importance).StartsWith("malo") && !r.Categories.Any(c => TextUtil.Fold(c) == "newsletter"))
                r.Importance = (r.NeedsReply || r.NeedsAction) ? "wazne" : "informacyjne";
        }
        else if (trustLevel == Blocked)
        {
            r.Category = "spam";
            // Contains is case-sensitive, so the exact "spam" is inserted at the front even if a
            // differently cased variant is already present.
            if (!r.Categories.Contains("spam")) r.Categories.Insert(0, "spam");
            r.Importance = "malo_istotne";
            r.NeedsReply = false;
            r.NeedsAction = false;
            r.Urgency = 0;
            r.Tasks.Clear();
            r.Events.Clear();
            r.MissingInfo.Clear();
        }
    }
}
