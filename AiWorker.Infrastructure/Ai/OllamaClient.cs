/*
 * Implements the model client over Ollama's HTTP API by building JSON request bodies, sending them
 * through SendAsync and checking each reply with EnsureOkAsync before reading it; the version
 * probe is the exception and calls the HttpClient directly. Streamed calls (chat streaming and
 * model pulls) go through NdjsonAsync, which reads headers first and yields one parsed object per
 * line. Whole-body calls (chat, embeddings, tags) read the full JSON reply. The only shared state
 * is the injected HttpClient and the Ollama options, which are read again on every request.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Ai;

/// <summary>
/// ILlmClient dla lokalnego (lub zdalnego) serwera Ollama przez jego HTTP API:
/// api/chat (czat, strumień NDJSON, format = schemat JSON), api/embed (wektory),
/// api/tags (modele), api/pull (pobieranie z postępem), api/version (dostępność).
/// Klient typowany: BaseAddress, Timeout i strażnik LocalOnlyHttpHandler ustawia DI.
/// Błędy HTTP i odpowiedzi z polem "error" → HttpRequestException (tego oczekują wywołujący).
/// </summary>
public sealed class OllamaClient : ILlmClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Ollama section captured once in the constructor; model names, temperature, context size and
    /// keep_alive for every request come from here.
    /// </summary>
    private readonly OllamaOptions _o;
    private readonly ILogger<OllamaClient> _log;

    public OllamaClient(HttpClient http, IOptions<AiWorkerOptions> options, ILogger<OllamaClient> log)
    {
        _http = http;
        _o = options.Value.Ollama;
        _log = log;
    }

    public string ChatModel => _o.ChatModel;
    public string EmbeddingModel => _o.EmbeddingModel;

    /// <summary>Krótka sonda api/version (2 s); nigdy nie rzuca — brak silnika = false.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        try
        {
            // Linking keeps the caller's cancellation in force while adding the 2 s cap.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(2));
            using var r = await _http.GetAsync("api/version", cts.Token);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Caller cancellation also lands here, so the probe reports false instead of throwing
            // OperationCanceledException.
            _log.LogDebug("Silnik AI niedostępny: {Error}", ex.Message);
            return false;
        }
    }

    public async Task<string> CompleteJsonAsync(string system, string user, string jsonSchema, CancellationToken ct)
    {
        // stream: false makes Ollama answer with a single object whose message.content ChatAsync
        // reads.
        var body = ChatBody([new("system", system), new("user", user)], stream: false);
        // Ollama przyjmuje schemat jako obiekt w polu "format" (structured outputs).
        body["format"] = JsonNode.Parse(jsonSchema);
        return await ChatAsync(body, ct);
    }

    public Task<string> CompleteAsync(IReadOnlyList<LlmMessage> messages, CancellationToken ct)
        => ChatAsync(ChatBody(messages, stream: false), ct);

    public async IAsyncEnumerable<string> StreamAsync(IReadOnlyList<LlmMessage> messages,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Ostatni obiekt ma "done": true.
        await foreach (var obj in NdjsonAsync("api/chat", ChatBody(messages, stream: true), ct))
        {
            // The final object can carry empty content, so only non-empty pieces are yielded.
            var piece = obj?["message"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(piece)) yield return piece;
            // Stopping here ends the enumeration, which disposes the request, response and reader
            // inside NdjsonAsync.
            if (obj?["done"]?.GetValue<bool>() == true) yield break;
        }
    }

    /// <summary>
    /// Index 0 is safe because EmbedBatchAsync throws unless exactly one vector comes back for the
    /// one text.
    /// </summary>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct)
        => (await EmbedBatchAsync([text], ct))[0];

    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct)
    {
        // An empty input returns at once without sending a request.
        if (texts.Count == 0) return [];
        var body = new JsonObject
        {
            ["model"] = EmbeddingModel,
            ["input"] = new JsonArray(texts.Select(t => (JsonNode?)t).ToArray()),
            ["keep_alive"] = _o.KeepAlive,
        };
        using var req = Post("api/embed", body);
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, ct);
        var node = await resp.Content.ReadFromJsonAsync<JsonObject>(ct);
        // A missing "embeddings" field gives an empty list, so the count check below throws; for
        // example, 3 texts and 2 vectors produce "zwrócił 2 wektorów dla 3 tekstów".
        var list = node?["embeddings"]?.AsArray()
            .Select(v => v!.AsArray().Select(x => x!.GetValue<float>()).ToArray())
            .ToList() ?? [];
        // Liczba wektorów musi odpowiadać liczbie tekstów — inaczej fragmenty dostałyby cudze wektory.
        if (list.Count != texts.Count)
            throw new HttpRequestException($"Silnik AI zwrócił {list.Count} wektorów dla {texts.Count} tekstów.");
        return list;
    }

    /// <summary>
    /// Entries whose name is missing or empty are dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
        => (await TagsAsync(ct)).Select(m => m?["name"]?.GetValue<string>() ?? "").Where(n => n.Length > 0).ToList();

    public async Task<IReadOnlyDictionary<string, string>> GetModelDigestsAsync(CancellationToken ct)
    {
        var result = new Dictionary<string, string>();
        foreach (var m in await TagsAsync(ct))
        {
            // Entries without a name are skipped and a missing digest is stored as ""; a repeated
            // name keeps the last digest.
            if (m?["name"]?.GetValue<string>() is { Length: > 0 } name)
                result[name] = m["digest"]?.GetValue<string>() ?? "";
        }
        return result;
    }

    /// <summary>Pobiera model; postęp z kolejnych linii NDJSON (status, completed, total).</summary>
    public async Task PullAsync(string model, IProgress<PullProgress> progress, CancellationToken ct)
    {
        // Each NDJSON line becomes one progress report, with missing fields reported as "" or 0;
        // an "error" line stops the pull with an exception thrown by NdjsonAsync.
        await foreach (var obj in NdjsonAsync("api/pull", new JsonObject { ["model"] = model, ["stream"] = true }, ct))
        {
            progress.Report(new PullProgress(obj?["status"]?.GetValue<string>() ?? "",
                obj?["completed"]?.GetValue<long>() ?? 0,
                obj?["total"]?.GetValue<long>() ?? 0));
        }
    }

    // ------------------------------------------------------------------ pomocnicze

    /// <summary>Strumień NDJSON: jedna linia = jeden obiekt JSON; pole "error" w strumieniu to błąd silnika.</summary>
    private async IAsyncEnumerable<JsonNode?> NdjsonAsync(string path, JsonNode body, [EnumeratorCancellation] CancellationToken ct)
    {
        using var req = Post(path, body);
        // ResponseHeadersRead: Timeout klienta obejmuje tylko nagłówki, nie wielogigabajtowe pobieranie.
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureOkAsync(resp, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // ReadLineAsync returns null at the end of the stream, which ends the loop.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0) continue;
            var obj = JsonNode.Parse(line);
            // An error can arrive after a 2xx status, in the middle of the stream, so each line is
            // checked before it is yielded.
            if (obj?["error"]?.GetValue<string>() is { } err) throw new HttpRequestException("Silnik AI: " + err);
            yield return obj;
        }
    }

    /// <summary>
    /// Temperature and num_ctx go into Ollama's "options" object, and keep_alive sits at the top
    /// level.
    /// </summary>
    private JsonObject ChatBody(IReadOnlyList<LlmMessage> messages, bool stream) => new()
    {
        ["model"] = ChatModel,
        ["messages"] = new JsonArray(messages
            .Select(m => (JsonNode?)new JsonObject { ["role"] = m.Role, ["content"] = m.Content }).ToArray()),
        ["stream"] = stream,
        ["options"] = new JsonObject { ["temperature"] = _o.Temperature, ["num_ctx"] = _o.ContextTokens },
        ["keep_alive"] = _o.KeepAlive,
    };

    private async Task<string> ChatAsync(JsonObject body, CancellationToken ct)
    {
        using var req = Post("api/chat", body);
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, ct);
        var node = await resp.Content.ReadFromJsonAsync<JsonObject>(ct);
        // A reply without message.content yields "" rather than an exception.
        return node?["message"]?["content"]?.GetValue<string>() ?? "";
    }

    private async Task<IEnumerable<JsonNode?>> TagsAsync(CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/tags");
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, ct);
        var node = await resp.Content.ReadFromJsonAsync<JsonObject>(ct);
        // A reply without a "models" array is treated as no models installed.
        return node?["models"]?.AsArray() ?? [];
    }

    /// <summary>Przekroczony czas odpowiedzi (Timeout klienta, nie anulowanie przez wywołującego)
    /// to też błąd HTTP — wywołujący łapią HttpRequestException i przechodzą na heurystykę.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, HttpCompletionOption option, CancellationToken ct)
    {
        try
        {
            return await _http.SendAsync(req, option, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The filter tells the two apart: a token that was not cancelled means
            // HttpClient.Timeout fired, so this becomes an HttpRequestException naming the timeout
            // (e.g. 100 s), while caller cancellation propagates unchanged.
            throw new HttpRequestException($"Silnik AI nie odpowiedział w ciągu {_http.Timeout.TotalSeconds:0} s.", ex);
        }
    }

    /// <summary>
    /// The body is serialized once into a UTF-8 application/json string.
    /// </summary>
    private static HttpRequestMessage Post(string path, JsonNode body) => new(HttpMethod.Post, path)
    {
        Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
    };

    /// <summary>Kod ≠ 2xx → HttpRequestException z opisem błędu silnika (pole "error" lub treść).</summary>
    private static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        // For an error status the body is read as text first, so it can still be shown when it is
        // not JSON.
        var text = await resp.Content.ReadAsStringAsync(ct);
        string? error = null;
        try { error = JsonNode.Parse(text)?["error"]?.GetValue<string>(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
        // For example, 404 with {"error":"model not found"} gives "Silnik AI 404: model not
        // found"; the status code is also kept on the exception.
        throw new HttpRequestException($"Silnik AI {(int)resp.StatusCode}: {error ?? text}", null, resp.StatusCode);
    }
}
