/*
 * Turns a message's signals into a 0–100 priority score with a labeled breakdown and maps scores
 * to a PriorityLevel. Score adds capped contributions from category, sender, keywords, deadline,
 * addressing, waiting time, reminders, Outlook flags and AI urgency, and Finish sums and clamps
 * them. Spam and suspected phishing skip all of this. ScoreTask blends a task's declared level and
 * due date with its message score, AwaitingRisk grades an unanswered message, and WorkingDays
 * counts the weekdays used for waiting time.
 */
using System.Text.RegularExpressions;
using AiWorker.Core.Domain;

namespace AiWorker.Core.Analysis;

public static class PriorityScorer
{
    /// <summary>Domyślne słowa kluczowe; można rozszerzać konfigurowalnie.</summary>
    public static readonly KeywordWeight[] DefaultKeywords =
    [
        new("pilne", 8), new("pilnie", 8), new("niezwłocznie", 10), new("asap", 8),
        new("ponaglenie", 10), new("przypominam", 6), new("ostateczny termin", 10),
        new("incydent", 12), new("naruszenie", 10), new("nis2", 6), new("ksc", 6),
        new("csirt", 8), new("kontrola", 6), new("audyt", 5), new("szbi", 5),
        new("wojewoda", 8), new("dyrektor generalny", 8), new("pod podpis", 6),
        new("rodo", 4), new("awaria", 10), new("wyłączenie", 5), new("termin", 3),
        new(@"\bdo\s+(dnia\s+)?\d{1,2}[./]\d{1,2}", 5, IsRegex: true),
    ];

    /// <summary>
    /// Level uses these lower bounds, and MediumThreshold is also reused by AwaitingRisk.
    /// </summary>
    public const int CriticalThreshold = 80, HighThreshold = 60, MediumThreshold = 35;

    public static ScoreResult Score(ScoringInput i)
    {
        var parts = new List<(string, int)>();
        // Parts worth zero points are dropped, so the breakdown lists only real contributions.
        void Add(string reason, int pts) { if (pts != 0) parts.Add((reason, pts)); }

        // spam / phishing → analiza pilności pominięta
        if (i.Categories.HasFlag(MailCategory.Spam) ||
            (i.PhishingSuspected && !i.Categories.HasFlag(MailCategory.SecurityAlert)))
        {
            // Suspected phishing scores 75, which is High, not Critical. Spam without phishing
            // returns 0 with an empty breakdown. Phishing with the SecurityAlert category skips
            // this branch and is scored normally, without the 75.
            if (i.PhishingSuspected) Add("podejrzenie phishingu – zagrożenie", 75);
            return Finish(parts);
        }

        int cat = 0;
        // The category score is the highest matching value, not a sum, so SecurityAlert plus
        // Meeting gives 30. Informational counts only when nothing else matched, and Newsletter
        // forces 0.
        if (i.Categories.HasFlag(MailCategory.SecurityAlert)) cat = Math.Max(cat, 30);
        if (i.Categories.HasFlag(MailCategory.RequiresAction)) cat = Math.Max(cat, 25);
        if (i.Categories.HasFlag(MailCategory.RequiresReply)) cat = Math.Max(cat, 25);
        if (i.Categories.HasFlag(MailCategory.Deadline)) cat = Math.Max(cat, 20);
        if (i.Categories.HasFlag(MailCategory.Meeting)) cat = Math.Max(cat, 15);
        if (i.Categories.HasFlag(MailCategory.Invoice)) cat = Math.Max(cat, 15);
        if (i.Categories.HasFlag(MailCategory.Documentation)) cat = Math.Max(cat, 10);
        if (cat == 0 && i.Categories.HasFlag(MailCategory.Informational)) cat = 5;
        if (i.Categories.HasFlag(MailCategory.Newsletter)) cat = 0;
        Add("kategoria", cat);

        int sender = 0;
        if (i.SenderIsVip) sender += 15;
        // Weight is clamped to 0–20 and then halved with integer division, so 7 gives 3. The whole
        // sender part is capped at 25.
        sender += Math.Clamp(i.SenderWeight, 0, 20) / 2;
        if (i.SenderHistoryCount >= 20) sender += 4;
        else if (i.SenderHistoryCount >= 5) sender += 2;
        if (i.MyReplyRateToSender >= 0.6) sender += 3;
        if (i.SenderIsInternal) sender += 2;
        Add("nadawca", Math.Min(sender, 25));

        int kw = 0;
        var text = i.Text.ToLowerInvariant();
        foreach (var k in i.Keywords)
        {
            // Each keyword counts once however often it appears. A regex that runs past 50 ms
            // throws RegexMatchTimeoutException rather than counting as a miss.
            bool hit = k.IsRegex
                ? Regex.IsMatch(text, k.Pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50))
                : text.Contains(k.Pattern.ToLowerInvariant());
            if (hit) kw += k.Weight;
        }
        Add("słowa kluczowe", Math.Min(kw, 20));

        if (i.NearestDeadline is { } dl)
        {
            var days = (dl.Date - i.Now.Date).TotalDays;
            // Only dates are compared. Overdue scores 25, today 22, tomorrow 20, within 3 days 12,
            // within 7 days 6, and anything later 2.
            int pts = days < 0 ? 25 : days == 0 ? 22 : days <= 1 ? 20 : days <= 3 ? 12 : days <= 7 ? 6 : 2;
            Add(days < 0 ? "termin przekroczony" : "bliski termin", pts);
        }

        if (i.Direction == MessageDirection.Incoming)
        {
            // Direct addressing takes precedence, so −5 applies only when the message is not
            // direct.
            if (i.IsDirectTo) Add("bezpośrednio do mnie", 5);
            else if (i.IsCcOnly) Add("tylko DW", -5);
        }

        if (i.AwaitingMyReply)
        {
            var wd = WorkingDays(i.MessageDate, i.Now);
            // Three points per working day, capped at 15 from the fifth day.
            Add($"bez odpowiedzi {wd} dni rob.", Math.Min(wd * 3, 15));
        }
        // Seven points per reminder, so two give 14 and three hit the cap of 15.
        Add("ponaglenia", Math.Min(i.ReminderCount * 7, 15));

        int flag = (i.OutlookImportance >= 2 ? 5 : 0) + (i.IsFlagged ? 3 : 0);
        Add("flaga/ważność w Outlooku", flag);

        // Math.Round rounds halves to even, so urgency 7 gives 10.5 and then 10, while urgency 5
        // gives 7.5 and then 8.
        Add("pilność (AI)", (int)Math.Round(Math.Clamp(i.Urgency, 0, 10) * 1.5));

        return Finish(parts);
    }

    public static PriorityLevel Level(int score) => score >= CriticalThreshold
        ? PriorityLevel.Critical
        : score >= HighThreshold ? PriorityLevel.High
        : score >= MediumThreshold ? PriorityLevel.Medium : PriorityLevel.Low;

    /// <summary>Task without a source message (message score 0).</summary>
    public static (int Score, PriorityLevel Level) ScoreTask(PriorityLevel declared, DateTime? due, DateTime now) =>
        ScoreTask(declared, due, now, 0);

    /// <summary>
    /// Example: High (60) due tomorrow (+15) gives 75, and with messageScore 50 the blend is 52.5 +
    /// 15 = 67.5, which rounds to 68 and is High.
    /// </summary>
    public static (int Score, PriorityLevel Level) ScoreTask(PriorityLevel declared, DateTime? due, DateTime now, int messageScore)
    {
        int baseScore = declared switch
        {
            PriorityLevel.Critical => 75,
            PriorityLevel.High => 60,
            PriorityLevel.Medium => 40,
            _ => 20,
        };
        if (due is { } dl)
        {
            double days = (dl.Date - now.Date).TotalDays;
            baseScore += days < 0 ? 25 : days == 0 ? 20 : days <= 1 ? 15 : days <= 3 ? 8 : days <= 7 ? 3 : 0;
        }
        var score = Math.Clamp((int)Math.Round(baseScore * 0.7 + messageScore * 0.3), 0, 100);
        return (score, Level(score));
    }

    public static PriorityLevel AwaitingRisk(int workingDays, int priorityScore, int highRiskDays)
    {
        // Example: 3 working days and score 50 give 45 + 25 = 70, which is High. Reaching
        // highRiskDays or twice that raises the level regardless of risk.
        var risk = workingDays * 15 + priorityScore / 2;
        if (workingDays >= highRiskDays * 2 || risk >= 90) return PriorityLevel.Critical;
        if (workingDays >= highRiskDays || risk >= 65) return PriorityLevel.High;
        if (risk >= MediumThreshold) return PriorityLevel.Medium;
        return PriorityLevel.Low;
    }

    public static int WorkingDays(DateTime from, DateTime to)
    {
        if (to <= from) return 0;
        int n = 0;
        // The start day itself is never counted: from Friday to the next Monday gives 1.
        for (var d = from.Date.AddDays(1); d <= to.Date; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) n++;
        return n;
    }

    private static ScoreResult Finish(List<(string, int)> parts)
    {
        // A sum below zero, such as a lone −5 for CC-only, becomes 0.
        var total = Math.Clamp(parts.Sum(p => p.Item2), 0, 100);
        return new(total, Level(total), parts);
    }
}
