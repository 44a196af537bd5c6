using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;

namespace AiWorker.Tests.Core;

public class PriorityScorerTests
{
    static readonly DateTime Now = new(2026, 6, 3, 10, 0, 0); // środa

    [Fact]
    public void Spam_scores_zero_and_phishing_a_flat_75_unless_it_is_a_security_alert()
    {
        var spam = PriorityScorer.Score(new ScoringInput { Categories = MailCategory.Spam | MailCategory.RequiresReply, Text = "pilne", Keywords = PriorityScorer.DefaultKeywords, Now = Now });
        Assert.Equal((0, PriorityLevel.Low), (spam.Score, spam.Level));

        var phish = PriorityScorer.Score(new ScoringInput { PhishingSuspected = true, Categories = MailCategory.RequiresAction, Now = Now });
        Assert.Equal((75, PriorityLevel.High), (phish.Score, phish.Level));

        var alert = PriorityScorer.Score(new ScoringInput { PhishingSuspected = true, Categories = MailCategory.SecurityAlert, Now = Now });
        Assert.Equal(30, alert.Score);
        Assert.Equal("kategoria +30", alert.BreakdownText);
    }

    [Fact]
    public void Inbound_request_sums_category_sender_keywords_deadline_and_direct_address()
    {
        var r = PriorityScorer.Score(new ScoringInput
        {
            Text = "Pilne: proszę o odpowiedź do 5.06, NIEZWŁOCZNIE. Ponaglenie.",
            Categories = MailCategory.RequiresReply | MailCategory.Newsletter,
            Direction = MessageDirection.Inbound, IsDirectTo = true, SenderWeight = 7,
            Keywords = PriorityScorer.DefaultKeywords, NearestDeadline = Now.AddDays(1), Now = Now,
        });
        // Newsletter zeroes the category; keywords are capped at 20; weight 7 halves to 3.
        Assert.Equal("nadawca +3; słowa kluczowe +20; bliski termin +20; bezpośrednio do mnie +5", r.BreakdownText);
        Assert.Equal((48, PriorityLevel.Medium), (r.Score, r.Level));
    }

    [Theory]
    [InlineData(34, PriorityLevel.Low)]
    [InlineData(35, PriorityLevel.Medium)]
    [InlineData(60, PriorityLevel.High)]
    [InlineData(80, PriorityLevel.Critical)]
    public void Level_thresholds(int score, PriorityLevel level) => Assert.Equal(level, PriorityScorer.Level(score));

    [Fact]
    public void Task_score_blends_declared_priority_deadline_and_message_score()
    {
        Assert.Equal((68, PriorityLevel.High), PriorityScorer.ScoreTask(PriorityLevel.High, Now.AddDays(1), Now, 50));
        // Overdue adds 25: (75 + 25) * 0.7 = 70, so an overdue Critical task with no message score is High.
        Assert.Equal((70, PriorityLevel.High), PriorityScorer.ScoreTask(PriorityLevel.Critical, Now.AddDays(-3), Now, 0));
    }

    [Fact]
    public void Awaiting_risk_counts_working_days_without_weekends()
    {
        var friday = new DateTime(2026, 6, 5, 16, 0, 0);
        Assert.Equal(1, PriorityScorer.WorkingDays(friday, friday.AddDays(3)));
        Assert.Equal(0, PriorityScorer.WorkingDays(friday, friday.AddHours(-1)));
        Assert.Equal(PriorityLevel.Critical, PriorityScorer.AwaitingRisk(6, 0, 3));
        Assert.Equal(PriorityLevel.High, PriorityScorer.AwaitingRisk(2, 70, 3));
        Assert.Equal(PriorityLevel.Low, PriorityScorer.AwaitingRisk(1, 30, 3));
    }
}
