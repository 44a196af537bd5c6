/*
 * Exercises the case, incident, report, settings and audit services, with the AI endpoint set to a
 * closed loopback port. InitializeAsync adds one inbound message in a new thread and one work item
 * finished an hour ago. Both are dated from a single Now reading, so report windows and date
 * strings line up with them. Tests act through services handed to Use and read results back
 * through QueryService, AdminService or the DbContext.
 */
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Tests.Infrastructure;

/// <summary>The jobs of the pages /sprawy, /sprawy/{id}, /nis2, /raport, /ustawienia and /audyt, through the services they call.</summary>
// A closed loopback port as the AI engine: "with AI" must fall back to the plain data.
public sealed class PagesBTests() : ServiceHost(new Dictionary<string, string?> { ["AiWorker:Ollama:Endpoint"] = "http://127.0.0.1:9" })
{
    // Static, so the seeded rows and every expected date string come from one clock reading.
    private static readonly DateTime Now = DateTime.Now;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await Use(async (AiWorkerDbContext db) =>
        {
            // The message is tied to account 1, which must already exist in the database the host
            // creates.
            db.Add(new MailMessage
            {
                AccountId = 1, Thread = new MailThread { Subject = "Remont serwerowni" }, Subject = "Remont serwerowni – harmonogram",
                SentAt = Now.AddHours(-2), ReceivedAt = Now.AddHours(-2), Direction = MessageDirection.Inbound, Folder = FolderKind.Inbox,
                SenderEmail = "jan@firma.test", SenderName = "Jan Kowalski",
            });
            // The finished item has no thread, so it is not linked to any case, and its
            // CompletedAt is an hour ago, inside the weekly report window.
            db.Add(new WorkItem { Title = "Zamówić klimatyzator", Status = WorkItemStatus.Done, CreatedAt = Now.AddDays(-1), CompletedAt = Now.AddHours(-1) });
            return await db.SaveChangesAsync();
        });
    }

    // Creates a case whose keyword list matches the seeded thread's subject. The list row counts
    // that thread and its one mail, and the timeline holds a single inbound-mail entry. Archiving
    // hides the case from the default list, and an unknown id gives a null case.
    [Fact]
    public async Task Case_created_on_sprawy_is_listed_with_its_matching_thread_and_timeline()
    {
        // The padded name is stored trimmed as "Remont".
        var c = await Use((CaseService s) => s.CreateAsync(" Remont ", "serwerowni, klimatyzacja", "ZP.1", default));

        var row = (await Use((QueryService q) => q.GetCasesAsync(false))).Single();
        Assert.Equal(("Remont", "ZP.1", 1, 1), (row.Name, row.Signature, row.Threads, row.Mails));
        var (found, timeline) = await Use((QueryService q) => q.GetCaseTimelineAsync(c.Id));
        Assert.Equal(("Remont", "mail-in"), (found.Name, timeline.Single().Type));

        // Archiving (edit on /sprawy/{id}) hides the case unless archived ones are asked for.
        await Use(async (CaseService s) => { await s.UpdateAsync(c.Id, status: CaseStatus.Archived); return 0; });
        Assert.Empty(await Use((QueryService q) => q.GetCasesAsync(false)));
        Assert.Single(await Use((QueryService q) => q.GetCasesAsync(true)));
        Assert.Null((await Use((QueryService q) => q.GetCaseTimelineAsync(c.Id + 99))).Case);
    }

    [Fact]
    public async Task A_new_case_takes_its_threads_tasks_and_events_along()
    {
        await Use(async (AiWorkerDbContext db) =>
        {
            var m = await db.Messages.SingleAsync();
            db.Add(new WorkItem { Title = "Zlecić przegląd", ThreadId = m.ThreadId, CreatedAt = Now });
            db.Add(new CalendarEvent { Title = "Odbiór prac", StartAt = Now.AddDays(1), SourceMessageId = m.Id });
            return await db.SaveChangesAsync();
        });
        await Use((CaseService s) => s.CreateAsync("Remont", "serwerowni", null, default));

        var row = (await Use((QueryService q) => q.GetCasesAsync(false))).Single();
        // The counts are threads, meetings, open tasks and all tasks; the finished seeded item has
        // no thread, so only the new task joins the case, and it is open.
        Assert.Equal((1, 1, 1, 1), (row.Threads, row.Meetings, row.OpenTasks, row.Tasks));
    }

    // Two incidents are created and the newer one is advanced twice, reaching NotificationSent.
    // Its CSIRT reference is kept trimmed from the first call, and EarlyWarningSentAt is set. The
    // older incident is closed and sorts after the open one.
    [Fact]
    public async Task Incident_goes_through_the_nis2_steps_and_closed_ones_sort_last()
    {
        await Use(async (IncidentService s) => { await s.CreateAsync("Stary", "", Now.AddDays(-9), false, default); await s.CreateAsync("Atak DDoS", "BIP", Now.AddHours(-3), true, default); return 0; });
        // Right after creation, the newer incident is first in the list.
        var (old, ddos) = await Use(async (IncidentService s) => { var l = await s.ListAsync(default); return (l[1], l[0]); });

        await Use(async (IncidentService s) => { await s.AdvanceAsync(ddos.Id, " CSIRT-77 ", default); await s.CloseAsync(old.Id, default); await s.AdvanceAsync(ddos.Id, "", default); return 0; });

        var list = await Use((IncidentService s) => s.ListAsync(default));
        // The blank reference on the second advance leaves the first, trimmed reference in place.
        Assert.Equal(("Atak DDoS", IncidentStatus.NotificationSent, "CSIRT-77"), (list[0].Title, list[0].Status, list[0].CsirtReference));
        Assert.NotNull(list[0].EarlyWarningSentAt);
        Assert.Equal(IncidentStatus.Closed, list[1].Status);

        // The page shows the register only while the module is on.
        await Use(async (AdminService a) => { await a.SetNis2EnabledAsync(false); return 0; });
        Assert.False(await Use((AiWorkerDbContext db) => Features.IsNis2EnabledAsync(db)));
    }

    [Fact]
    public async Task Weekly_report_lists_the_weeks_done_items_and_active_cases_with_and_without_ai()
    {
        await Use((CaseService s) => s.CreateAsync("Remont", "serwerowni", null, default));
        // Worked window: if today is day D, from is D-6 at 00:00 and to is D at 23:59:59, seven
        // whole days including today.
        var (from, to) = (Now.Date.AddDays(-6), Now.Date.AddDays(1).AddSeconds(-1));

        var plain = await Use((ReportService r) => r.BuildWeeklyAsync(from, to, false, default));
        // A finished task is listed with its CompletedAt date in dd.MM form.
        Assert.Contains("- Zadanie: Zamówić klimatyzator (" + Now.AddHours(-1).ToString("dd.MM") + ")", plain);
        Assert.Contains("- **Remont**: 1 maili, otwarte zadania: 0", plain);
        // The engine is unreachable, so the AI variant is the same data.
        var ai = await Use((ReportService r) => r.BuildWeeklyAsync(from, to, true, default));
        // Apart from the first two lines, the AI variant must match the plain report line for
        // line.
        Assert.Equal(plain.Split('\n').Skip(2), ai.Split('\n').Skip(2));
    }

    // An IMAP account saved with a password is stored with a non-empty protected value that
    // differs from the plain text. Deleting it returns 0 because no mail was ever stored for it.
    [Fact]
    public async Task Imap_account_added_in_settings_is_listed_and_deleted_with_its_mail()
    {
        await Use(async (AdminService a) =>
        {
            await a.SaveAccountAsync(new MailAccount { Name = "Poczta", Address = "ja@urzad.test", SourceType = MailSourceType.Imap, ImapHost = "127.0.0.1", ImapPort = 10143 }, "tajne");
            return 0;
        });
        var acc = (await Use((AdminService a) => a.AccountsAsync())).Single(x => x.SourceType == MailSourceType.Imap);
        Assert.Equal(("Poczta", true), (acc.Name, acc.ProtectedPassword is { Length: > 0 } p && p != "tajne"));

        Assert.Equal(0, await Use((AdminService a) => a.DeleteAccountAsync(acc.Id, default)));
        Assert.DoesNotContain(await Use((AdminService a) => a.AccountsAsync()), x => x.Id == acc.Id);
    }

    // Audit entries come back newest first. A filter matches either the action name or the
    // details, and the first argument caps how many rows are returned.
    [Fact]
    public async Task Audit_filter_matches_action_or_details_and_blank_returns_all_newest_first()
    {
        await Use((CaseService s) => s.CreateAsync("Remont", "serwerowni", null, default));
        await Use(async (IncidentService s) => { await s.CreateAsync("Atak DDoS", "", Now, true, default); return 0; });

        // The incident was created after the case, so its entry comes first.
        Assert.Equal(["incident.create", "case.create"], (await Use((AdminService a) => a.AuditAsync(100, "", default))).Select(x => x.Action));
        Assert.Equal("case.create", (await Use((AdminService a) => a.AuditAsync(100, "case.", default))).Single().Action);
        // "DDoS" is not in the action name "incident.create", so this match comes from the details
        // text.
        Assert.Equal("incident.create", (await Use((AdminService a) => a.AuditAsync(100, "DDoS", default))).Single().Action);
        // A null filter behaves like a blank one, and the limit of 1 cuts the list to one entry.
        Assert.Single(await Use((AdminService a) => a.AuditAsync(1, null, default)));
    }
}
