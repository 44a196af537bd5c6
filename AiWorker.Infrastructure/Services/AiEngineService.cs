/*
 * Chooses and configures the worker's AI backend: an Ollama-style HTTP server reached by endpoint,
 * or Claude through an API key. Save methods merge JSON into the user settings store and write an
 * audit entry, while Provider and the key helpers read the bound options. The static helpers
 * probe, normalize and pull models against any endpoint, each using its own short-lived
 * HttpClient, but deletion and the preload list act only on the local engine. WritePreload keeps
 * requests\models.json in step with engine saves and model deletions. The two records at the end
 * hold the counters and hidden entries of a duplicate-cleanup pass.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Ai;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Security;
using AiWorker.Infrastructure.Setup;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Adaptacyjny silnik AI z dwoma backendami zapisywanymi w ustawieniach użytkownika:
/// serwer Ollama (lokalny lub zdalny) oraz Claude API.
/// </summary>
/// <param name="options">Bieżące opcje.</param>
/// <param name="store">Magazyn ustawień użytkownika.</param>
/// <param name="audit">Audyt.</param>
public sealed class AiEngineService(
    IOptions<AiWorkerOptions> options,
    UserSettingsStore store,
    AuditService audit)
{
    /// <summary>Adres lokalnego silnika AI.</summary>
    public const string LocalEndpoint = "http://127.0.0.1:11434";

    /// <summary>Bieżące opcje.</summary>
    public AiWorkerOptions Current => options.Value;

    /// <summary>Wykryty bieżący dostawca.</summary>
    public AiProvider Provider
    {
        get
        {
            // Claude wins whenever it is enabled, whatever the Ollama endpoint says.
            if (options.Value.Claude.Enabled)
            {
                return AiProvider.Claude;
            }

            return Uri.TryCreate(options.Value.Ollama.Endpoint, UriKind.Absolute, out var uri)
                   && (uri.IsLoopback || uri.Host == "localhost")
                ? AiProvider.Local
                : AiProvider.Remote;
        }
    }

    /// <summary>Zbiorcza sonda silnika AI: wersja + lista modeli (czatowe przed osadzeniami).</summary>
    public static async Task<EngineProbe> ProbeAsync(string endpoint, CancellationToken ct)
    {
        try
        {
            // The trailing slash makes the relative paths "api/version" and "api/tags" append to
            // the base address instead of replacing its last segment. Each request is limited to
            // six seconds.
            using var api = new HttpClient { BaseAddress = new Uri(Normalize(endpoint) + "/"), Timeout = TimeSpan.FromSeconds(6) };
            var vj = await api.GetFromJsonAsync<JsonObject>("api/version", ct);
            var version = vj?["version"]?.GetValue<string>();
            var listing = await api.GetFromJsonAsync<JsonObject>("api/tags", ct);
            // Entries without a name are dropped. Because false sorts before true, chat models
            // come before embedding models, then by name. A missing "models" array yields an empty
            // list.
            var models = listing?["models"]?.AsArray()
                .Select(m => new EngineModel(
                    m?["name"]?.GetValue<string>() ?? "",
                    m?["size"]?.GetValue<long>() ?? 0,
                    m?["details"]?["parameter_size"]?.GetValue<string>()))
                .Where(m => m.Name.Length > 0)
                .OrderBy(m => m.IsEmbedding)
                .ThenBy(m => m.Name)
                .ToList() ?? [];
            return new EngineProbe(true, version, models, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or System.Text.Json.JsonException)
        {
            // Only these four exception kinds become a failed probe carrying the message. Any
            // other exception propagates to the caller. An empty endpoint fails inside Normalize
            // with UriFormatException and is reported here.
            return new EngineProbe(false, null, Array.Empty<EngineModel>(), e.Message);
        }
    }

    /// <summary>Adres uprawniony: sam host(:port) → http://host:11434 (domyślny port silnika).</summary>
    public static string Normalize(string endpoint)
    {
        var s = endpoint.Trim().TrimEnd('/');
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            s = "http://" + s;
        }

        var uri = new Uri(s);
        // IsDefaultPort alone cannot tell a missing port from an explicit default one, so the text
        // after "//" is also checked for a colon.
        if (uri.IsDefaultPort && !s[(s.IndexOf("//", StringComparison.Ordinal) + 2)..].Contains(':'))
        {
            return uri.Scheme + "://" + uri.Host + ":11434";
        }

        return uri.Scheme + "://" + uri.Authority;
    }

    /// <summary>Pobiera model, raportując postęp ze strumienia odpowiedzi.</summary>
    public static async Task PullAsync(string endpoint, string model, IProgress<PullProgress> progress, CancellationToken ct)
    {
        // There is no client timeout, so a long download is stopped only through the cancellation
        // token.
        using var http = new HttpClient { BaseAddress = new Uri(Normalize(endpoint) + "/"), Timeout = Timeout.InfiniteTimeSpan };
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/pull")
        {
            Content = new StringContent(
                new JsonObject { ["model"] = model, ["stream"] = true }.ToJsonString(),
                Encoding.UTF8, "application/json"),
        };
        // Reading only the headers first lets progress lines be handled as they arrive instead of
        // after the whole body is buffered.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Silnik AI {code}: {body}");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // The body is newline-delimited JSON with one object per line. Missing status, completed
        // or total fields are reported as an empty string or zero.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
            {
                continue;
            }

            var obj = JsonNode.Parse(line);
            // An error object inside the stream aborts the pull even though the HTTP status was
            // successful.
            if (obj?["error"]?.GetValue<string>() is { } err)
            {
                throw new HttpRequestException(err);
            }

            progress.Report(new PullProgress(obj?["status"]?.GetValue<string>() ?? "",
                obj?["completed"]?.GetValue<long>() ?? 0,
                obj?["total"]?.GetValue<long>() ?? 0));
        }
    }

    /// <summary>Usuwa model z lokalnego silnika i zdejmuje go z listy wstępnego ładowania.</summary>
    public async Task DeleteLocalModelAsync(string model, CancellationToken ct)
    {
        // Deletion always targets the local engine, even when a remote endpoint is configured.
        using var http = new HttpClient { BaseAddress = new Uri(LocalEndpoint + "/"), Timeout = TimeSpan.FromSeconds(60) };
        using var req = new HttpRequestMessage(HttpMethod.Delete, "api/delete")
        {
            Content = new StringContent(
                new JsonObject { ["model"] = model }.ToJsonString(),
                Encoding.UTF8, "application/json"),
        };
        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Nie udało się usunąć {model}: {err}");
        }

        // The preload list changes only after the engine confirms the deletion, because a failed
        // response throws above.
        WritePreload(null, model);
        await audit.LogAsync("ai.model-delete", null, null, model, ct);
    }

    /// <summary>Zapis silnika (lokalny lub zdalny serwer AI).</summary>
    public async Task SaveEngineAsync(string? remoteEndpoint, string chatModel, CancellationToken ct)
    {
        var endpoint = string.IsNullOrWhiteSpace(remoteEndpoint) ? LocalEndpoint : Normalize(remoteEndpoint);
        // Saving an engine also disables Claude, so Provider falls back to classifying the
        // endpoint.
        await store.MergeAsync(new JsonObject
        {
            ["Ollama"] = new JsonObject { ["Endpoint"] = endpoint, ["ChatModel"] = chatModel },
            ["Claude"] = new JsonObject { ["Enabled"] = false },
        }, ct);
        // Only the local engine reads the preload list, so a remote save leaves it unchanged.
        if (endpoint == LocalEndpoint)
        {
            WritePreload(chatModel, null);
        }

        var mode = endpoint == LocalEndpoint ? "silnik lokalny" : "Serwer AI " + endpoint;
        await audit.LogAsync("ai.engine", null, null, $"{mode}, model {chatModel}", ct);
    }

    /// <summary>Zapis konfiguracji Claude API (adaptacyjny silnik, backend „zewn.”).</summary>
    public async Task SaveClaudeAsync(string? apiKey, string model, CancellationToken ct)
    {
        // A blank key leaves ProtectedApiKey out of the merged object. The key is stored in
        // protected form, and the audit text only notes that a new key was set.
        var claude = new JsonObject { ["Enabled"] = true, ["Model"] = model };
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            claude["ProtectedApiKey"] = SecretProtector.Protect(apiKey.Trim());
        }

        await store.MergeAsync(new JsonObject { ["Claude"] = claude }, ct);
        await audit.LogAsync("ai.engine", null, null,
            "Claude (API Anthropic), model " + model + (string.IsNullOrWhiteSpace(apiKey) ? "" : ", nowy klucz API"), ct);
    }

    /// <summary>Zamaskowany bieżący klucz Claude lub null, gdy nie ustawiony.</summary>
    public string? SavedClaudeKeyMasked =>
        ClaudeLlmClient.ResolveApiKey(options.Value.Claude) is { } key
            ? ClaudeConfigFile.Mask(key) : null;

    /// <summary>Testuje klucz Claude. Pusty klucz = użyj zapisanego.</summary>
    public async Task<(bool Ok, string Message)> TestClaudeAsync(string apiKey, string model, CancellationToken ct)
    {
        // A blank apiKey means the saved key is tested. If neither exists, the user is asked to
        // enter one.
        var key = string.IsNullOrWhiteSpace(apiKey) ? ClaudeLlmClient.ResolveApiKey(options.Value.Claude) : apiKey.Trim();
        if (string.IsNullOrEmpty(key))
        {
            return (false, "Wpisz klucz API (console.anthropic.com → API Keys).");
        }

        return await new ClaudeChat(key, model, null).TestAsync(ct);
    }

    /// <summary>Lista modeli do wstępnego pobrania przez usługę silnika (requests\models.json).</summary>
    public void WritePreload(string? chatModel, string? removed)
    {
        try
        {
            // When the requests directory is missing, nothing is written and the directory is
            // never created.
            var dir = Path.Combine(ClaudeLlmClient.MachineDataRoot, "requests");
            // If the requests directory is missing, nothing is written, and the directory is never
            // created. I/O, access and malformed-file errors are swallowed, so a preload update never
            // fails the caller's operation.
            if (!Directory.Exists(dir))
            {
                return;
            }

            var file = Path.Combine(dir, "models.json");
            // An existing file supplies its preload entries, skipping non-string and empty ones.
            // With no file, the list starts from the configured chat model plus bge-m3. Malformed
            // JSON throws JsonException, which is swallowed, so nothing is written.
            List<string> wanted = File.Exists(file)
                ? (JsonNode.Parse(File.ReadAllText(file))?["preload"]?.AsArray()
                    .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(n => n.Length > 0).ToList() ?? [])
                : [options.Value.Ollama.ChatModel, "bge-m3"];
            if (chatModel is not null)
            {
                // A new chat model replaces the whole list rather than being added to it.
                wanted = [chatModel, "bge-m3"];
            }

            // Usunięcie nie może przywrócić modelu, który właśnie usunięto.
            if (removed is not null)
            {
                // Removing "llama3" also removes "llama3:latest", since the engine may list the
                // model either way.
                wanted.RemoveAll(m => m == removed || m == removed + ":latest");
            }

            if (wanted.Count == 0)
            {
                // The written list is never empty. bge-m3 is the fallback.
                wanted.Add("bge-m3");
            }

            // Distinct collapses repeats. For example, chatModel "bge-m3" produces ["bge-m3"]
            // rather than two entries.
            File.WriteAllText(file,
                new JsonObject { ["preload"] = new JsonArray(wanted.Distinct().Select(m => (JsonNode?)m).ToArray()) }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { }
    }
}
/// <summary>Rekord pojedynczego ukrytego duplikatu (rejestr audytowy).</summary>
public sealed record DedupHidden(
    string Key, string Title, DateTime Start, bool AllDay, string Source,
    string KeptKey, string KeptTitle, string Reason);

/// <summary>Wynik sprzątania duplikatów.</summary>
public sealed class DedupResult
{
    /// <summary>Ile duplikatów zaklasyfikowano deterministycznie.</summary>
    public int Checked { get; init; }

    /// <summary>Pary zapytane silnikowi AI.</summary>
    public int AiQuestions { get; init; }

    /// <summary>Pary spoza zakresu AI, zostawione do decyzji sprzątarki.</summary>
    public int AiPending { get; init; }

    /// <summary>Czy silnik AI był dostępny w trakcie przebiegu.</summary>
    public bool AiAvailable { get; init; }

    /// <summary>Ukryte duplikaty (rejestr audytowy ze źródłem klasyfikacji).</summary>
    public List<DedupHidden> Hidden { get; } = [];
}
