/*
 * Builds the statistics snapshot for the last N days, or for all history when N is 0 or less. It
 * loads the period's messages once and splits them into inbound mail from other people, outbound
 * mail, and inbound mail not tagged as newsletter or notification. Recipients of outbound mail are
 * then loaded in batches and reused for the top-recipient list and for reply matching. Response
 * times come from pairing each inbound message with the first later outbound reply in its thread
 * that is addressed to its sender. Work-item and note counts are added, and the static helpers
 * handle weekend-free durations, formatting, medians, display names and domains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

public sealed class StatsService
{
    private AiWorkerDbContext _db;
    private IClock _clock;
    private readonly AiWorkerOptions _o;

    // Newsletters etc. don't count as conversation in statistics.
    private const MailCategory Automated = MailCategory.Newsletter | MailCategory.Notification;

    public StatsService(AiWorkerDbContext db, IClock clock, IOptions<AiWorkerOptions> options)
    {
        _db = db;
        _clock = clock;
        _o = options.Value;
    }

    /// <summary>Statystyki z ostatnich <paramref name="days"/> dni (0 = cała historia).</summary>
    public Task<StatsVm> GetAsync(int days) => GetAsync(days, default);

    /// <summary>
    /// A negative `days` also falls into the whole-history branch, because only `days &gt; 0` sets
    /// a real cutoff.
    /// </summary>
    public async Task<StatsVm> GetAsync(int days, CancellationToken ct)
    {
        // Own addresses are trimmed and lowercased, and senders are lowercased before lookup, so
        // the match ignores case but sender addresses are not trimmed.
        var me = _o.MyAddresses.Select(e => e.Trim().ToLowerInvariant()).ToHashSet();
        var now = _clock.Now;
        var from = days > 0 ? now.AddDays(-days) : DateTime.MinValue; // 0 = cała historia

        // `At` is the send time for outbound mail and the receive time for inbound mail. Messages
        // without analysis get `MailCategory.None`, so they count as human mail. The period filter
        // itself always uses `SentAt`.
        var mails = await _db.Messages.AsNoTracking()
            .Where(m => m.SentAt >= from)
            .Select(m => new { m.Id, m.ThreadId, m.Direction, m.SenderEmail, m.SenderName, m.Subject, m.SentAt, m.HasAttachments, m.IsExternal, At = m.Direction == MessageDirection.Outbound ? m.SentAt : m.ReceivedAt, Cat = m.Analysis != null ? m.Analysis.Categories : MailCategory.None })
            .ToListAsync(ct);

        // Inbound mail whose sender is one of my own addresses is dropped here, so it counts
        // neither as received nor as human mail.
        var inbound = mails.Where(m => m.Direction == MessageDirection.Inbound && !me.Contains(m.SenderEmail.ToLowerInvariant())).ToList();
        var outbound = mails.Where(m => m.Direction == MessageDirection.Outbound).ToList();
        var human = inbound.Where(m => (m.Cat & Automated) == 0).ToList();

        // Recipients of my own mails, loaded in chunks.
        var recipients = new List<(long MessageId, string Email, string Name)>();
        // Each query's id list is capped at 500 entries, which bounds the size of the `Contains`
        // filter that Entity Framework turns into SQL.
        foreach (var chunk in outbound.Select(m => m.Id).Chunk(500))
        {
            var rows = await _db.Recipients.AsNoTracking()
                .Where(r => chunk.Contains(r.MessageId))
                .Select(r => new { r.MessageId, r.Contact!.Email, r.Contact.DisplayName })
                .ToListAsync(ct);
            recipients.AddRange(rows.Select(p => (p.MessageId, p.Email.ToLowerInvariant(), p.DisplayName)));
        }
        // A recipient appearing more than once on the same message is kept once, so counts and
        // reply matching see one row per message and address.
        recipients = recipients.DistinctBy(r => (r.MessageId, r.Email)).ToList();

        // ── People ──
        var topSenders = human.GroupBy(m => m.SenderEmail.ToLowerInvariant()).Select(g =>
            new StatPerson(Name(g.Select(x => x.SenderName), g.Key), g.Key, g.Count(), null)).OrderByDescending(p => p.Count).ThenBy(p => p.Name).Take(10).ToList();
        // Ties in count are broken by name, unlike the automated list below.
        var topRecipients = recipients.Where(r => !me.Contains(r.Email))
            .GroupBy(r => r.Email).Select(g =>
                new StatPerson(Name(g.Select(x => x.Name), g.Key), g.Key, g.Count(), null)).OrderByDescending(p => p.Count).ThenBy(p => p.Name).Take(10).ToList();
        var topAutomated = inbound.Where(m => (m.Cat & Automated) != 0)
            .GroupBy(m => m.SenderEmail.ToLowerInvariant()).Select(g =>
                new StatPerson(Name(g.Select(x => x.SenderName), g.Key), g.Key, g.Count(), null)).OrderByDescending(p => p.Count).Take(10).ToList();
        // Addresses without '@' map to an empty domain and are excluded.
        var domains = inbound.Where(m => m.IsExternal).GroupBy(m => Domain(m.SenderEmail)).Where(g => g.Key != "")
            .Select(g => new StatValue(g.Key, g.Count())).OrderByDescending(d => d.Count).Take(10).ToList();

        // Response times: inbound → my later reply to its sender in the same thread, in work hours.
        var byThread = mails.GroupBy(m => m.ThreadId).ToDictionary(g => g.Key, g => g.OrderBy(m => m.At).ToList());
        // Looking up a message with no recipients yields an empty sequence, so such replies match
        // nothing.
        var toByMessage = recipients.ToLookup(r => r.MessageId, r => r.Email);
        var waits = new List<double>();
        var answers = new List<(string Email, string Name, double Hours)>();
        // Each thread is sorted by `At`, so replies are visited oldest first. The `answered` set
        // lets an inbound message be measured only against the earliest qualifying reply. For
        // example, mail from a@x at Mon 09:00 answered to a@x at 11:00 gives 2 h, and a second
        // reply on Tuesday adds nothing.
        foreach (var thread in byThread.Values)
        {
            var answered = new HashSet<long>();
            foreach (var reply in thread.Where(x => x.Direction == MessageDirection.Outbound))
            {
                var to = toByMessage[reply.Id].ToHashSet();
                foreach (var asked in thread.Where(x => x.Direction == MessageDirection.Inbound && to.Contains(x.SenderEmail.ToLowerInvariant())))
                {
                    // Skips inbound mail that arrived at or after this reply, and mail already
                    // paired with an earlier reply.
                    if (asked.At >= reply.At || !answered.Add(asked.Id)) continue;
                    var hours = WorkHours(asked.At, reply.At);
                    waits.Add(hours);
                    answers.Add((asked.SenderEmail.ToLowerInvariant(), asked.SenderName, hours));
                }
            }
        }
        // Only senders with at least two measured answers get a per-person median, so a single
        // reply cannot rank someone.
        var people = answers.GroupBy(r => r.Email).Where(g => g.Count() >= 2)
            .Select(g => (Person: new StatPerson(Name(g.Select(x => x.Name), g.Key), g.Key, g.Count(), null), Median: Median(g.Select(x => x.Hours).ToList())))
            .ToList();

        // Sent outside work hours (weekends, before 7 and from 17).
        var afterHours = outbound.Count(m => m.SentAt.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || m.SentAt.Hour < 7 || m.SentAt.Hour >= 17);

        // ── Days of the week & hours ──
        var grid = new int[7, 24];
        var perDay = new int[7];
        var perHour = new int[24];
        foreach (var m in inbound)
        {
            // Shifts .NET's Sunday=0 numbering to Monday=0. Monday gives (1+6)%7=0 and Sunday
            // gives (0+6)%7=6.
            var d = ((int)m.At.DayOfWeek + 6) % 7;
            grid[d, m.At.Hour]++;
            perDay[d]++;
            perHour[m.At.Hour]++;
        }
        var gridMax = 0;
        // The value stays 0 when there is no inbound mail.
        foreach (var n in grid) gridMax = Math.Max(gridMax, n);
        var byDay = inbound.GroupBy(m => m.At.Date).Select(g => (Day: g.Key, Count: g.Count())).ToList();
        // With no inbound mail this is the default tuple, so the busiest day is `DateTime` default
        // with count 0.
        var busiest = byDay.OrderByDescending(x => x.Count).FirstOrDefault();

        // A message with several category flags is counted under each matching label, and labels
        // with zero count are dropped.
        var categories = Labels.CategoryLabels.Select(x => x.Value)
            .Select(c => new StatValue(Labels.Label(c), inbound.Count(m => (m.Cat & c) != 0)))
            .Where(c => c.Count > 0).OrderByDescending(c => c.Count).ToList();

        // ── Threads by distinct senders ──
        var threads = byThread.Values
            .Where(t => t.Count >= 3)
            .OrderByDescending(t => t.Count).Take(8)
            .Select(t => new StatThread(t[^1].Id, TextUtil.NormalizeSubject(t[0].Subject),
                t.Count, t.Where(x => x.Direction == MessageDirection.Inbound).Select(x => x.SenderEmail.ToLowerInvariant()).Distinct().Count() + 1, t[^1].At))
            .ToList();

        // ── Work ──
        var items = await _db.WorkItems.AsNoTracking()
            .Where(w => w.CreatedAt >= from || (w.CompletedAt ?? DateTime.MinValue) >= from || (w.AnsweredAt ?? DateTime.MinValue) >= from)
            .Select(w => new { w.Kind, w.Status, w.CreatedAt, w.CompletedAt, w.AnsweredAt })
            .ToListAsync(ct);

        // A missing timestamp never counts as inside the period.
        bool InPeriod(DateTime? at) => at is DateTime a && a >= from;

        var tasksCreated = items.Count(w => w.Kind == WorkItemKind.Task && w.CreatedAt >= from);
        var tasksDone = items.Count(w => w.Kind == WorkItemKind.Task && w.Status == WorkItemStatus.Done && InPeriod(w.CompletedAt));
        var commitmentsCreated = items.Count(w => w.Kind == WorkItemKind.Commitment && w.CreatedAt >= from);
        var commitmentsDone = items.Count(w => w.Kind == WorkItemKind.Commitment && w.Status == WorkItemStatus.Done && InPeriod(w.CompletedAt));
        var requestsCreated = items.Count(w => w.Kind == WorkItemKind.Request && w.CreatedAt >= from);
        // A request counts as answered if it has an answer time in the period, or if it is done
        // with a completion time in the period.
        var requestsAnswered = items.Count(w => w.Kind == WorkItemKind.Request && (InPeriod(w.AnsweredAt) || w.Status == WorkItemStatus.Done && InPeriod(w.CompletedAt)));

        // This open count ignores the period and covers all open work items.
        var open = await _db.WorkItems.CountAsync(w => w.Status == WorkItemStatus.Open, ct);

        // Sent mail per hour and notes created in the period, for the hour chart and the work table.
        var perHourOut = new int[24];
        // For outbound mail `At` equals `SentAt`, so this chart uses send hours.
        foreach (var m in outbound) perHourOut[m.At.Hour]++;
        var notes = await _db.Notes.CountAsync(n => n.CreatedAt >= from, ct);

        return new StatsVm(
            days, now,
            inbound.Count, outbound.Count, human.Count,
            inbound.Select(m => m.ThreadId).Distinct().Count(),
            inbound.Select(m => m.SenderEmail.ToLowerInvariant()).Distinct().Count(),
            recipients.Select(r => r.Email).Distinct().Count(),
            inbound.Count(m => m.HasAttachments), inbound.Count(m => m.IsExternal),
            afterHours,
            topSenders, topRecipients, topAutomated, domains, categories,
            waits.Count, waits.Count == 0 ? null : Median(waits),
            people.OrderBy(r => r.Median).Take(5).Select(r => r.Person with { Extra = Hours(r.Median) }).ToList(),
            people.OrderByDescending(r => r.Median).Take(5).Select(r => r.Person with { Extra = Hours(r.Median) }).ToList(),
            grid, perDay, perHour, gridMax, busiest.Day, busiest.Count,
            threads,
            tasksCreated, tasksDone, commitmentsCreated, commitmentsDone, requestsCreated, requestsAnswered,
            open)
        {
            // For whole-history stats the start is the earliest message's send time, or now when
            // there are no messages.
            From = days > 0 ? from : mails.Count > 0 ? mails.Min(m => m.SentAt) : now,
            ByHourOut = perHourOut,
            NotesCreated = notes,
        };
    }

    /// <summary>
    /// Returns elapsed hours minus 24 for every Saturday or Sunday midnight after the start date,
    /// up to and including the end date. Fri 16:00 to Mon 10:00 is 66 h minus 48, giving 18 h. The
    /// result is clamped at 0, so Sat 23:00 to Sun 01:00 gives 2-24 and returns 0.
    /// </summary>
    public static double WorkHours(DateTime start, DateTime end)
    {
        if (end <= start) return 0;
        var h = (end - start).TotalHours;
        for (var d = start.Date.AddDays(1); d <= end.Date; d = d.AddDays(1))
            if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) h -= 24;
        return Math.Max(0, h);
    }

    /// <summary>
    /// Under one hour it shows whole minutes with a minimum of 1, so 0.25 becomes "15 min". Under
    /// 48 hours it shows hours with one decimal, so 30 becomes "30 h", and beyond that days, so 72
    /// becomes "3 dni". The decimal separator follows the current culture.
    /// </summary>
    public static string Hours(double h)
        => h < 1 ? Math.Max(1, (int)Math.Round(h * 60)) + " min" : h < 48 ? h.ToString("0.#") + " h" : (h / 24).ToString("0.#") + " dni";
    /// <summary>
    /// Sorts the caller's list in place and averages the two middle values for even counts, so
    /// {1,3,4,10} gives 3.5. Callers only pass non-empty lists.
    /// </summary>
    private static double Median(List<double> v) { v.Sort(); return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2; }
    /// <summary>
    /// Picks the most frequent non-blank name that does not contain '@', falling back to the email
    /// address.
    /// </summary>
    private static string Name(IEnumerable<string> names, string email) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n) && !n.Contains('@')).GroupBy(n => n).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? email;
    private static string Domain(string email) { var at = email.LastIndexOf('@'); return at < 0 ? "" : email[(at + 1)..].ToLowerInvariant(); }
}
