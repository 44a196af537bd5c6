using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Infrastructure.Data;

/// <summary>Tworzy bazę przy pierwszym starcie, ustawia bezpieczne pragmy SQLite
/// (WAL, foreign keys) i twarde blokady audytu na poziomie silnika — nawet punkt
/// końcowy CRUD i przypadkowy kod nie zdołają zmodyfikować ani usunąć rekordu audytu.</summary>
public sealed class DatabaseInitializer
{
    /// <summary>
    /// Root provider; the scoped DbContext and services are resolved from a scope created per
    /// InitializeAsync call.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<DatabaseInitializer> _log;

    public DatabaseInitializer(IServiceProvider services, ILogger<DatabaseInitializer> log)
    {
        _services = services; _log = log;
    }

    /// <summary>Naprawia nadawców z serwera Exchange: adres organizacyjny zamiast maila
    /// oznaczał przy pierwszej analizie zewnętrzne źródło i fałszywy phishing — wychodzące
    /// wiadomości pracowników uciekały do Ważne. Kolejkuje je do ponownego przeliczenia.</summary>
    private async Task RepairExchangeSendersAsync(AiWorkerDbContext db, CancellationToken ct)
    {
        // Contacts already marked internal are excluded, so a repeated run loads nothing and
        // changes nothing.
        var contacts = await db.Contacts.Where(c => c.Email.StartsWith("/o=") && !c.IsInternal).ToListAsync(ct);
        contacts.ForEach(c => c.IsInternal = true);
        // Analysis is loaded with the message so its phishing flag can be checked and the row
        // removed in the same context; filtering on IsExternal keeps reruns idempotent.
        var messages = await db.Messages.Include(m => m.Analysis)
            .Where(m => m.IsExternal && m.SenderEmail.StartsWith("/o="))
            .ToListAsync(ct);
        int requeued = 0;
        foreach (var m in messages)
        {
            m.IsExternal = false;
            var a = m.Analysis;
            // Only phishing-suspected analyses are dropped and the message reset to Pending with
            // zero attempts; any other analysis is kept even though the message is now internal.
            if (a is not null && a.PhishingSuspected)
            {
                db.Analyses.Remove(a);
                m.AnalysisStatus = AnalysisStatus.Pending;
                m.AnalysisAttempts = 0;
                requeued++;
            }
        }
        // Checked after the loop because the counts are known only then; with no matches there is
        // no save and no log entry.
        if (contacts.Count + messages.Count == 0) return;
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Naprawa adresów Exchange: {Contacts} kontaktów, {Messages} wiadomości, {Requeued} do ponownej analizy.",
            contacts.Count, messages.Count, requeued);
    }

    /// <summary>Dopisuje tabele dodane w nowszych wersjach: baza tworzona wcześniej
    /// istnieje, więc samo EnsureCreated ich nie doda.</summary>
    private async Task EnsureTablesAsync(AiWorkerDbContext db, CancellationToken ct)
    {
        // The script covers the whole current model; splitting on a semicolon followed by a line
        // break leaves semicolons inside a statement line intact.
        var script = db.Database.GenerateCreateScript();
        var statements = System.Text.RegularExpressions.Regex.Split(script, @";\s*\r?\n")
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Group 1 is the table name with optional quotes; in indexRx group 2 is the indexed table,
        // and Singleline lets .* span line breaks.
        var tableRx = new System.Text.RegularExpressions.Regex(@"^CREATE TABLE ""?(\w+)""?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var indexRx = new System.Text.RegularExpressions.Regex(@"^CREATE (UNIQUE )?INDEX .* ON ""?(\w+)""?", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        foreach (var stmt in statements)
        {
            var m = tableRx.Match(stmt);
            // Only CREATE TABLE statements for tables absent from the database run; every other
            // statement is skipped here.
            if (!m.Success || await TableExistsAsync(db, m.Groups[1].Value, ct)) continue;
            var table = m.Groups[1].Value;
            await db.Database.ExecuteSqlRawAsync(stmt, ct);
            // Indexes are created only together with their newly created table, matched by exact,
            // case-sensitive name, so tables that already exist get no indexes from this loop.
            foreach (var idx in statements.Where(s => { var x = indexRx.Match(s); return x is not null && x.Success && x.Groups[2].Value == table; }))
                await db.Database.ExecuteSqlRawAsync(idx, ct);
            _log.LogInformation("Aktualizacja schematu: utworzono tabelę {Table}", table);
        }
    }

    /// <summary>
    /// SQLite is checked via sqlite_master, any other provider via information_schema;
    /// SqlQueryRaw&lt;int&gt; reads the column aliased Value, and the name is passed as a
    /// parameter.
    /// </summary>
    private static async Task<bool> TableExistsAsync(AiWorkerDbContext db, string table, CancellationToken ct)
    {
        if (Microsoft.EntityFrameworkCore.SqliteDatabaseFacadeExtensions.IsSqlite(db.Database))
            return await db.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = {0}", table)
                .SingleAsync(ct) > 0;
        return await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*)::int AS \"Value\" FROM information_schema.tables WHERE table_name = {0}", table)
            .SingleAsync(ct) > 0;
    }

    /// <summary>
    /// Each entry gives the table, the column, and its SQLite and PostgreSQL definitions, applied
    /// in array order; NOT NULL columns carry a DEFAULT so existing rows receive a value.
    /// </summary>
    private static readonly (string Table, string Column, string SqliteType, string PgType)[] AddedColumns =
    [
        ("contacts", "TrustLevel", "INTEGER NOT NULL DEFAULT 0", "integer NOT NULL DEFAULT 0"),
        ("contacts", "TrustSetAt", "TEXT NULL", "timestamp without time zone NULL"),
        ("mail_messages", "UserPriority", "INTEGER NULL", "integer NULL"),
        ("mail_messages", "UserImportance", "INTEGER NULL", "integer NULL"),
        ("mail_accounts", "CertificateMode", "INTEGER NOT NULL DEFAULT 1", "integer NOT NULL DEFAULT 1"),
        ("mail_accounts", "PinnedCertThumbprint", "TEXT NULL", "text NULL"),
        ("mail_accounts", "ImapFolders", "TEXT NULL", "text NULL"),
        ("calendar_events", "IsDeleted", "INTEGER NOT NULL DEFAULT 0", "boolean NOT NULL DEFAULT false"),
        ("mail_messages", "OpenedAt", "TEXT NULL", "timestamp without time zone NULL"),
        ("calendar_events", "DuplicateOfKey", "TEXT NULL", "text NULL"),
        ("work_items", "CalendarDuplicateOf", "TEXT NULL", "text NULL"),
    ];

    private async Task UpgradeSchemaAsync(AiWorkerDbContext db, CancellationToken ct)
    {
        foreach (var (table, column, sqliteType, pgType) in AddedColumns)
        {
            if (Microsoft.EntityFrameworkCore.SqliteDatabaseFacadeExtensions.IsSqlite(db.Database))
            {
                // SQLite nie obsługuje "ADD COLUMN IF NOT EXISTS" — sprawdzamy aktualny schemat.
                var exists = await db.Database.SqlQueryRaw<int>(
                    "SELECT COUNT(*) AS \"Value\" FROM pragma_table_info({0}) WHERE name = {1}", table, column)
                    .SingleAsync(ct) > 0;
                if (exists) continue;
                // Table and column names are interpolated from AddedColumns; the existence check
                // above makes a second start skip the column.
                await db.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {sqliteType}", ct);
            }
            else
            {
                // IF NOT EXISTS turns the statement into a no-op when the column is already there.
                await db.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE \"{table}\" ADD COLUMN IF NOT EXISTS \"{column}\" {pgType}", ct);
            }
            // On the non-SQLite path this runs for every entry on every start, because the
            // statement does not report whether a column was added.
            _log.LogInformation("Aktualizacja schematu: dodano kolumnę {Table}.{Column}", table, column);
        }
    }

    public async Task InitializeAsync(CancellationToken ct)
    {
        // The scope is disposed when the method returns; the DbContext, options and services below
        // all come from it.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>();
        var o = scope.ServiceProvider.GetRequiredService<IOptions<AiWorkerOptions>>().Value;

        // Baza zawsze tworzona pustym schematem — niezależnie od trybu. Tryb demo tylko
        // dorzuca kontrolowane seedowanie danych.
        await db.Database.EnsureCreatedAsync(ct);

        if (Microsoft.EntityFrameworkCore.SqliteDatabaseFacadeExtensions.IsSqlite(db.Database))
        {
            // WAL lets readers proceed while a writer is active; this and foreign_keys are issued
            // only for SQLite.
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct);
            await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;", ct);
            // Triggery blokują zmianę i usuwanie wpisów audytu na poziomie silnika bazy.
            await db.Database.ExecuteSqlRawAsync(
                "CREATE TRIGGER IF NOT EXISTS trg_audit_no_update BEFORE UPDATE ON audit_log BEGIN SELECT RAISE(ABORT, 'audit_log jest tylko do dopisywania'); END;", ct);
            await db.Database.ExecuteSqlRawAsync(
                "CREATE TRIGGER IF NOT EXISTS trg_audit_no_delete BEFORE DELETE ON audit_log BEGIN SELECT RAISE(ABORT, 'audit_log jest tylko do dopisywania'); END;", ct);
        }

        // Tables and columns are brought up to date before the repair and migrations below query
        // those entities.
        await EnsureTablesAsync(db, ct);
        await UpgradeSchemaAsync(db, ct);
        await RepairExchangeSendersAsync(db, ct);

        // Jednorazowa naprawa błędnie odczytanych znaków z IMAP.
        if (!await db.Settings.AnyAsync(s => s.Key == "migration.imap-charset.v1", ct))
        {
            // The marker is written only after the repair returns, so a failure leaves it unset
            // and the repair runs again on the next start.
            await MessageCleanup.RepairGarbledImapAsync(db, _log, ct);
            // The marker value is local time in round-trip "O" format; only the key's presence is
            // tested.
            db.Settings.Add(new AppSetting { Key = "migration.imap-charset.v1", Value = DateTime.Now.ToString("O"), UpdatedAt = DateTime.Now });
            await db.SaveChangesAsync(ct);
        }

        // Defaults are seeded only into an empty table, so deleting every rule brings the defaults
        // back on the next start; the rows are saved by a later SaveChangesAsync.
        if (!await db.KeywordRules.AnyAsync(ct))
            db.KeywordRules.AddRange(PriorityScorer.DefaultKeywords.Select(k => new KeywordRule
            {
                Pattern = k.Pattern, Weight = k.Weight, IsRegex = k.IsRegex, Enabled = true, Description = "domyślna"
            }));

        // Migracja: sprawy wynikają wyłącznie ze słów kluczowych — jednorazowo przegrupowujemy
        // istniejące wątki i usuwamy sprawy utworzone przez AI.
        if (!await db.Settings.AnyAsync(s => s.Key == "migration.cases-keywords-only.v1", ct)
            && await db.Threads.AnyAsync(ct))
        {
            // With no threads the block is skipped and no marker is written, so the check repeats
            // on each start until a thread exists.
            var (threads, removed) = await scope.ServiceProvider.GetRequiredService<CaseService>()
                .RegroupByKeywordsAsync(true, ct);
            _log.LogInformation("Migracja spraw: przypisano {Threads} wątków, usunięto {Removed} spraw utworzonych przez AI.", threads, removed);
            db.Settings.Add(new AppSetting { Key = "migration.cases-keywords-only.v1", Value = DateTime.Now.ToString("O"), UpdatedAt = DateTime.Now });
            await db.SaveChangesAsync(ct);
        }

        // Pending changes such as seeded keyword rules are saved before the seeder runs, and the
        // early return skips creating the default account.
        if (o.DemoMode)
        {
            await db.SaveChangesAsync(ct);
            // Any scenario other than "showcase", compared case-insensitively, uses
            // DemoDataSeeder.
            if (o.DemoScenario.Equals("showcase", StringComparison.OrdinalIgnoreCase))
                await scope.ServiceProvider.GetRequiredService<Demo.ShowcaseDataSeeder>().SeedAsync(ct);
            else
                await scope.ServiceProvider.GetRequiredService<Demo.DemoDataSeeder>().SeedAsync(ct);
            return;
        }

        // Pierwsze uruchomienie (kreator nieukończony, brak kont poza demo) → domyślne
        // konto Outlook.
        if (!o.Setup.Completed && !await db.Accounts.AnyAsync(a => a.SourceType != MailSourceType.Demo, ct))
        {
            db.Accounts.Add(new MailAccount
            {
                Name = "Outlook (wszystkie konta)",
                Address = o.Me.Emails.FirstOrDefault() ?? "",
                SourceType = MailSourceType.Outlook,
                Enabled = true,
            });
            _log.LogInformation("Dodano domyślne konto: Outlook (wszystkie konta).");
        }

        // Persists the keyword rules and the default account added above.
        await db.SaveChangesAsync(ct);
    }
}
