/*
 * Runs a five-step first-run setup page. On init it probes the machine for a profile and
 * recommended model, starts Outlook discovery without awaiting it, and polls the AI engine every 5
 * s until a model list arrives. Answers live in private fields, and CanNext decides whether the
 * user may advance. Finish optionally pulls the chat model and bge-m3, merges a settings patch,
 * reconfigures mail accounts through AdminService and writes an audit entry. It then shows the
 * done view and restarts the app. Each service is resolved from a fresh DI scope per operation.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Security;
using AiWorker.Infrastructure.Services;
using AiWorker.Infrastructure.Setup;
using AiWorker.Web.Workers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiWorker.Web.Components.Pages;

/// <summary>Setup wizard: detect system + mail, ask a few questions, save settings, pull
/// a model sized for this PC, restart.</summary>
[Layout(typeof(Components.Layout.SetupLayout)), Route("/kreator")]
public partial class SetupWizard : ComponentBase, IDisposable
{
    /// <summary>
    /// Titles.Length doubles as the index of the finish view: setting _step to it means setup is
    /// done.
    /// </summary>
    private static readonly string[] Titles = ["System", "Konto", "Foldery", "Historia", "AI i indeksowanie"];

    /// <summary>Zakres historii analizy w dniach (93 = zalecane).</summary>
    private static readonly (int Days, string Label, string? Hint)[] HistoryOptions =
    [
        (0, "Bez historii", "Analiza rozpocznie się od dnia instalacji – tylko nowe maile. Najszybszy start."),
        (7, "1 tydzień", null),
        (31, "1 miesiąc", null),
        (93, "3 miesiące – zalecane", null),
        (186, "6 miesięcy", null),
        (365, "12 miesięcy", null),
    ];

    [Inject] private IOptions<AiWorkerOptions> Opts { get; set; } = null!;
    [Inject] private IServiceScopeFactory Scopes { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppLifecycle Lifecycle { get; set; } = null!;

    /// <summary>
    /// Values 0 to Titles.Length-1 are wizard steps; Titles.Length is the finish view.
    /// </summary>
    private int _step;
    private SystemProfile? _profile;
    private OutlookDiscovery? _outlook;
    /// <summary>Modele zainstalowane na serwerze AI (null = serwer nieosiągalny) – silnik sprawdzany co 5 s.</summary>
    private IReadOnlyList<string>? _engineModels;

    /// <summary>
    /// SMTP addresses of the chosen Outlook accounts, prefilled by DetectOutlook and edited by
    /// Toggle.
    /// </summary>
    private readonly HashSet<string> _selected = [];
    private string _name = "";
    private string _imapEmail = "", _imapHost = "", _imapPassword = "";
    /// <summary>
    /// Certificate thumbprint captured by the first successful TestImap, then fed back through
    /// ImapAccount so later tests and the final save pin the same certificate.
    /// </summary>
    private string? _imapPin;
    private CertificateMode _certMode = CertificateMode.Standard;
    private string? _imapResult; private bool _imapTesting, _imapOk;
    private bool _busy, _skipAccount;

    private bool _drafts = true, _archive = true, _nis2;
    /// <summary>
    /// Must equal one of the HistoryOptions days, because HistoryLabel looks the label up with
    /// First.
    /// </summary>
    private int _days = 93;
    /// <summary>
    /// Replaced in OnInitialized by the profile's recommended model.
    /// </summary>
    private string _model = "qwen2.5:7b";

    private double _progress; private string? _progressText;
    private string? _error;
    private Timer? _engineTimer;

    protected override void OnInitialized()
    {
        if (Opts.Value.Setup.Completed)
            _step = Titles.Length; // already done → straight to finish view

        _profile = SystemProbe.Probe(Opts.Value.ResolvedDataDirectory);
        _model = _profile.RecommendedModel;
        // Discarded task so the page renders at once; the result arrives later through
        // InvokeAsync.
        _ = DetectOutlook();
        // Due time 0 runs the first check immediately, then every 5000 ms on a thread-pool thread.
        _engineTimer = new Timer(async _ => await CheckEngine(), null, 0, 5000);
    }

    private async Task CheckEngine()
    {
        try
        {
            using var scope = Scopes.CreateScope();
            var models = await scope.ServiceProvider.GetRequiredService<ILlmClient>().ListModelsAsync();
            _engineModels = models;
            // Polling stops only after a successful listing; failures set _engineModels to null
            // and the timer keeps retrying. For a remote engine the chosen model is swapped for
            // the largest chat model the server reports.
            _engineTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            // remote engine: pick a model the server actually has
            if (RemoteEngine != null && ServerChatModels.Count > 0 && !ServerChatModels.Contains(_model))
                _model = ServerChatModels[0];
        }
        catch { _engineModels = null; }
        // InvokeAsync moves the re-render onto the component's dispatcher, since the timer
        // callback runs off it.
        await InvokeAsync(StateHasChanged);
    }

    private async Task DetectOutlook()
    {
        using var scope = Scopes.CreateScope();
        _outlook = await scope.ServiceProvider.GetRequiredService<OutlookComConnector>().DiscoverAsync();
        if (_outlook.Available)
        {
            // Only accounts whose Smtp contains '@' are preselected.
            foreach (var a in _outlook.Accounts.Where(a => a.Smtp.Contains('@'))) _selected.Add(a.Smtp);
            // The name is filled only if still blank: current user first, then the first account's
            // display name, else empty.
            if (string.IsNullOrWhiteSpace(_name))
                _name = _outlook.CurrentUser ?? _outlook.Accounts.FirstOrDefault()?.DisplayName ?? "";
        }
        await InvokeAsync(StateHasChanged);
    }

    private static void OpenOutlook()
    {
        // UseShellExecute lets the shell resolve outlook.exe; any failure is swallowed.
        try { Process.Start(new ProcessStartInfo("outlook.exe") { UseShellExecute = true }); } catch { /* not installed */ }
    }

    private void Toggle(string smtp, bool on) { if (on) _selected.Add(smtp); else _selected.Remove(smtp); }
    private static MarkupString Ok(bool ok, string good, string bad) =>
        new(ok ? $"<span class=\"pill-ok\">✓ {good}</span>" : $"<span class=\"pill-bad\">! {bad}</span>");

    /// <summary>
    /// Step 0 needs the system profile. Step 1 passes when skipped, or needs at least one selected
    /// account if Outlook is available, otherwise a non-blank email and host.
    /// </summary>
    private bool CanNext => _step switch
    {
        0 => _profile is not null,
        1 => _skipAccount || (_outlook?.Available == true ? _selected.Count > 0 : (!string.IsNullOrWhiteSpace(_imapEmail) && !string.IsNullOrWhiteSpace(_imapHost))),
        _ => true,
    };

    /// <summary>Wykrywa dostawcę po adresie i uzupełnia serwer (Gmail → imap.gmail.com).</summary>
    private void DetectProvider()
    {
        // The host is filled only when empty, so a server typed by the user is kept.
        if (ImapPresets.IsGmailAddress(_imapEmail.Trim()) && string.IsNullOrWhiteSpace(_imapHost))
            _imapHost = "imap.gmail.com";
    }

    /// <summary>
    /// Port 993 with SSL is fixed and the username is the trimmed email address.
    /// </summary>
    private MailAccount ImapAccount() => new()
    {
        Name = ImapPresets.IsGmail(_imapHost) ? "Gmail" : "Poczta (IMAP)", Address = _imapEmail.Trim(),
        SourceType = MailSourceType.Imap, ImapHost = _imapHost.Trim(), ImapPort = 993, UseSsl = true,
        Username = _imapEmail.Trim(), CertificateMode = _certMode, PinnedCertThumbprint = _imapPin, Enabled = true,
    };

    private async Task TestImap()
    {
        _imapTesting = true; _imapResult = null;
        var acc = ImapAccount();
        // The password is protected before testing; TestAsync may set PinnedCertThumbprint on acc,
        // which is read back below.
        acc.ProtectedPassword = SecretProtector.Protect(_imapPassword);
        using var scope = Scopes.CreateScope();
        var (ok, msg) = await scope.ServiceProvider.GetRequiredService<ImapConnector>().TestAsync(acc);
        _imapOk = ok;
        // The "zapamiętano" suffix appears only when this test produced a thumbprint and none was
        // pinned before.
        _imapResult = ok ? "✓ Połączono" + (acc.PinnedCertThumbprint is not null && _imapPin is null ? " – zapamiętano certyfikat serwera" : "") : msg;
        if (ok) _imapPin = acc.PinnedCertThumbprint;
        _imapTesting = false;
    }

    /// <summary>
    /// For example, _days 93 gives "3 miesiące".
    /// </summary>
    private string HistoryLabel => HistoryOptions.First(h => h.Days == _days).Label.Replace(" – zalecane", "");

    /// <summary>"host:port" gdy silnik Ollama jest na innym komputerze (tryb klient).</summary>
    private string? RemoteEngine => AppVersionInfo.RemoteEngineOf(Opts.Value.Ollama.Endpoint);

    private bool Claude => Opts.Value.Claude.Enabled;

    /// <summary>
    /// Drops names containing "bge" or "embed" and sorts by parameter size, largest first:
    /// ["bge-m3", "llama3:8b", "qwen2.5:14b"] becomes ["qwen2.5:14b", "llama3:8b"].
    /// </summary>
    private List<string> ServerChatModels => (_engineModels ?? Array.Empty<string>())
        .Where(m => !m.Contains("bge", StringComparison.OrdinalIgnoreCase) && !m.Contains("embed", StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(SizeOf).ToList();

    /// <summary>Rozmiar modelu w mld parametrów z nazwy tagu (np. qwen2.5:7b → 7,0) – do sortowania.</summary>
    private static double SizeOf(string model)
    {
        // "qwen2.5:7b" yields 7.0 and "x:1.5b" yields 1.5; a tag without a size, such as
        // ":latest", yields 0 and sorts last.
        var m = Regex.Match(model, @":(\d+(?:\.\d+)?)b", RegexOptions.IgnoreCase);
        return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    private async Task Finish(bool skipAi)
    {
        _busy = true; _error = null;
        using var scope = Scopes.CreateScope();
        var sp = scope.ServiceProvider;

        if (!skipAi)
        {
            var llm = sp.GetRequiredService<ILlmClient>();
            try
            {
                // The chat model is pulled first, then bge-m3; a failure in either aborts Finish
                // before any setting is saved.
                foreach (var (model, label) in new[] { (_model, "model językowy"), ("bge-m3", "model wyszukiwania (bge-m3)") })
                {
                    // Per-model timestamp that throttles re-renders to at most one every 400 ms
                    // while progress reports stream in.
                    var last = DateTime.MinValue;
                    await llm.PullAsync(model, new Progress<PullProgress>(p =>
                    {
                        _progress = p.Percent;
                        // Byte counts are divided by 1048576 to show MB; when Total is unknown the
                        // raw status text is shown.
                        _progressText = $"Pobieranie: {label} – " + (p.Total > 0 ? $"{p.Completed / 1048576:N0} / {p.Total / 1048576:N0} MB ({p.Percent:0}%)" : p.Status);
                        if (DateTime.Now - last > TimeSpan.FromMilliseconds(400)) { last = DateTime.Now; _ = InvokeAsync(StateHasChanged); }
                    }));
                }
            }
            catch (Exception ex)
            {
                _error = $"Nie udało się pobrać modelu: {ex.Message}. Sprawdź połączenie z internetem i spróbuj ponownie lub pomiń AI (model pobierze się później automatycznie).";
                // Clearing _busy lets the user retry or choose to skip AI.
                _busy = false; return;
            }
        }

        // --- account ---
        var emails = _skipAccount ? new List<string>()
            : !(_outlook?.Available ?? false) ? [_imapEmail.Trim().ToLowerInvariant()]
            : _selected.ToList();
        var domains = emails.Select(TextUtil.EmailDomain).Where(d => d.Length > 0).Distinct().ToList();
        var me = new JsonObject
        {
            ["DisplayName"] = _name.Trim(),
            ["Emails"] = new JsonArray(emails.Select(e => (JsonNode)e).ToArray()),
            ["InternalDomains"] = new JsonArray(domains.Select(d => (JsonNode)d).ToArray()),
        };
        // Setup.Completed = true makes the next OnInitialized jump straight to the finish view.
        var patch = new JsonObject
        {
            ["Me"] = me,
            ["Sync"] = new JsonObject { ["InitialDays"] = _days, ["IncludeDrafts"] = _drafts, ["IncludeArchive"] = _archive },
            ["Ollama"] = new JsonObject { ["ChatModel"] = _model },
            ["Setup"] = new JsonObject { ["Completed"] = true, ["CompletedAt"] = DateTime.Now },
        };
        await sp.GetRequiredService<UserSettingsStore>().MergeAsync(patch);
        // „Pomiń AI” z silnikiem lokalnym: model pobierze później usługa silnika (lista wstępnego ładowania).
        if (skipAi && sp.GetRequiredService<AiEngineService>() is { Provider: AiProvider.Local } engine) engine.WritePreload(_model, null);

        // Accounts are read once before any change, and every modification below works on this
        // list.
        var admin = sp.GetRequiredService<AdminService>();
        var accounts = await admin.AccountsAsync();
        await admin.SetNis2EnabledAsync(_nis2);

        if (_skipAccount)
        {
            // Skipping disables only enabled Outlook accounts; existing IMAP accounts are left as
            // they are.
            foreach (var a in accounts.Where(a => a.SourceType == MailSourceType.Outlook && a.Enabled))
            { a.Enabled = false; await admin.SaveAccountAsync(a); }
        }
        else if (_outlook?.Available == true)
        {
            // Reuses the first Outlook account or creates one; the address is the first selected
            // email.
            var existing = accounts.FirstOrDefault(a => a.SourceType == MailSourceType.Outlook)
                           ?? new MailAccount { SourceType = MailSourceType.Outlook, Enabled = true };
            existing.Name = "Outlook";
            existing.Address = emails.First();
            // A store name is recorded only when exactly one account is selected; with several it
            // stays null.
            existing.OutlookStore = _selected.Count == 1
                ? _outlook.Accounts.First(a => a.Smtp == emails[0]).StoreName
                : null;
            await admin.SaveAccountAsync(existing);
        }
        else
        {
            // IMAP path: every Outlook account is disabled, then the new IMAP account is saved
            // with the plain password passed alongside.
            foreach (var a in accounts.Where(a => a.SourceType == MailSourceType.Outlook)) { a.Enabled = false; await admin.SaveAccountAsync(a); }
            await admin.SaveAccountAsync(ImapAccount(), _imapPassword);
        }

        var audit = sp.GetRequiredService<AuditService>();
        await audit.LogAsync("setup.completed", detail: $"konta: {(emails.Count == 0 ? "pominięto" : string.Join(", ", emails))}; NIS2: {(_nis2 ? "tak" : "nie")}; model: {(skipAi ? "brak" : _model)}; historia: {HistoryLabel}");

        // StateHasChanged renders the done card before the browser starts waiting and the process
        // restarts.
        _step = Titles.Length; // show "done" card before the service goes down
        StateHasChanged();
        // The aiw.waitForRestart helper is given "/" before Lifecycle.Restart runs.
        await JS.InvokeVoidAsync("aiw.waitForRestart", "/");
        Lifecycle.Restart();
    }

    /// <summary>
    /// Stops engine polling once the component is gone; no-op if the timer was never created.
    /// </summary>
    public void Dispose() => _engineTimer?.Dispose();
}
