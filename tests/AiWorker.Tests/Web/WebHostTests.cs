using System.Net;
using AiWorker.Core.Ai;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;
using AiWorker.Infrastructure.Setup;
using AiWorker.Web.Workers;
using AiWorker.Web.Auth;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AiWorker.Tests.Web;

/// <summary>The web engine as Program wires it, over a temporary data directory with SQLite.</summary>
public sealed class WebHostFixture : IDisposable
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "aiw-web-" + Guid.NewGuid().ToString("N"));
    public WebApplicationFactory<SyncTrigger> Factory { get; }
    public HttpClient Client { get; }

    public WebHostFixture()
    {
        // Program reads the data directory before the host is built, so it comes through the environment.
        var settings = new Dictionary<string, string>
        {
            ["AiWorker__DataDirectory"] = DataDir,
            ["AiWorker__Setup__Completed"] = "true",
            ["AiWorker__Notifications__WindowsToasts"] = "false",
        };
        foreach (var (k, v) in settings) Environment.SetEnvironmentVariable(k, v);
        try
        {
            Factory = new WebApplicationFactory<SyncTrigger>();
            Client = Factory.CreateClient();
        }
        finally
        {
            foreach (var k in settings.Keys) Environment.SetEnvironmentVariable(k, null);
        }
    }

    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Factory.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

public sealed class WebHostTests(WebHostFixture f) : IClassFixture<WebHostFixture>
{
    private static async Task WaitUntil(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(100))
            Assert.True(DateTime.Now < end, "timed out");
    }

    [Fact]
    public async Task Health_answers_while_running()
    {
        var r = await f.Client.GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
    }

    [Fact]
    public async Task Post_sync_wakes_the_sync_worker_before_its_interval()
    {
        var status = f.Service<SyncStatus>();
        await WaitUntil(() => status.NextRunAt is not null, 30);   // first sync runs 3 s after start
        var next = status.NextRunAt;

        var r = await f.Client.PostAsync("/api/sync", null);

        Assert.True(r.IsSuccessStatusCode);
        await WaitUntil(() => status.NextRunAt != next, 15);       // the interval is 10 minutes
    }

    [Fact]
    public async Task Calendar_ics_contains_a_saved_entry()
    {
        var day = DateTime.Today.AddDays(1);
        using (var scope = f.Factory.Services.CreateScope())
        {
            var error = await scope.ServiceProvider.GetRequiredService<CalendarService>().SaveAsync(new CalendarEntryDto
            {
                Type = CalendarEntryType.Meeting, Title = "Narada budżetowa, sala 2", Date = day,
                StartTime = "10:00", EndTime = "11:30",
            }, CancellationToken.None);
            Assert.Null(error);
        }

        var r = await f.Client.GetAsync("/api/calendar.ics");
        var ics = await r.Content.ReadAsStringAsync();

        Assert.Equal("text/calendar", r.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
        Assert.Contains("SUMMARY:Narada budżetowa\\, sala 2\r\n", ics);
        Assert.Contains($"DTSTART:{day:yyyyMMdd}T100000\r\nDTEND:{day:yyyyMMdd}T113000\r\n", ics);
    }

    [Fact]
    public async Task Dashboard_renders_for_the_local_user_and_hides_settings_from_a_user()
    {
        var account = LocalUserAuthenticationHandler.LocalAccount;
        await SetRoleAsync(account, UserRole.User);

        var html = WebUtility.HtmlDecode(await f.Client.GetStringAsync("/"));

        Assert.Contains("Przegląd poczty", html);
        Assert.Contains($"{account} · {UserRole.User.Label()}", html);
        Assert.DoesNotContain("href=\"ustawienia\"", html);
        // Typed in directly, the page shows the router's card instead of its content.
        Assert.Contains("Brak dostępu", await f.Client.GetStringAsync("/ustawienia"));

        await SetRoleAsync(account, UserRole.Administrator);
        Assert.Contains("href=\"ustawienia\"", await f.Client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Roles_come_from_administrators_setting_then_user_rows_and_new_accounts_are_users()
    {
        using var scope = f.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        var security = new AiWorker.Core.Options.SecurityOptions { Administrators = ["kowalski"] };
        db.Users.Add(new AppUser { WindowsAccount = "URZAD\\kowalski", Role = UserRole.User, IsActive = true });
        db.Users.Add(new AppUser { WindowsAccount = "URZAD\\audytor", Role = UserRole.Auditor, IsActive = false });
        await db.SaveChangesAsync();

        // Named by short name in Security:Administrators; the row's User role does not count.
        Assert.Equal(UserRole.Administrator, await LocalUserAuthenticationHandler.RoleOfAsync(db, "URZAD\\kowalski", security, default));
        Assert.Equal(UserRole.ReadOnly, await LocalUserAuthenticationHandler.RoleOfAsync(db, "URZAD\\audytor", security, default));
        // An account seen for the first time gets a row; with other users present it is a User.
        Assert.Equal(UserRole.User, await LocalUserAuthenticationHandler.RoleOfAsync(db, "URZAD\\nowak", security, default));
        Assert.True(await db.Users.AnyAsync(u => u.WindowsAccount == "URZAD\\nowak" && u.Role == UserRole.User));
    }

    private async Task SetRoleAsync(string account, UserRole role)
    {
        using var scope = f.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        var user = await db.Users.FirstOrDefaultAsync(u => u.WindowsAccount == account)
                   ?? db.Users.Add(new AppUser { WindowsAccount = account, IsActive = true }).Entity;
        user.Role = role;
        await db.SaveChangesAsync();
    }
}

[Collection("AIWA_DATA_ROOT")]
public sealed class MachineClaudeTests : DataRootTest
{
    [Fact]
    public void Claude_chosen_at_installation_is_the_default_until_settings_choose_another()
    {
        ClaudeConfigFile.Save(Root, true, "claude-haiku-5-5", "sk-ant-z-uslugi");   // as "claude-config" does
        var web = Path.Combine(Root, "web");
        Env("AiWorker__DataDirectory", web);
        Env("AiWorker__Database__Encrypt", "false");
        ClaudeOptions Claude() { using var f = new WebApplicationFactory<SyncTrigger>(); return f.Services.GetRequiredService<IOptions<AiWorkerOptions>>().Value.Claude; }

        Assert.Equal((true, "claude-haiku-5-5"), (Claude().Enabled, Claude().Model));
        File.WriteAllText(UserSettingsStore.PathFor(web), """{"AiWorker":{"Claude":{"Enabled":false}}}""");   // "Zapisz i używaj silnika lokalnego"
        Assert.False(Claude().Enabled);
    }
}

public sealed class CalendarIcsTests
{
    [Fact]
    public void All_day_entries_end_the_next_day_and_long_polish_lines_fold_at_75_octets()
    {
        var day = new DateTime(2026, 12, 14);
        var title = "Przegląd klimatyzacji; dostęp na dach, " + new string('ż', 40);
        var ics = AiWorker.Web.CalendarIcs.Build(
            [new CalendarItemVm("ev7", day, null, true, title, EventKind.Meeting, false, true, true, null, null, null, null, "Outlook")],
            new DateTime(2026, 12, 13, 8, 0, 0));

        Assert.Contains("DTSTART;VALUE=DATE:20261214\r\nDTEND;VALUE=DATE:20261215\r\n", ics);
        Assert.Contains("STATUS:CANCELLED", ics);
        Assert.All(ics.Split("\r\n"), l => Assert.True(System.Text.Encoding.UTF8.GetByteCount(l) <= 75, l));
        var unfolded = ics.Replace("\r\n ", "");
        Assert.Contains("SUMMARY:Przegląd klimatyzacji\\; dostęp na dach\\, " + new string('ż', 40) + "\r\n", unfolded);
    }
}
