using AiWorker.Core.Analysis;

namespace AiWorker.Tests.Core;

public class SenderTrustTests
{
    [Fact]
    public void Trusted_sender_clears_spam_and_phishing_and_lifts_low_importance_only_outside_newsletters()
    {
        var r = new AnalysisResult { Category = "Spam", Categories = ["spam", "termin"], Importance = "mało_istotne", NeedsReply = true };
        r.Security.PhishingSuspected = true;
        SenderTrust.Apply(r, SenderTrust.Trusted);
        Assert.Equal(("termin", "wazne", false), (r.Category, r.Importance, r.Security.PhishingSuspected));
        Assert.Equal(["termin"], r.Categories);

        var news = new AnalysisResult { Category = "newsletter", Categories = ["newsletter"], Importance = "malo_istotne" };
        SenderTrust.Apply(news, SenderTrust.Trusted);
        Assert.Equal("malo_istotne", news.Importance);
    }

    [Fact]
    public void Blocked_sender_turns_mail_into_low_spam_without_tasks()
    {
        var r = new AnalysisResult { Categories = ["termin"], Importance = "wazne", NeedsAction = true, Urgency = 8, Tasks = [new TaskDto { Title = "x" }] };
        SenderTrust.Apply(r, SenderTrust.Blocked);
        Assert.Equal(["spam", "termin"], r.Categories);
        Assert.Equal(("spam", "malo_istotne", false, 0), (r.Category, r.Importance, r.NeedsAction, r.Urgency));
        Assert.Empty(r.Tasks);

        var neutral = new AnalysisResult { Categories = ["spam"] };
        SenderTrust.Apply(neutral, SenderTrust.Neutral);
        Assert.Equal(["spam"], neutral.Categories);
    }
}
