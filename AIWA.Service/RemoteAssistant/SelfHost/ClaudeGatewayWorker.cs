/*
 * Runs an HTTP gateway as a background service. Chat requests for models that
 * ClaudeChat.IsClaudeModel accepts are answered through ClaudeChat, and every other request is
 * forwarded unchanged to the local engine at OllamaListen. A middleware wraps every request and
 * appends one aligned access line to gateway.log once the response has completed. /api/tags merges
 * the engine's model list with ClaudeChat.Models, but only while the Claude configuration is
 * enabled and has a key. The static HttpClient and the log lock are shared by all concurrent
 * requests.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using AiWorker.Core;
using AiWorker.Core.Ai;

namespace RemoteAssistant.SelfHost;

/// <summary>
/// Serwis wystawiający bramkę na adresie EngineSettings.Listen: modele <c>claude*</c>
/// → Anthropic API, reszta → proxy do lokalnego silnika (OllamaListen). Każde zapytanie zapisuje
/// w logs\gateway.log wierszem Gin jak silnik, bo silnik widzi za bramką tylko 127.0.0.1.
/// </summary>
internal sealed class ClaudeGatewayWorker(ILogger<ClaudeGatewayWorker> log) : BackgroundService
{
    public const string LogFile = "gateway.log";

    /// <summary>
    /// The infinite timeout keeps long streamed generations from being cut off. Cancellation comes
    /// only from each request's RequestAborted token.
    /// </summary>
    private static readonly HttpClient Upstream = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Serialises appends from concurrent requests so that log lines never interleave inside the
    /// file.
    /// </summary>
    private static readonly object LogLock = new();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var s = EngineSettings.Load();
        var internalBase = "http://" + s.OllamaListen + "/";

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://" + s.Listen.Replace("0.0.0.0", "*"));
        var app = builder.Build();
        Directory.CreateDirectory(Paths.Logs);

        // Dziennik dostępu (konsola serwera czyta z niego stanowiska): czas, status, czas trwania, adres klienta, metoda i ścieżka.
        app.Use((ctx, next) =>
        {
            var start = Stopwatch.GetTimestamp();
            // OnCompleted fires after the response is sent, so the status is final. For streamed
            // chats, the elapsed time covers the whole stream.
            ctx.Response.OnCompleted(() =>
            {
                var ip = ctx.Connection.RemoteIpAddress;
                var line = string.Create(CultureInfo.InvariantCulture,
                    $"[GIN] {DateTime.Now:yyyy/MM/dd - HH:mm:ss} | {ctx.Response.StatusCode,3} | {Stopwatch.GetElapsedTime(start).TotalMilliseconds,11:0.######}ms | {(ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip),15} | {ctx.Request.Method,-7}  \"{ctx.Request.Path}\"\n");
                lock (LogLock) File.AppendAllText(Path.Combine(Paths.Logs, LogFile), line);
                return Task.CompletedTask;
            });
            return next(ctx);
        });

        // /api/tags: modele silnika lokalnego + modele Claude.
        app.MapGet("/api/tags", async (HttpContext ctx) =>
        {
            JsonObject tags;
            try { tags = JsonNode.Parse(await Upstream.GetStringAsync(internalBase + "api/tags", ctx.RequestAborted))?.AsObject()
                         ?? new JsonObject(); }
            catch (HttpRequestException) { tags = new JsonObject { ["models"] = new JsonArray() }; } // silnik offline
            var models = tags["models"] as JsonArray ?? new JsonArray();
            // The config file is reloaded on every call, so enabling Claude or adding a key takes
            // effect without a restart.
            if (Claude() is not null)
                foreach (var (id, _) in ClaudeChat.Models)
                    models.Add(new JsonObject
                    {
                        ["name"] = id, ["model"] = id, ["size"] = 0,
                        ["details"] = new JsonObject { ["family"] = "claude", ["parameter_size"] = "Claude (API Anthropic)" },
                    });
            tags["models"] = models;
            return Results.Text(tags.ToJsonString(), "application/json");
        });

        app.MapPost("/api/chat", async ctx =>
        {
            // The whole body is read as text so the model can be inspected. For non-Claude models,
            // the same text is forwarded byte for byte.
            var bodyText = await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted);
            var req = JsonNode.Parse(bodyText)?.AsObject();
            var model = req?["model"]?.GetValue<string>();
            if (!ClaudeChat.IsClaudeModel(model)) { await ProxyAsync(ctx, internalBase, bodyText); return; }
            await ClaudeChatAsync(ctx, req!, model!);
        });

        app.Map("/{**path}", async ctx =>
        {
            string? body = null;
            // A body is read only when one is announced. Body-less GETs therefore pass null, and
            // the proxied request gets no Content.
            if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
                body = await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted);
            await ProxyAsync(ctx, internalBase, body);
        });

        log.LogInformation("Bramka Claude na {Listen} (silnik lokalny: {Internal})", s.Listen, s.OllamaListen);
        // Stops the server when the host cancels the service.
        await app.RunAsync(ct);
    }

    /// <summary>Konfiguracja Claude — null przy braku klucza/wyłączeniu.</summary>
    private static ClaudeMachineConfig? Claude()
    {
        var c = ClaudeConfigFile.Load(Paths.DataRoot);
        // Requires both Enabled and a non-empty key. Any other state reports Claude as
        // unconfigured.
        return c is { Enabled: true, ApiKey.Length: > 0 } ? c : null;
    }

    /// <summary>/api/chat dla modeli claude*: → Anthropic, strumień NDJSON jak Ollama.</summary>
    private async Task ClaudeChatAsync(HttpContext ctx, JsonObject req, string model)
    {
        var cfg = Claude();
        if (cfg is null)
        {
            ctx.Response.StatusCode = 503;
            await ctx.Response.WriteAsJsonAsync(new { error = "Claude nie jest skonfigurowany na Serwerze AI (brak klucza API)." }, ctx.RequestAborted);
            return;
        }
        // Each message is reduced to role and text. A missing role defaults to "user" and missing
        // content to "".
        var messages = (req["messages"] as JsonArray ?? [])
            .Select(m => (role: m?["role"]?.GetValue<string>() ?? "user", text: m?["content"]?.GetValue<string>() ?? ""))
            .ToList();
        // An object format is passed on as its JSON schema text. The string "json" becomes a
        // generic object schema, and any other value means no format.
        var format = req["format"] is JsonObject fo ? fo.ToJsonString()
            : req["format"] is JsonValue fv && fv.TryGetValue(out string? fs) && fs == "json" ? "{\"type\":\"object\"}" : null;
        // Streaming defaults to true when the request omits "stream".
        var stream = req["stream"]?.GetValue<bool>() ?? true;
        var chat = new ClaudeChat(cfg.ApiKey, model);

        try
        {
            // Structured output goes only through CompleteAsync. So a streamed request with a
            // format gets a single NDJSON line with done set to true.
            if (stream && format == null)
            {
                ctx.Response.ContentType = "application/x-ndjson";
                await foreach (var delta in chat.StreamAsync(null, messages, ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync(Line(model, delta, false) + "\n", ctx.RequestAborted);
                    // Flushing after each delta lets the client see text as it arrives, not only
                    // when the response ends.
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
                // An empty line with done set to true ends the stream, as the Ollama protocol
                // expects.
                await ctx.Response.WriteAsync(Line(model, "", true) + "\n", ctx.RequestAborted);
            }
            else
            {
                var text = await chat.CompleteAsync(null, messages, format, ctx.RequestAborted);
                ctx.Response.ContentType = stream ? "application/x-ndjson" : "application/json";
                await ctx.Response.WriteAsync(Line(model, text, true) + (stream ? "\n" : ""), ctx.RequestAborted);
            }
        }
        catch (HttpRequestException ex)
        {
            log.LogWarning("Claude ({Model}): {Error}", model, ex.Message);
            // Once streaming has begun, the headers are already sent and the status cannot change.
            // In that case the error JSON is appended after the partial output.
            if (!ctx.Response.HasStarted)
                ctx.Response.StatusCode = 502;
            await ctx.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new { error = ex.Message }), ctx.RequestAborted);
        }
    }

    /// <summary>Kształt odpowiedzi Ollamy /api/chat (pojedynczy chunk strumienia NDJSON).</summary>
    private static string Line(string model, string content, bool done) =>
        new JsonObject
        {
            ["model"] = model,
            ["created_at"] = DateTime.UtcNow.ToString("O"),
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
            ["done"] = done,
        }.ToJsonString();

    private static async Task ProxyAsync(HttpContext ctx, string internalBase, string? body)
    {
        using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.Method),
            internalBase + ctx.Request.Path.Value!.TrimStart('/') + ctx.Request.QueryString);
        if (body != null)
            req.Content = new StringContent(body, Encoding.UTF8,
                ctx.Request.ContentType?.Split(';')[0] ?? "application/json");

        HttpResponseMessage resp;
        // ResponseHeadersRead returns as soon as the headers arrive, so the engine's body can be
        // relayed while it is still being produced.
        try { resp = await Upstream.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted); }
        catch (HttpRequestException ex)
        {
            ctx.Response.StatusCode = 502;
            await ctx.Response.WriteAsJsonAsync(new { error = "Lokalny silnik AI niedostępny: " + ex.Message }, ctx.RequestAborted);
            return;
        }
        using (resp)
        {
            // Only the status and content type are copied from the engine's response. Other
            // headers are not forwarded.
            ctx.Response.StatusCode = (int)resp.StatusCode;
            if (resp.Content.Headers.ContentType is { } ct)
                ctx.Response.ContentType = ct.ToString();
            await using var src = await resp.Content.ReadAsStreamAsync(ctx.RequestAborted);
            var buffer = new byte[16 * 1024];
            int n;
            // Copies the body in 16 KiB chunks and flushes each one, so streamed NDJSON from the
            // engine reaches the client progressively.
            while ((n = await src.ReadAsync(buffer, ctx.RequestAborted)) > 0)
            {
                await ctx.Response.Body.WriteAsync(buffer.AsMemory(0, n), ctx.RequestAborted);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            }
        }
    }
}
