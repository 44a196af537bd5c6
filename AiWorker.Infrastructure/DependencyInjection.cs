/*
 * Registers the worker's infrastructure services in the DI container. The "AiWorker" configuration
 * section is used in two ways. It is bound as IOptions<AiWorkerOptions>, which the HTTP clients
 * and the LLM factory read when they are resolved. It is also bound once here into a snapshot that
 * decides, at registration time, the database provider, the SQLite path and key, the calendar
 * connector and the toast backend. Both HTTP clients send requests through LocalOnlyHttpHandler.
 * The collection is returned so calls can be chained.
 */
using System;
using System.IO;
using System.Net.Http;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Extraction;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Rag;
using AiWorker.Infrastructure.Security;
using AiWorker.Infrastructure.Services;
using AiWorker.Infrastructure.Setup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddAiWorkerInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        services.Configure<AiWorkerOptions>(config.GetSection("AiWorker"));

        // The snapshot is taken only once, so later changes to the configuration do not switch the
        // database, demo mode or toast choice. A missing section falls back to the defaults in a
        // new AiWorkerOptions.
        var options = config.GetSection("AiWorker").Get<AiWorkerOptions>() ?? new AiWorkerOptions();
        // Creates the data directory before the SQLite file and key are placed in it; this does
        // nothing if the directory already exists.
        Directory.CreateDirectory(options.ResolvedDataDirectory);

        // PostgreSQL when configured, otherwise SQLite (optionally encrypted).
        if (options.Database.Provider.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase) || options.Database.Provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
        {
            // This AppContext switch is process-wide, so it changes how Npgsql maps DateTime
            // values everywhere in the process, not just for this context.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            services.AddDbContext<AiWorkerDbContext>(
                b => b.UseNpgsql(options.Database.PostgresConnectionString),
                contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        }
        else
        {
            // Sets up the SQLitePCL native provider before any SQLite connection is opened.
            SQLitePCL.Batteries_V2.Init();
            var dbPath = Path.Combine(options.ResolvedDataDirectory, options.Database.SqliteFile);
            // The Replace further down matches the exact text "Cache=Shared;", including its
            // semicolon. If this literal is reordered or reformatted, the shared cache will stay
            // on for encrypted databases.
            var connection = $"Data Source={dbPath};Cache=Shared;Pooling=True";
            if (options.Database.Encrypt)
            {
                // The password comes from the data directory, so the same directory must be kept
                // to reopen an existing encrypted file.
                connection += $";Password={DbKeyProvider.GetOrCreateKey(options.ResolvedDataDirectory)}";
                // Encrypted pages and a shared cache in WAL mode read each other's pages with the wrong key ("file is not a database").
                connection = connection.Replace("Cache=Shared;", "");
            }
            services.AddDbContext<AiWorkerDbContext>(
                b => b.UseSqlite(connection),
                contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        }

        // ── Local-only HTTP pipeline guard ──────────────────────────────
        services.AddTransient<LocalOnlyHttpHandler>();
        // Lifetimes matter here: a singleton that took a scoped service such as AiWorkerDbContext
        // would keep one instance for the whole life of the app.
        services.AddScoped<AuditService>();
        services.AddSingleton<UserSettingsStore>();
        services.AddSingleton<IClock, SystemClock>();

        // ── Local model client ──────────────────────────────────────────
        services.AddHttpClient<AiWorker.Infrastructure.Ai.OllamaClient>((sp, c) =>
        {
            var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AiWorkerOptions>>().Value.Ollama;
            c.BaseAddress = new Uri(o.Endpoint.TrimEnd('/') + "/");
            c.Timeout = TimeSpan.FromSeconds(o.TimeoutSeconds);
        }).AddHttpMessageHandler<LocalOnlyHttpHandler>();
        // The factory below reads Claude.Enabled each time ILlmClient is resolved, and any value
        // other than true gives OllamaClient.
        services.AddTransient<AiWorker.Infrastructure.Ai.ClaudeLlmClient>();

        // Use whichever backend is configured and enabled. Anything that is not
        // an enabled Claude becomes the local one — nothing changes by default.
        services.AddTransient<ILlmClient>(sp =>
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AiWorkerOptions>>().Value.Claude.Enabled
                ? sp.GetRequiredService<AiWorker.Infrastructure.Ai.ClaudeLlmClient>()
                : sp.GetRequiredService<AiWorker.Infrastructure.Ai.OllamaClient>());

        // ── Vector store ────────────────────────────────────────────────
        services.AddHttpClient<QdrantVectorStore>((sp, c) =>
        {
            var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AiWorkerOptions>>().Value.Qdrant;
            c.BaseAddress = new Uri(o.Endpoint.TrimEnd('/') + "/");
            // This timeout is fixed at 60 seconds and does not come from configuration, unlike the
            // model client's timeout.
            c.Timeout = TimeSpan.FromSeconds(60);
            if (!string.IsNullOrEmpty(o.ApiKey))
            {
                // The header is added only for a non-empty key, so an unconfigured store gets no
                // api-key header.
                c.DefaultRequestHeaders.Add("api-key", o.ApiKey);
            }
        }).AddHttpMessageHandler<LocalOnlyHttpHandler>();
        services.AddSingleton<DatabaseVectorStore>();
        // Picks the vector-store backend.
        services.AddScoped<VectorStoreSelector>();

        // ── Mail connectors ─────────────────────────────────────────────
        // Both connectors are registered side by side.
        services.AddSingleton<OutlookComConnector>();
        services.AddSingleton<ImapConnector>();
        // The forwarding factories hand out the same singleton instance as the concrete type.
        // GetServices<IMailConnector> yields Outlook and then IMAP, while a single GetService
        // returns the last one registered, ImapConnector.
        services.AddSingleton<IMailConnector>(sp => sp.GetRequiredService<OutlookComConnector>());
        services.AddSingleton<IMailConnector>(sp => sp.GetRequiredService<ImapConnector>());

        // The same ordering rule as for IMailConnector applies: a single resolve of IDraftWriter
        // gives ImapConnector.
        services.AddSingleton<IDraftWriter>(sp => sp.GetRequiredService<OutlookComConnector>());
        services.AddSingleton<IDraftWriter>(sp => sp.GetRequiredService<ImapConnector>());

        // Demo mode never touches a real calendar, so the connector isn't
        // registered then.
        if (!options.DemoMode)
        {
            // In demo mode GetService<ICalendarConnector> returns null and GetRequiredService
            // throws, so consumers have to tolerate a missing connector.
            services.AddSingleton<ICalendarConnector>(sp => sp.GetRequiredService<OutlookComConnector>());
        }

        // ── Sync ────────────────────────────────────────────────────────
        services.AddSingleton<AnalysisQueue>();
        services.AddSingleton<SyncStatus>();
        services.AddScoped<MailSyncService>();

        // ── Text extraction ─────────────────────────────────────────────
        services.AddSingleton<ITextExtractor, PdfTextExtractor>();
        // The extractors are enumerated in registration order when IEnumerable<ITextExtractor> is
        // injected.
        services.AddSingleton<ITextExtractor, DocxTextExtractor>();
        services.AddSingleton<ITextExtractor, XlsxTextExtractor>();
        services.AddSingleton<ITextExtractor, PptxTextExtractor>();
        services.AddSingleton<ITextExtractor, PlainTextExtractor>();
        services.AddSingleton<TextExtractionService>();

        // ── AI & RAG ────────────────────────────────────────────────────
        services.AddScoped<AnalysisService>();
        services.AddScoped<CaseLinker>();
        services.AddScoped<RagIndexer>();
        services.AddScoped<RagSearchService>();
        services.AddScoped<ChatService>();
        services.AddScoped<ReportService>();

        // ── Application services (shared with the GUI) ──────────────────
        services.AddScoped<QueryService>();
        services.AddScoped<StatsService>();
        services.AddScoped<CalendarDedupService>();
        services.AddScoped<WorkItemService>();
        services.AddScoped<CaseService>();
        services.AddScoped<IncidentService>();
        services.AddScoped<AdminService>();
        services.AddScoped<SenderTrustService>();
        services.AddScoped<UserRuleService>();
        services.AddScoped<CalendarService>();
        services.AddScoped<AiEngineService>();
        services.AddScoped<NoteService>();
        services.AddScoped<DraftService>();
        services.AddScoped<FollowUpService>();
        services.AddScoped<NotificationService>();

        services.AddSingleton<UiEventBus>();

        services.AddScoped<AiWorker.Infrastructure.Demo.DemoDataSeeder>();
        services.AddScoped<AiWorker.Infrastructure.Demo.ShowcaseDataSeeder>();
        services.AddSingleton<DatabaseInitializer>();

        // ── Windows toast notifications (Desktop Windows only) ──────────
        services.Configure<ToastOptions>(config.GetSection("Toast"));
        // IsWindowsVersionAtLeast returns false on non-Windows systems. The else branch means
        // IToastNotifier can always be resolved.
        if (options.Notifications.WindowsToasts && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            services.AddSingleton<IToastNotifier, WindowsToastNotifier>();
        }
        else
        {
            services.AddSingleton<IToastNotifier, NullToastNotifier>();
        }

        // Returning the collection lets callers chain further registrations.
        return services;
    }
}
