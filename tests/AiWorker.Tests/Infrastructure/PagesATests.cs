/*
 * Runs the query and update services behind the mail, task, commitment, clarification, chat and
 * search pages over the demo mailbox. The AI endpoint points at a closed loopback port and the
 * vector store is off. InitializeAsync first drains the analysis queue and analyses every seeded
 * message, so the tests see analysis results as well as raw mail. Each test changes state through
 * a service handed to Use, then reads it back through QueryService to check what a page would
 * list.
 */
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Rag;
using AiWorker.Infrastructure.Security;
using AiWorker.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Tests.Infrastructure;

/// <summary>
/// The services behind the pages /maile, /mail/{id}, /czekam, /zadania, /zobowiazania, /doprecyzowania,
/// /chat and /szukaj, over the demo mailbox analysed without an AI engine (as the demo runs by default).
/// </summary>
public sealed class PagesATests() : ServiceHost(new Dictionary<string, string?>
{
    ["AiWorker:DemoMode"] = "true", ["AiWorker:Database:Encrypt"] = "false",
    ["AiWorker:Ollama:Endpoint"] = "http://127.0.0.1:1", ["AiWorker:Qdrant:Enabled"] = "false",
})
{
    // Every service that asks for ICurrentUser gets the fixed tester defined at the bottom of this
    // class, with the ordinary user role.
    protected override void Register(IServiceCollection services) => services.AddScoped<ICurrentUser, User>();

    public override async Task InitializeAsync()
    {
        // The base setup runs first, so the provider and the seeded mail exist before the queue is
        // read.
        await base.InitializeAsync();
        // The seeded mail waits in the queue; analysed here as AnalysisWorker does.
        var queue = _sp.GetRequiredService<AnalysisQueue>();
        // TryRead never waits, so the loop ends as soon as the queue is empty; Completed is called
        // after each analysis, as the worker would after finishing a message.
        while (queue.Reader.TryRead(out var id))
        {
            await Use((AnalysisService a) => a.AnalyzeAsync(id, default));
            queue.Completed(id);
        }
    }

    // The importance filter returns only mails of the chosen level, and the Important and
    // Informational sets share no id. A mail marked handled drops out of the list and shows again,
    // flagged IsHandled, only when the extra true argument is passed.
    [Fact]
    public async Task Mails_are_filtered_by_importance_and_a_handled_one_shows_only_with_the_toggle()
    {
        var important = await Use((QueryService q) => q.GetRecentInboundAsync(30, default, ImportanceLevel.Important));
        var info = await Use((QueryService q) => q.GetRecentInboundAsync(30, default, ImportanceLevel.Informational));
        Assert.NotEmpty(important);
        Assert.All(important, m => Assert.Equal(ImportanceLevel.Important, m.Importance));
        Assert.Empty(important.Select(m => m.Id).Intersect(info.Select(m => m.Id)));

        await Use((WorkItemService s) => s.SetMessageHandledAsync(important[0].Id, true));
        Assert.DoesNotContain(await Use((QueryService q) => q.GetRecentInboundAsync(30, default, ImportanceLevel.Important)), m => m.Id == important[0].Id);
        Assert.True((await Use((QueryService q) => q.GetRecentInboundAsync(30, default, ImportanceLevel.Important, true))).Single(m => m.Id == important[0].Id).IsHandled);
    }

    [Fact]
    public async Task Demo_sync_fetches_nothing_and_reports_no_error()
    {
        Assert.Equal(0, await Use((MailSyncService s) => s.SyncAllAsync(default)));
        Assert.Null(_sp.GetRequiredService<SyncStatus>().LastError);
    }

    [Fact]
    public async Task Mail_card_shows_its_thread_and_a_manual_priority_until_reset_to_the_ai()
    {
        // Picks a message whose thread holds more than one message, so the card has a real thread
        // to show.
        var id = await Use((AiWorkerDbContext db) => db.Messages.Where(m => db.Messages.Count(x => x.ThreadId == m.ThreadId) > 1).Select(m => m.Id).FirstAsync());
        var mail = (await Use((QueryService q) => q.GetMailAsync(id)))!;
        Assert.True(mail.Thread.Count > 1);
        Assert.Contains(mail.Thread, m => m.Id == id);
        // The card lists only work items of the mail's own thread.
        Assert.All(mail.WorkItems, w => Assert.Equal(mail.Message.ThreadId, w.ThreadId));

        await Use((WorkItemService s) => s.SetMessagePriorityAsync(id, PriorityLevel.Low, null, default));
        var a = (await Use((QueryService q) => q.GetMailAsync(id)))!.Analysis!;
        // A manual Low priority shows in the analysis as Low with a score of 15.
        Assert.Equal((PriorityLevel.Low, 15), (a.Priority, a.PriorityScore));

        await Use((WorkItemService s) => s.SetMessagePriorityAsync(id, null, null, default));
        mail = (await Use((QueryService q) => q.GetMailAsync(id)))!;
        // Clearing the manual priority removes the analysis and sets the message back to Pending
        // with no user priority.
        Assert.Equal((null, AnalysisStatus.Pending, null), (mail.Analysis, mail.Message.AnalysisStatus, mail.Message.UserPriority));
        // An unknown id yields null rather than an exception.
        Assert.Null(await Use((QueryService q) => q.GetMailAsync(-1)));
    }

    // Opening a mail stamps OpenedAt only once: a second call keeps the first timestamp, and the
    // mail stops counting as new.
    [Fact]
    public async Task A_mail_opened_on_its_card_is_no_longer_new()
    {
        var fresh = (await Use((QueryService q) => q.GetRecentInboundAsync(30, default))).First(m => m.IsNew);

        await Use((WorkItemService s) => s.SetMessageOpenedAsync(fresh.Id, default));
        var opened = (await Use((QueryService q) => q.GetMailAsync(fresh.Id)))!.Message.OpenedAt;
        await Use((WorkItemService s) => s.SetMessageOpenedAsync(fresh.Id, default));

        Assert.NotNull(opened);
        Assert.Equal(opened, (await Use((QueryService q) => q.GetMailAsync(fresh.Id)))!.Message.OpenedAt);
        Assert.False((await Use((QueryService q) => q.GetRecentInboundAsync(30, default))).Single(m => m.Id == fresh.Id).IsNew);
    }

    [Fact]
    public async Task Waiting_for_hides_an_answered_request_unless_asked()
    {
        var waiting = await Use((QueryService q) => q.GetWaitingForAsync(false));
        Assert.NotEmpty(waiting);

        // Marking one request Answered shortens the default list by exactly one, and the list that
        // includes answered requests still shows it with its new status.
        await Use((WorkItemService s) => s.SetStatusAsync(waiting[0].WorkItemId, WorkItemStatus.Answered, default));
        Assert.Equal(waiting.Count - 1, (await Use((QueryService q) => q.GetWaitingForAsync(false))).Count);
        Assert.Equal(WorkItemStatus.Answered, (await Use((QueryService q) => q.GetWaitingForAsync(true))).Single(w => w.WorkItemId == waiting[0].WorkItemId).Status);
    }

    // Closing a promise with SetStatusManyAsync(true) hides it from the open list, and
    // SetStatusManyAsync(false) reopens it as Open. The closed count of 1 relies on the demo data
    // holding no closed promise.
    [Fact]
    public async Task A_kept_commitment_closes_and_reopens()
    {
        var promise = (await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Promise, showClosed: false)))[0];
        Assert.NotEmpty(await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Task, showClosed: false)));

        await Use((WorkItemService s) => s.SetStatusManyAsync([promise.Id], true));
        Assert.DoesNotContain(await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Promise, showClosed: false)), w => w.Id == promise.Id);
        Assert.Equal(1, await Use((QueryService q) => q.CountClosedAsync(WorkItemKind.Promise)));

        await Use((WorkItemService s) => s.SetStatusManyAsync([promise.Id], false));
        Assert.Equal(WorkItemStatus.Open, (await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Promise, showClosed: false))).Single(w => w.Id == promise.Id).Status);
    }

    // A new delegation starts out AwaitingReply, and closing and reopening it keeps that state.
    // Once AnsweredAt is set, the same close and reopen brings it back as Answered.
    [Fact]
    public async Task A_reopened_delegation_waits_again_unless_answered_and_a_new_one_starts_waiting()
    {
        var added = await Use((WorkItemService s) => s.CreateAsync(WorkItemKind.Delegation, "Oferta od Jana", null, false, PriorityLevel.Medium, "Jan", null, default));
        Assert.Equal(WorkItemStatus.AwaitingReply, added.Status);

        await Use((WorkItemService s) => s.SetStatusManyAsync([added.Id], true));
        await Use((WorkItemService s) => s.SetStatusManyAsync([added.Id], false));
        Assert.Equal(WorkItemStatus.AwaitingReply, (await Use((QueryService q) => q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: false))).Single(w => w.Id == added.Id).Status);

        // AnsweredAt is written straight to the row with ExecuteUpdate, so the next reopen has to
        // read it from the database.
        await Use((AiWorkerDbContext db) => db.WorkItems.Where(w => w.Id == added.Id).ExecuteUpdateAsync(u => u.SetProperty(w => w.AnsweredAt, DateTime.Now)));
        await Use((WorkItemService s) => s.SetStatusManyAsync([added.Id], true));
        await Use((WorkItemService s) => s.SetStatusManyAsync([added.Id], false));
        Assert.Equal(WorkItemStatus.Answered, (await Use((AiWorkerDbContext db) => db.WorkItems.SingleAsync(w => w.Id == added.Id))).Status);
    }

    [Fact]
    public async Task A_resolved_clarification_is_listed_only_with_closed_ones()
    {
        var open = await Use((QueryService q) => q.GetClarificationsAsync(false));
        Assert.NotEmpty(open);

        await Use((WorkItemService s) => s.SetClarificationStatusManyAsync([open[0].Id], ClarificationStatus.Resolved));
        Assert.Equal(open.Count - 1, (await Use((QueryService q) => q.GetClarificationsAsync(false))).Count);
        Assert.Equal(ClarificationStatus.Resolved, (await Use((QueryService q) => q.GetClarificationsAsync(true))).Single(c => c.Id == open[0].Id).Status);
    }

    // With the AI engine unreachable, chat still answers from stored data, under a fixed
    // unavailability heading. Every source it reports must open an existing mail card, and the new
    // session takes the question as its title.
    [Fact]
    public async Task Chat_without_engine_answers_from_the_data_with_sources_that_open_mails()
    {
        using var scope = _sp.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<ChatService>();
        // Passing null for the session id gets a new session, the only one listed at the end of
        // the test.
        var session = await chat.GetOrCreateSessionAsync(null, default);
        var sources = new List<ChatSource>();
        var answer = "";
        // AskAsync streams the answer in pieces and fills the given sources list; the pieces are
        // joined into the full answer.
        await foreach (var piece in chat.AskAsync(session.Id, "Ewakuacji RMP: jakie mam zadania?", sources, default))
            answer += piece;

        Assert.StartsWith("**Model AI jest niedostępny**", answer);
        Assert.Contains("ZADANIA OTWARTE", answer);
        Assert.NotEmpty(sources);
        foreach (var s in sources)
            Assert.NotNull(await Use((QueryService q) => q.GetMailAsync(s.MessageId)));
        Assert.Equal("Ewakuacji RMP: jakie mam zadania?", (await Use((ChatService c) => c.ListSessionsAsync(default))).Single().Title);

        // With the vector store off, search still finds messages whose subject contains the word;
        // a whitespace-only query returns nothing.
        var hits = await Use((RagSearchService r) => r.SearchAsync("ewakuacji", 30));
        Assert.Contains(hits, h => h.Subject!.Contains("ewakuacji"));
        Assert.Empty(await Use((RagSearchService r) => r.SearchAsync(" ", 30)));
    }

    // A fixed identity with the ordinary user role and a loopback address, used as the current
    // user everywhere in this class.
    private sealed class User : ICurrentUser
    {
        public string Name => "tester";
        public UserRole Role => UserRole.User;
        public string? RemoteIp => "127.0.0.1";
    }
}
