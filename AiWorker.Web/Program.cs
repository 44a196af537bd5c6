using AiWorker.Core.Ai;
using AiWorker.Core.Options;
using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using AiWorker.Infrastructure.Services;
using AiWorker.Infrastructure.Setup;
using AiWorker.Web;
using AiWorker.Web.Auth;
using AiWorker.Web.Components;
using AiWorker.Web.Workers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

// Silnik WWW asystenta: http://127.0.0.1:5080/. Kod wyjścia 3 (AppLifecycle) = prośba o restart.
var builder = WebApplication.CreateBuilder(args);

// usersettings.json z katalogu danych (zapisuje go kreator i ustawienia AI) nadpisuje
// appsettings.json; zmienne środowiskowe i wiersz poleceń nadal mają pierwszeństwo.
var dataDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(
    builder.Configuration[AiWorkerOptions.Section + ":DataDirectory"] ?? new AiWorkerOptions().DataDirectory));
IConfigurationBuilder configuration = builder.Configuration;
var afterJson = 0;
for (var i = 0; i < configuration.Sources.Count; i++)
    if (configuration.Sources[i] is JsonConfigurationSource) afterJson = i + 1;
// Claude wybrany przy instalacji (AIWA.Service claude-config): włączony claude.json w katalogu danych
// maszyny jest domyślny dla AiWorker:Claude, a usersettings.json (Ustawienia) go nadpisuje.
if (ClaudeConfigFile.Load(ClaudeLlmClient.MachineDataRoot) is { Enabled: true } machineClaude)
    configuration.Sources.Insert(afterJson++, new MemoryConfigurationSource { InitialData = new Dictionary<string, string?>
    {
        [AiWorkerOptions.Section + ":Claude:Enabled"] = "true", [AiWorkerOptions.Section + ":Claude:Model"] = machineClaude.Model,
    } });
var userSettings = new JsonConfigurationSource { Path = UserSettingsStore.PathFor(dataDir), Optional = true };
userSettings.ResolveFileProvider();
configuration.Sources.Insert(afterJson, userSettings);

builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(dataDir, "logs")));

builder.Services.AddAiWorkerInfrastructure(builder.Configuration);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

// Logowanie: tryb LocalUser – użytkownik komputera, role z AppUser i Security:Administrators.
builder.Services.AddHttpContextAccessor();
builder.Services.AddAuthentication(LocalUserAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, LocalUserAuthenticationHandler>(LocalUserAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization(o => o.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddSingleton<IAuthorizationMiddlewareResultHandler, RoleDeniedPageHandler>();
builder.Services.AddScoped<WebCurrentUser>();
builder.Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<WebCurrentUser>());

builder.Services.TryAddSingleton<UserSettingsStore>();
builder.Services.AddSingleton<SyncTrigger>();
builder.Services.AddSingleton<AppLifecycle>();
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddHostedService<AnalysisWorker>();
builder.Services.AddHostedService<ReminderWorker>();

var app = builder.Build();

// Baza (schemat, pragmy, blokady audytu, dane demo) gotowa, zanim przyjdzie pierwsze żądanie.
await app.Services.GetRequiredService<DatabaseInitializer>().InitializeAsync(app.Lifetime.ApplicationStopping);

if (!app.Environment.IsDevelopment())
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
app.MapStaticAssets();

// Sprawdzenie, czy silnik działa (pulpit, kreator po restarcie).
app.MapGet("/api/health", () => Results.Ok(new { status = "ok", version = AppVersionInfo.Version })).AllowAnonymous();

// „Sprawdź pocztę teraz” z ikony pulpitu – to samo co przycisk na stronie głównej.
app.MapPost("/api/sync", (SyncTrigger trigger) =>
{
    trigger.Fire();
    return Results.Accepted();
}).AllowAnonymous();

// Wspólny kalendarz do subskrypcji w Outlooku (Dodaj kalendarz → Z internetu).
app.MapGet("/api/calendar.ics", async (QueryService query, IOptions<AiWorkerOptions> options, CancellationToken ct) =>
{
    var sync = options.Value.Sync;
    var today = DateTime.Today;
    var items = await query.GetCalendarAsync(today.AddDays(-sync.CalendarDaysBack), today.AddDays(sync.CalendarDaysAhead + 1), ct);
    return Results.Text(CalendarIcs.Build(items, DateTime.Now), "text/calendar; charset=utf-8");
}).AllowAnonymous();

app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// Bez własnego kodu wyjścia: Environment.ExitCode ustawiony przez AppLifecycle (3) zostaje zwrócony.
await app.RunAsync();
