using AiWorker.Core.Domain;
using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit.Abstractions;

namespace AiWorker.Tests.Infrastructure;

public sealed class ZzScratchSmoke(ITestOutputHelper o)
{
    [Theory]
    [InlineData("")]
    [InlineData("showcase")]
    public async Task Smoke(string scenario)
    {
        var dir = Directory.CreateTempSubdirectory("aiwa-s-").FullName;
        var sp = new ServiceCollection().AddLogging().AddAiWorkerInfrastructure(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AiWorker:DataDirectory"] = dir, ["AiWorker:DemoMode"] = "true", ["AiWorker:DemoScenario"] = scenario }).Build()).BuildServiceProvider();
        await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
        using var scope = sp.CreateScope();
        var q = scope.ServiceProvider.GetRequiredService<QueryService>();
        var now = DateTime.Now;
        var d = await q.GetDashboardAsync(7);
        o.WriteLine($"dash msgs={d.Messages} threads={d.Threads} urgent={d.Urgent.Count} await={d.AwaitingMe} waitfor={d.WaitingFor} imp={d.ThreadsByImportance} daily={string.Join(",", d.Daily.Select(x => x.Inbound + "/" + x.Outbound))}");
        o.WriteLine("tasks " + (await q.GetWorkItemsAsync(WorkItemKind.Task)).Count + " deleg " + (await q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: true)).Count);
        o.WriteLine("cal " + (await q.GetCalendarAsync(now.Date.AddDays(-7), now.Date.AddDays(15))).Count);
        var cases = await q.GetCasesAsync(false, default);
        o.WriteLine("cases " + string.Join("; ", cases.Select(c => $"{c.Name}:{c.Threads}/{c.Mails}/{c.Meetings}/{c.OpenTasks}/{c.Attachments}")));
        foreach (var c in cases) o.WriteLine("tl " + (await q.GetCaseTimelineAsync(c.Id)).Timeline.Count);
        o.WriteLine("wait " + (await q.GetWaitingForAsync(true)).Count + " " + (await q.GetWaitingAsync(true)).Count + " clar " + (await q.GetClarificationsAsync(true)).Count);
        o.WriteLine("recent " + (await q.GetRecentInboundAsync(7, default, null, true)).Count + " req " + (await q.GetRequireReactionMailsAsync(now.AddDays(-30))).Count + " qs " + (await q.GetQuestionsAsync(now.AddDays(-30), now.AddDays(1))).Count);
        o.WriteLine("vol " + (await q.GetMailVolumeAsync(now.Date.AddDays(-7), now.Date.AddDays(1))).Sum(x => x.Inbound) + " tl " + (await q.GetTimelineAsync(now.AddDays(-30), now.AddDays(30))).Count + " open " + (await q.GetOpenWorkItemsAsync(WorkItemKind.Task)).Count);
        var th = await q.GetThreadsAsync();
        o.WriteLine("threads " + th.Count + " plus " + string.Join(",", await q.GetThreadPlusEmailsAsync((int)th[0].Id)) + " t " + (await q.GetThreadAsync(th[0].Id))!.Messages.Count + " case " + (await q.GetCaseAsync(cases[0].Id))!.Threads.Count + " casesOld " + (await q.GetCasesAsync()).Count);
        var mid = th[0].Messages.Count;
        o.WriteLine("awaiting " + string.Join("; ", (await q.GetAwaitingMeAsync()).Select(a => a.Subject + " " + a.Risk)));
        var s = await scope.ServiceProvider.GetRequiredService<StatsService>().GetAsync(30);
        o.WriteLine($"stats rec={s.Received} sent={s.Sent} corr={s.Correspondents} ext={s.ExternalPct:0} after={s.AfterHoursSentPct:0} median={s.MyReplyMedianHours} notes={s.NotesCreated}");
        o.WriteLine("notif " + (await q.GetNotificationsAsync(10)).Count + " closed " + await q.CountClosedAsync(WorkItemKind.Task));
        var dd = await scope.ServiceProvider.GetRequiredService<CalendarDedupService>().RunAsync(false, 0, default);
        o.WriteLine("dedup checked=" + dd.Checked + " hidden=" + dd.Hidden.Count);
        await scope.ServiceProvider.GetRequiredService<FollowUpService>().RunAsync(default);
        sp.Dispose(); SqliteConnection.ClearAllPools(); Directory.Delete(dir, true);
    }
}
