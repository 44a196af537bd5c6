/*
 * Code-behind of the administrator settings page: its private fields hold the state that the page
 * markup binds to and shows. LoadAsync fills the lists from the admin, engine, rule, sender-trust
 * and calendar-dedup services. Most actions go through Run or RunResult, which set _busy, clear
 * _restart, store _msg and _ok and reload only after success. Model probing, Outlook discovery and
 * folder listing call their service directly and skip the reload. Pull streams its progress into
 * _pull under its own cancellation source, which Dispose cancels if the page closes during a
 * download.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Workers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace AiWorker.Web.Components.Pages;

/// <summary>
/// Ustawienia administratora. Każda akcja woła swoją usługę w nowym zakresie, pokazuje jej wynik
/// (albo komunikat błędu usługi) i wczytuje stronę na nowo. Zmiany silnika AI trafiają do
/// usersettings.json i działają po ponownym uruchomieniu.
/// </summary>
public partial class Settings : PageBase
{
    /// <summary>
    /// Read only in OnInitializedAsync, to seed the engine and Claude fields.
    /// </summary>
    [Inject] private IOptions<AiWorkerOptions> Opts { get; set; } = default!;
    /// <summary>
    /// Handed to RequeueFailedAsync so that requeued messages go to this analysis queue.
    /// </summary>
    [Inject] private AnalysisQueue Queue { get; set; } = default!;
    /// <summary>
    /// Used only by Restart.
    /// </summary>
    [Inject] private AppLifecycle Lifecycle { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// _ok tells whether _msg is a success or an error message.
    /// </summary>
    private string? _msg;
    /// <summary>
    /// _restart becomes true only after SaveEngine or SaveClaude succeeds, and Run, RunResult and
    /// Pull reset it to false.
    /// </summary>
    private bool _ok, _busy, _restart;

    // konta
    private List<MailAccount> _accounts = [];
    /// <summary>
    /// Form model for a new IMAP account; it is replaced with a fresh one only after a save
    /// succeeds.
    /// </summary>
    private MailAccount _imap = NewImap();
    private string _imapPassword = "";
    /// <summary>
    /// Set by AskDelete together with _deleteCount and cleared once DeleteAccount succeeds.
    /// </summary>
    private long? _deleteId;
    private int _deleteCount;
    /// <summary>
    /// Account whose folder picker is open; null means the picker is closed.
    /// </summary>
    private MailAccount? _foldersFor;
    private IReadOnlyList<ImapFolderInfo> _folders = [];
    /// <summary>
    /// Folder names ticked in the picker and saved by SaveFolders.
    /// </summary>
    private HashSet<string> _folderSel = [];
    /// <summary>
    /// Result of the last DiscoverOutlook call.
    /// </summary>
    private OutlookDiscovery? _outlook;

    // silnik AI
    private string _endpoint = "", _chatModel = "", _pullModel = "", _claudeKey = "", _claudeModel = "";
    /// <summary>
    /// Masked form of the key the service already holds; _claudeKey is only the newly typed one.
    /// </summary>
    private string? _claudeKeyMasked;
    private AiProvider _provider;
    /// <summary>
    /// Refreshed by Probe, after a successful pull and after a successful model delete.
    /// </summary>
    private EngineProbe? _probe;
    /// <summary>
    /// Non-null only while Pull runs.
    /// </summary>
    private PullProgress? _pull;
    /// <summary>
    /// Exists only during a pull; Pull's finally disposes it and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _pullCts;

    // pozostałe sekcje
    private List<Contact> _contacts = [];
    private List<KeywordRule> _keywords = [];
    private string _kwPattern = "";
    /// <summary>
    /// Weight offered for a new keyword; it is not reset after AddKeyword.
    /// </summary>
    private int _kwWeight = 5;
    private List<AppUser> _users = [];
    private List<UserRule> _rules = [];
    private List<Contact> _trust = [];
    private IReadOnlyList<DedupHidden> _hidden = [];
    private bool _dedupAuto, _nis2, _includeHeuristic;
    /// <summary>
    /// Counts filled from AdminService.StatsAsync.
    /// </summary>
    private (int Messages, int Analyzed, int Chunks, int Indexed, int Failed) _stats;

    /// <summary>
    /// A new IMAP account starts on port 993 with SSL and the standard certificate mode.
    /// </summary>
    private static MailAccount NewImap() => new() { SourceType = MailSourceType.Imap, ImapPort = 993, UseSsl = true, CertificateMode = CertificateMode.Standard };

    /// <summary>Usuwać modele można tylko z silnika lokalnego (na nim działa DeleteLocalModelAsync).</summary>
    private bool IsLocal
    {
        // Example: a blank endpoint counts as local. An endpoint that normalizes to LocalEndpoint
        // also counts as local. An endpoint that makes Normalize throw UriFormatException counts
        // as not local.
        get
        {
            // The check is wrapped in try/catch because Normalize can throw UriFormatException.
            try { return string.IsNullOrWhiteSpace(_endpoint) || AiEngineService.Normalize(_endpoint) == AiEngineService.LocalEndpoint; }
            catch (UriFormatException) { return false; }
        }
    }

    /// <summary>
    /// Any provider other than Claude or Remote is shown as the local engine.
    /// </summary>
    private string ProviderLabel => _provider switch
    {
        AiProvider.Claude => "Claude (API Anthropic)",
        AiProvider.Remote => "zdalny serwer AI",
        _ => "silnik lokalny",
    };

    /// <summary>
    /// The engine fields are seeded from configuration here, not in LoadAsync, so a reload does not
    /// overwrite what the user typed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var o = Opts.Value;
        // The local endpoint is shown as an empty field; EngineEndpoint maps the empty value back
        // to LocalEndpoint.
        _endpoint = o.Ollama.Endpoint == AiEngineService.LocalEndpoint ? "" : o.Ollama.Endpoint;
        _chatModel = o.Ollama.ChatModel;
        _claudeModel = o.Claude.Model;
        await base.OnInitializedAsync();
    }

    protected override async Task LoadAsync()
    {
        // Every load uses CancellationToken.None.
        var none = CancellationToken.None;
        // These six reads run one after another on the same AdminService instance.
        await Use<AdminService>(async a =>
        {
            _accounts = await a.AccountsAsync(none);
            _contacts = await a.TopContactsAsync(50, none);
            _keywords = await a.KeywordsAsync(none);
            _users = await a.UsersAsync(none);
            _stats = await a.StatsAsync(none);
            _nis2 = await a.IsNis2EnabledAsync(none);
        });
        // Only synchronous properties are read here, so the lambda returns a completed task.
        await Use<AiEngineService>(e =>
        {
            _provider = e.Provider;
            _claudeKeyMasked = e.SavedClaudeKeyMasked;
            return Task.CompletedTask;
        });
        // This overload of Use returns the lambda's result to the page.
        _rules = await Use<UserRuleService, List<UserRule>>(r => r.ListAsync(none));
        _trust = await Use<SenderTrustService, List<Contact>>(s => s.ListAsync(none));
        await Use<CalendarDedupService>(async d =>
        {
            _dedupAuto = await d.IsAutoEnabledAsync(none);
            _hidden = await d.GetHiddenAsync(none);
        });
    }

    /// <summary>Wykonuje akcję, pokazuje jej wynik albo komunikat błędu usługi i odświeża dane.</summary>
    private async Task Run(Func<Task<string>> action, bool ok = true)
    {
        // If the action throws, _ok is false and _msg holds the exception message. No reload
        // happens then, so the page keeps its current data.
        _busy = true;
        _restart = false;
        try
        {
            _msg = await action();
            // Every call of Run shown here leaves ok at its default of true.
            _ok = ok;
            // The reload runs only after the action succeeds.
            await ReloadAsync();
        }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Akcja z wynikiem (Ok, komunikat), np. test połączenia.</summary>
    private async Task RunResult(Func<Task<(bool Ok, string Message)>> action)
    {
        // Unlike Run, the service reports failure through the tuple rather than an exception. The
        // page still reloads then and shows the message as an error.
        _busy = true;
        _restart = false;
        try
        {
            (_ok, _msg) = await action();
            await ReloadAsync();
        }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally { _busy = false; }
    }

    // ---------------------------------------------------------------- konta

    private Task TestAccount(MailAccount a) =>
        RunResult(() => Use<AdminService, (bool, string)>(s => s.TestAccountAsync(a.Id, CancellationToken.None)));

    /// <summary>
    /// The list item itself is changed and then saved, with null passed as the password argument.
    /// </summary>
    private Task SetEnabled(MailAccount a, bool enabled) => Run(async () =>
    {
        a.Enabled = enabled;
        await Use<AdminService>(s => s.SaveAccountAsync(a, null, CancellationToken.None));
        return $"✓ Konto {a.Name}: {(enabled ? "włączone" : "wyłączone")}.";
    });

    private async Task AddImap()
    {
        var input = _imap;
        // A blank user name or display name falls back to the trimmed address.
        if (string.IsNullOrWhiteSpace(input.Username)) input.Username = input.Address.Trim();
        if (string.IsNullOrWhiteSpace(input.Name)) input.Name = input.Address.Trim();
        // The form values are captured first because the lambda replaces _imap before it builds
        // its message.
        var password = _imapPassword;
        await Run(async () =>
        {
            await Use<AdminService>(s => s.SaveAccountAsync(input, password, CancellationToken.None));
            // The form is cleared only after the save succeeds; on an error the typed values and
            // the password stay.
            _imap = NewImap();
            _imapPassword = "";
            return $"✓ Dodano konto {input.Name}. Sprawdź połączenie przyciskiem „Test”.";
        });
    }

    /// <summary>
    /// This does not go through Run, so there is no reload and _msg stays unchanged on success.
    /// </summary>
    private async Task DiscoverOutlook()
    {
        _busy = true;
        try { _outlook = await Use<OutlookComConnector, OutlookDiscovery>(o => o.DiscoverAsync()); }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally { _busy = false; }
    }

    private Task AddOutlook(OutlookAccountInfo info) => Run(async () =>
    {
        var a = await Use<AdminService, MailAccount>(s => s.AddOutlookAccountAsync(info, CancellationToken.None));
        return $"✓ Dodano konto {a.Name} ({a.Address}).";
    });

    private async Task AskDelete(MailAccount a)
    {
        // The message count is fetched first so that the confirmation can show how many messages
        // would go with the account.
        _deleteCount = await Use<AdminService, int>(s => s.CountAccountMessagesAsync(a.Id, CancellationToken.None));
        _deleteId = a.Id;
    }

    private Task DeleteAccount(MailAccount a) => Run(async () =>
    {
        // n is the message count that DeleteAccountAsync returns.
        var n = await Use<AdminService, int>(s => s.DeleteAccountAsync(a.Id, CancellationToken.None));
        _deleteId = null;
        return $"✓ Usunięto konto {a.Name} i {n} wiadomości.";
    });

    private Task ResetPin(MailAccount a) => Run(async () =>
    {
        await Use<AdminService>(s => s.ResetCertificatePinAsync(a.Id, CancellationToken.None));
        return $"✓ {a.ImapHost}: zapomniano certyfikat – następne połączenie zapamięta nowy.";
    });

    private async Task LoadFolders(MailAccount a)
    {
        // _foldersFor is assigned last, so the picker opens only after both the folder list and
        // the saved selection have loaded.
        _busy = true;
        try
        {
            _folders = await Use<AdminService, IReadOnlyList<ImapFolderInfo>>(s => s.ListImapFoldersAsync(a.Id, CancellationToken.None));
            // The ticks start from the folders the account already has saved.
            _folderSel = a.GetImapFolders().ToHashSet();
            _foldersFor = a;
        }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally { _busy = false; }
    }

    private void ToggleFolder(string name, bool on)
    {
        if (on) _folderSel.Add(name); else _folderSel.Remove(name);
    }

    /// <summary>
    /// An empty selection is reported as the default folders.
    /// </summary>
    private Task SaveFolders() => Run(async () =>
    {
        var a = _foldersFor!;
        a.SetImapFolders(_folderSel);
        await Use<AdminService>(s => s.SaveAccountAsync(a, null, CancellationToken.None));
        // This closes the picker after a successful save.
        _foldersFor = null;
        return $"✓ Konto {a.Name}: zapisano foldery ({(_folderSel.Count == 0 ? "domyślne" : _folderSel.Count.ToString())}).";
    });

    // ---------------------------------------------------------------- silnik AI

    private string EngineEndpoint => string.IsNullOrWhiteSpace(_endpoint) ? AiEngineService.LocalEndpoint : _endpoint;

    /// <summary>
    /// The probe targets the endpoint as typed, not the saved one, and it does not reload the page.
    /// </summary>
    private async Task Probe()
    {
        _busy = true;
        try { _probe = await AiEngineService.ProbeAsync(EngineEndpoint, CancellationToken.None); }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally { _busy = false; }
    }

    private async Task Pull()
    {
        var model = _pullModel.Trim();
        // Each pull gets its own source. Pull does not set _busy; _pull being non-null marks the
        // running download.
        _pullCts = new CancellationTokenSource();
        // Placeholder progress with zero values until the server's first report.
        _pull = new PullProgress("łączę…", 0, 0);
        _restart = false;
        // Postęp przychodzi ze strumienia serwera; każdy krok odświeża pasek.
        var progress = new Progress<PullProgress>(p => _ = InvokeAsync(() => { _pull = p; StateHasChanged(); }));
        try
        {
            // After success the model field is cleared and the probe is repeated, so the model
            // list includes the new model.
            await AiEngineService.PullAsync(EngineEndpoint, model, progress, _pullCts.Token);
            _ok = true; _msg = $"✓ Pobrano model {model}.";
            _pullModel = "";
            _probe = await AiEngineService.ProbeAsync(EngineEndpoint, CancellationToken.None);
        }
        catch (OperationCanceledException) { _ok = false; _msg = "Pobieranie przerwane."; }
        catch (Exception ex) { _ok = false; _msg = ex.Message; }
        finally
        {
            // Whatever the outcome, the source is disposed and the progress state cleared, so
            // Dispose does not cancel a disposed source.
            _pullCts.Dispose();
            _pullCts = null;
            _pull = null;
        }
    }

    private async Task DeleteModel(string model)
    {
        await Run(async () =>
        {
            await Use<AiEngineService>(e => e.DeleteLocalModelAsync(model, CancellationToken.None));
            return $"✓ Usunięto model {model}.";
        });
        // The probe is repeated only when Run reported success.
        if (_ok) _probe = await AiEngineService.ProbeAsync(EngineEndpoint, CancellationToken.None);
    }

    private async Task SaveEngine()
    {
        // The raw endpoint is saved, so an empty value keeps meaning the local engine. It is
        // normalized only for the message.
        var (endpoint, model) = (_endpoint, _chatModel.Trim());
        await Run(async () =>
        {
            await Use<AiEngineService>(e => e.SaveEngineAsync(endpoint, model, CancellationToken.None));
            return $"✓ Zapisano: {(string.IsNullOrWhiteSpace(endpoint) ? "silnik lokalny" : AiEngineService.Normalize(endpoint))}, model {model}. Zmiana zadziała po ponownym uruchomieniu.";
        });
        // This is set after Run returns, because Run itself clears _restart at its start.
        _restart = _ok;
    }

    /// <summary>
    /// This tests the key and model as typed, not the saved ones.
    /// </summary>
    private Task TestClaude() =>
        RunResult(() => Use<AiEngineService, (bool, string)>(e => e.TestClaudeAsync(_claudeKey, _claudeModel.Trim(), CancellationToken.None)));

    private async Task SaveClaude()
    {
        var (key, model) = (_claudeKey, _claudeModel.Trim());
        await Run(async () =>
        {
            await Use<AiEngineService>(e => e.SaveClaudeAsync(key, model, CancellationToken.None));
            // The typed key is cleared after the save; the saved key then appears only in masked
            // form.
            _claudeKey = "";
            return $"✓ Zapisano Claude, model {model}. Zmiana zadziała po ponownym uruchomieniu.";
        });
        _restart = _ok;
    }

    /// <summary>Jak kreator: przeglądarka czeka na powrót silnika, a ten kończy pracę kodem 3.</summary>
    private async Task Restart()
    {
        // This is awaited before the restart so the browser starts waiting while the circuit can
        // still reach it.
        await JS.InvokeVoidAsync("aiw.waitForRestart", "/ustawienia");
        Lifecycle.Restart();
    }

    // ---------------------------------------------------------------- kontakty, słowa, użytkownicy

    private Task SaveContact(Contact c) => Run(async () =>
    {
        // Only the VIP flag, weight and organization of the edited row are sent.
        await Use<AdminService>(s => s.SetContactAsync(c.Id, c.IsVip, c.ImportanceWeight, c.Organization, CancellationToken.None));
        return $"✓ Zapisano kontakt {c.Email}.";
    });

    private Task AddKeyword() => Run(async () =>
    {
        // The values are captured before the field is cleared, so the message shows the added
        // pattern.
        var (pattern, weight) = (_kwPattern, _kwWeight);
        await Use<AdminService>(s => s.AddKeywordAsync(pattern, weight, CancellationToken.None));
        _kwPattern = "";
        return $"✓ Dodano słowo „{pattern.Trim()}”.";
    });

    private Task DeleteKeyword(KeywordRule k) => Run(async () =>
    {
        await Use<AdminService>(s => s.DeleteKeywordAsync(k.Id, CancellationToken.None));
        return $"✓ Usunięto „{k.Pattern}”.";
    });

    private Task SaveUser(AppUser u) => Run(async () =>
    {
        await Use<AdminService>(s => s.SetUserAsync(u.Id, u.Role, u.IsActive, CancellationToken.None));
        // An inactive account gets a marker in the message.
        return $"✓ {u.WindowsAccount}: {Labels.Label(u.Role)}{(u.IsActive ? "" : ", nieaktywne")}.";
    });

    // ---------------------------------------------------------------- reguły, nadawcy

    private Task SetRuleEnabled(UserRule r, bool enabled) => Run(async () =>
    {
        await Use<UserRuleService>(s => s.SetEnabledAsync(r.Id, enabled, CancellationToken.None));
        return $"✓ Reguła #{r.Id} {(enabled ? "włączona" : "wyłączona")}.";
    });

    private Task DeleteRule(UserRule r) => Run(async () =>
    {
        await Use<UserRuleService>(s => s.DeleteAsync(r.Id, CancellationToken.None));
        return $"✓ Usunięto regułę #{r.Id}.";
    });

    private Task SetTrust(Contact c, int level) => Run(async () =>
    {
        // The sign of level chooses the result: above zero trusted, below zero blocked, zero no
        // decision. The result tells how many messages were corrected.
        var r = await Use<SenderTrustService, SenderTrustService.TrustResult>(s => s.SetForContactAsync(c.Id, level, CancellationToken.None));
        var what = level > 0 ? "zaufany" : level < 0 ? "zablokowany" : "bez decyzji";
        return $"✓ {r.Email}: {what}; poprawiono {r.Messages} wiadomości.";
    });

    // ---------------------------------------------------------------- kalendarz, analiza, NIS2

    private Task SetDedupAuto(ChangeEventArgs e) => Run(async () =>
    {
        // The checkbox change event carries its new state as a bool in Value.
        var on = (bool)e.Value!;
        await Use<CalendarDedupService>(d => d.SetAutoAsync(on, CancellationToken.None));
        return on ? "✓ Duplikaty będą ukrywane automatycznie." : "✓ Automatyczne ukrywanie duplikatów wyłączone.";
    });

    private Task Restore(string? key) => Run(async () =>
    {
        // n is the count returned by RestoreAsync for the given key.
        var n = await Use<CalendarDedupService, int>(d => d.RestoreAsync(key, CancellationToken.None));
        return $"✓ Przywrócono: {n}.";
    });

    private Task Requeue() => Run(async () =>
    {
        // The checkbox value is read before the service call starts.
        var heuristic = _includeHeuristic;
        var n = await Use<AdminService, int>(s => s.RequeueFailedAsync(Queue, heuristic, CancellationToken.None));
        return $"✓ Do ponownej analizy: {n} wiadomości.";
    });

    private Task SetNis2(ChangeEventArgs e) => Run(async () =>
    {
        var on = (bool)e.Value!;
        await Use<AdminService>(s => s.SetNis2EnabledAsync(on, CancellationToken.None));
        return on ? "✓ Moduł NIS2 włączony." : "✓ Moduł NIS2 wyłączony.";
    });

    public override void Dispose()
    {
        // Cancels a running pull, whose own finally then disposes the source.
        _pullCts?.Cancel();
        base.Dispose();
    }
}
