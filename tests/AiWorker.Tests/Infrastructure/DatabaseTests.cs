using System.Security.Cryptography;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AiWorker.Tests.Infrastructure;

public sealed class DatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aiwa-db-").FullName;

    private static ServiceProvider Build(string dir, string provider = "Sqlite", string? pg = null) =>
        new ServiceCollection().AddLogging().AddAiWorkerInfrastructure(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["AiWorker:DataDirectory"] = dir,
                ["AiWorker:Database:Provider"] = provider,
                ["AiWorker:Database:PostgresConnectionString"] = pg,
                ["AiWorker:Ollama:Endpoint"] = "http://127.0.0.1:9", // no engine: search goes by keywords
            }).Build()).BuildServiceProvider();

    private static async Task<T> InDb<T>(ServiceProvider sp, Func<AiWorkerDbContext, Task<T>> f)
    {
        using var scope = sp.CreateScope();
        return await f(scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Sqlite_IsCreatedEncrypted_ReopensWithItsKey_AndNotWithAnother()
    {
        using (var sp = Build(_dir)) await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
        SqliteConnection.ClearAllPools();
        var header = File.ReadAllBytes(Path.Combine(_dir, "aiworker.db"))[..15];
        Assert.NotEqual("SQLite format 3"u8.ToArray(), header);

        using (var sp = Build(_dir))
        {
            await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
            // Seeds ran once: keywords and the default Outlook account are not added again on reopen.
            Assert.Equal(PriorityScorer.DefaultKeywords.Length, await InDb(sp, db => db.KeywordRules.CountAsync()));
            Assert.Equal(1, await InDb(sp, db => db.Accounts.CountAsync()));
        }

        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(_dir, DbKeyProvider.FileName));
        using (var sp = Build(_dir))
            await Assert.ThrowsAsync<SqliteException>(() => sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default));
    }

    [Fact]
    public async Task Postgres_IsCreatedAndReopened()
    {
        var cs = Environment.GetEnvironmentVariable("AIWA_TEST_PG")
            ?? throw new InvalidOperationException("AIWA_TEST_PG nie jest ustawione – uruchom najpierw: source .ci/start-postgres.sh");
        var pg = new Npgsql.NpgsqlConnectionStringBuilder(cs) { Database = "aiwa_test_" + Guid.NewGuid().ToString("N") }.ConnectionString;
        using var sp = Build(_dir, "Postgres", pg);
        try
        {
            await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
            await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
            Assert.True(await InDb(sp, db => Task.FromResult(db.Database.IsNpgsql())));
            Assert.Equal(PriorityScorer.DefaultKeywords.Length, await InDb(sp, db => db.KeywordRules.CountAsync()));
            await InDb(sp, db => { db.Chunks.Add(new DocumentChunk { Text = "Raport z audytu" }); return db.SaveChangesAsync(); });
            using (var scope = sp.CreateScope()) // keywords match regardless of case on PostgreSQL too
                Assert.Single(await scope.ServiceProvider.GetRequiredService<AiWorker.Infrastructure.Rag.RagSearchService>().SearchAsync("RAPORT", 5));
        }
        finally
        {
            await InDb(sp, db => db.Database.EnsureDeletedAsync());
        }
    }

    [Fact]
    public async Task Audit_WritesRow_AndTriggersRefuseUpdateAndDelete()
    {
        using var sp = Build(_dir);
        await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
        using var scope = sp.CreateScope();
        await scope.ServiceProvider.GetRequiredService<AuditService>().LogAsync("case.update", "Case", 7L, "status=Open");
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        var row = await db.AuditLogs.SingleAsync();
        Assert.Equal(("case.update", "Case", "7", "status=Open", "system"), (row.Action, row.EntityType, row.EntityId, row.Details, row.UserName));

        var upd = await Assert.ThrowsAsync<SqliteException>(() => db.Database.ExecuteSqlRawAsync("UPDATE audit_log SET \"Action\" = 'x'"));
        Assert.Contains("tylko do dopisywania", upd.Message);
        await Assert.ThrowsAsync<SqliteException>(() => db.Database.ExecuteSqlRawAsync("DELETE FROM audit_log"));
    }

    [Fact]
    public async Task CaseMigration_RegroupsThreadsByKeywords_AndRemovesAiCases()
    {
        using var sp = Build(_dir);
        await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
        await InDb(sp, async db =>
        {
            var ups = new Case { Name = "Zakup UPS", Keywords = "UPS, zasilacz" };
            var ai = new Case { Name = "Sprawa od AI" };
            var account = await db.Accounts.FirstAsync();
            MailThread T(string subject, Case? c) => new() { Subject = subject, Case = c, Messages = [new() { Account = account, Subject = subject, BodyText = "" }] };
            db.AddRange(ups, ai, T("Oferta na zasilacze", ai), T("Obiad", ups));
            return await db.SaveChangesAsync();
        });

        await sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);

        var threads = await InDb(sp, db => db.Threads.Include(t => t.Case).OrderBy(t => t.Id).ToListAsync());
        Assert.Equal(new[] { "Zakup UPS", null }, threads.Select(t => t.Case?.Name));
        Assert.Equal(new[] { "Zakup UPS" }, await InDb(sp, db => db.Cases.Select(c => c.Name).ToListAsync()));
        Assert.True(await InDb(sp, db => db.Settings.AnyAsync(s => s.Key == "migration.cases-keywords-only.v1")));
    }

    [Fact]
    public void SecretProtector_RoundTrips_AndRejectsDamagedValues()
    {
        var p = SecretProtector.Protect("hasło IMAP");
        Assert.Equal("hasło IMAP", SecretProtector.Unprotect(p));
        var damaged = Convert.FromBase64String(p);
        damaged[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SecretProtector.Unprotect(Convert.ToBase64String(damaged)));
        Assert.ThrowsAny<CryptographicException>(() => SecretProtector.Unprotect("to nie jest Base64"));
    }

    [Fact]
    public async Task LocalOnlyHandler_PassesLoopbackAndEngineHosts_BlocksOthers()
    {
        var o = new AiWorkerOptions();
        o.Ollama.Endpoint = "http://gpu-serwer:11434";
        using var http = new HttpClient(new LocalOnlyHttpHandler(Options.Create(o)) { InnerHandler = new Ok() });
        foreach (var url in new[] { "http://127.0.0.1:6333/", "http://[::1]/", "http://localhost/", "http://GPU-serwer:11434/api/tags" })
            Assert.True((await http.GetAsync(url)).IsSuccessStatusCode, url);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("http://api.example.com/"));
    }

    private sealed class Ok : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
    }
}
