using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Tests.Infrastructure;

/// <summary>Read models and the services behind the panels, over rows seeded into the encrypted SQLite database of a temp dir.</summary>
public sealed class QueryServiceTests : ServiceHost
{
    private static readonly DateTime Now = DateTime.Now;
    private readonly Contact Jan = new() { Email = "jan@firma.test", DisplayName = "Jan Kowalski", Domain = "firma.test", IsVip = true };

    private Task<T> Db<T>(Func<AiWorkerDbContext, Task<T>> f) => Use(f);

    private Task<int> Seed(params object[] rows) => Db(db => { db.AddRange(rows); return db.SaveChangesAsync(); });

    /// <summary>A message in its own thread of the default account (or <paramref name="t"/>); inbound mail comes from <paramref name="from"/>.</summary>
    private static MailMessage Mail(string subject, DateTime at, Contact? from = null, bool needsReply = true, MailThread? t = null) => new()
    {
        AccountId = 1, Thread = t ?? new MailThread { Subject = subject }, Subject = subject, SentAt = at, ReceivedAt = at,
        Direction = from is null ? MessageDirection.Outbound : MessageDirection.Inbound, Folder = FolderKind.Inbox,
        Sender = from, SenderEmail = from?.Email ?? "ja@urzad.test", SenderName = from?.DisplayName ?? "Ja",
        Analysis = new MessageAnalysis { Summary = "Prośba o " + subject, NeedsReply = needsReply, PriorityScore = 60, Priority = PriorityLevel.High, Importance = ImportanceLevel.Important },
    };

    [Fact]
    public async Task Dashboard_and_work_item_lists_round_trip()
    {
        var m = Mail("Umowa", Now.AddSeconds(-1), Jan);
        (m.Analysis!.NeedsAction, m.Analysis.Categories) = (true, MailCategory.NeedsAction);
        var task = new WorkItem { Title = "Podpisać umowę", Kind = WorkItemKind.Task, Priority = PriorityLevel.High, SourceMessage = m, DueAt = Now.AddDays(2), CreatedAt = Now };
        var deleg = new WorkItem { Title = "Oferta UPS", Kind = WorkItemKind.Delegation, Status = WorkItemStatus.AwaitingReply, Counterparty = Jan, CreatedAt = Now };
        await Seed(m, task, deleg, new WorkItem { Title = "Stare", Status = WorkItemStatus.Done, CreatedAt = Now },
            new Clarification { Title = "Brak NIP", Issue = "Faktura bez NIP", Message = m, CreatedAt = Now },
            new Notification { Title = "Termin jutro", Body = "Podpisać umowę", CreatedAt = Now, DedupKey = "t" });

        var dash = await Use((QueryService q) => q.GetDashboardAsync(7));
        Assert.Equal((1, 1, 1, 1, 1, 1), (dash.Messages, dash.OpenTasks, dash.HighTasks, dash.AwaitingMe, dash.Clarifications, dash.WaitingFor));
        Assert.Equal((1, 0), dash.Daily.Where(d => d.Day == Now.Date).Select(d => (d.Inbound, d.Outbound)).Single());
        Assert.Equal((1, (1, 0, 0)), (dash.ImportantOpen, dash.Sources)); // an important internal mail: internal / external / automated
        Assert.Equal(m.Id, (await Use((QueryService q) => q.GetRequireReactionMailsAsync(Now.AddDays(-1), ImportanceLevel.Informational))).Single().Id);
        Assert.Equal(task.DueAt!.Value.AddSeconds(2), (await Use((QueryService q) => q.GetTimelineAsync(Now.AddDays(1), Now.AddDays(3)))).Single().When);
        var tasks = await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Task));
        Assert.Equal(("Podpisać umowę", m.Id), (tasks.Single().Title, tasks.Single().SourceMessageId));
        Assert.Equal("Jan Kowalski", (await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: false))).Single().Counterparty);
        Assert.Equal(1, await Use((QueryService q) => q.CountClosedAsync(WorkItemKind.Task)));
        Assert.Equal(("Jan Kowalski", "jan@firma.test"), (await Use((QueryService q) => q.GetWaitingItemsAsync())).Select(w => (w.Counterparty, w.CounterpartyEmail)).Single());

        await Use(async (WorkItemService s) => { await s.SetStatusManyAsync([deleg.Id], true); return 0; });
        Assert.Empty(await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: false)));
        Assert.Equal(WorkItemStatus.Done, (await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: true))).Single().Status);

        var clar = (await Use((QueryService q) => q.GetClarificationsAsync(false))).Single();
        Assert.Equal("jan@firma.test", (await Use((QueryService q) => q.GetMailAsync(clar.MessageId!.Value)))!.Message.SenderEmail);
        Assert.False((await Use((QueryService q) => q.GetNotificationsAsync(10))).Single().IsRead);
        await Use(async (WorkItemService s) => { await s.MarkNotificationsReadAsync(); return 0; });
        Assert.True((await Use((QueryService q) => q.GetNotificationsAsync(10))).Single().IsRead);
    }

    [Fact]
    public async Task AwaitingMe_lists_mail_needing_reply_until_answered_in_thread_or_handled()
    {
        var waiting = Mail("Umowa", Now.AddDays(-2), Jan);
        var answered = Mail("Faktura", Now.AddDays(-2), Jan);
        answered.Thread!.LastOutboundAt = Now.AddDays(-1);
        await Seed(waiting, answered, Mail("Newsletter", Now.AddDays(-1), Jan, needsReply: false));

        var list = await Use((QueryService q) => q.GetAwaitingMeAsync());
        Assert.Equal((waiting.Id, true), (list.Single().MessageId, list.Single().IsVip));

        await Use(async (WorkItemService s) => { await s.SetMessageHandledAsync(waiting.Id, true); return 0; });
        Assert.Empty(await Use((QueryService q) => q.GetAwaitingMeAsync()));
    }

    [Fact]
    public async Task CalendarDedup_hides_the_ai_copy_of_an_outlook_meeting_and_a_restore_is_remembered()
    {
        var at = Now.Date.AddDays(3).AddHours(10);
        CalendarEvent Ev(string title, EventSource src) => new() { Title = title, Source = src, StartAt = at, EndAt = at.AddHours(1), DedupKey = title + src, IsConfirmed = src != EventSource.AiDetected };
        var outlook = Ev("Spotkanie projektowe SZBI", EventSource.Outlook);
        var ai = Ev("Spotkanie projektowe SZBI", EventSource.AiDetected);
        await Seed(outlook, ai, Ev("Szkolenie BHP", EventSource.Manual));

        var run = await Use((CalendarDedupService s) => s.RunAsync(false, 0, default));
        Assert.Equal(("ev" + ai.Id, "ev" + outlook.Id), (run.Hidden.Single().Key, run.Hidden.Single().KeptKey));
        var shown = await Use((QueryService q) => q.GetCalendarAsync(at.Date, at.Date.AddDays(1)));
        Assert.Equal(new[] { "Spotkanie projektowe SZBI", "Szkolenie BHP" }, shown.Select(e => e.Title).Order());

        Assert.Equal(1, await Use((CalendarDedupService s) => s.RestoreAsync("ev" + ai.Id, default)));
        Assert.Empty((await Use((CalendarDedupService s) => s.RunAsync(false, 0, default))).Hidden);
        Assert.Equal(3, (await Use((QueryService q) => q.GetCalendarAsync(at.Date, at.Date.AddDays(1)))).Count);
    }

    [Fact]
    public async Task Blocking_a_sender_marks_their_mail_as_spam_and_closes_their_open_items()
    {
        var m = Mail("Pilna płatność", Now.AddHours(-1), Jan);
        var unlinked = Mail("Przypomnienie o płatności", Now.AddHours(-2), Jan);
        unlinked.Sender = null; // only its address ties it to Jan
        await Seed(m, unlinked, new WorkItem { Title = "Zapłacić", SourceMessage = m, CreatedAt = Now });

        var r = await Use((SenderTrustService s) => s.SetForMessageAsync(unlinked.Id, -1, default));

        Assert.Equal(("jan@firma.test", 2), (r.Email, r.Messages));
        foreach (var a in await Db(db => db.Analyses.ToListAsync()))
            Assert.Equal((MailCategory.Spam, ImportanceLevel.Reject, PriorityLevel.None, false), (a.PrimaryCategory, a.Importance, a.Priority, a.NeedsReply));
        Assert.Equal(WorkItemStatus.Done, await Db(db => db.WorkItems.Select(w => w.Status).SingleAsync()));
        Assert.Equal(-1, await Db(db => db.Contacts.Select(c => c.TrustLevel).SingleAsync()));
    }

    [Fact]
    public async Task FollowUp_marks_a_replied_delegation_answered_and_alerts_on_a_silent_one()
    {
        var thread = new MailThread { Subject = "Oferta" };
        var reply = Mail("Re: Oferta", Now.AddDays(-3), Jan, t: thread);
        WorkItem Deleg(string title, MailThread? t) => new() { Title = title, Kind = WorkItemKind.Delegation, Status = WorkItemStatus.AwaitingReply, Counterparty = Jan, Thread = t, CreatedAt = Now.AddDays(-14) };
        await Seed(reply, Deleg("Oferta UPS", thread), Deleg("Protokół odbioru", null));

        await Use(async (FollowUpService s) => { await s.RunAsync(default); return 0; });

        var items = await Db(db => db.WorkItems.OrderBy(w => w.Id).ToListAsync());
        Assert.Equal((WorkItemStatus.Answered, "Prośba o Re: Oferta"), (items[0].Status, items[0].AnswerSummary));
        Assert.Equal(WorkItemStatus.NoResponse, items[1].Status);
        var n = await Db(db => db.Notifications.SingleAsync(x => x.Type == "no-response"));
        Assert.Equal((NotificationLevel.Critical, "Protokół odbioru"), (n.Level, n.Body));
    }

    [Fact]
    public async Task Stats_over_whole_history_count_external_and_after_hours_mail()
    {
        var sent = Mail("Odpowiedź", Now.Date.AddDays(-40).AddHours(20));
        sent.Recipients.Add(new MessageRecipient { Contact = Jan });
        var ext = Mail("Oferta", Now.AddDays(-41), Jan);
        ext.IsExternal = true;
        ext.Analysis!.Categories = MailCategory.SecurityAlert | MailCategory.Newsletter;
        await Seed(sent, ext, Mail("Plan", Now.AddDays(-42), new Contact { Email = "ewa@urzad.test", DisplayName = "Ewa" }));

        var s = await Use((StatsService st) => st.GetAsync(0));

        Assert.Equal((2, 1, 50.0, 100.0, 1), (s.Received, s.Sent, s.ExternalPct, s.AfterHoursSentPct, s.ByHourOut[20]));
        Assert.Equal("jan@firma.test", s.TopRecipients.Single().Email);
        // Each category once, under its own label, whatever other names the enum gives its value.
        Assert.Equal(["Alert bezpieczeństwa", "Newsletter"], s.Categories.Select(c => c.Label).Order());
    }
}
