using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Ai;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Ai;

/// <summary>
/// ILlmClient dla silnika Claude (Anthropic API).
///
/// Czat idzie do api.anthropic.com (klucz API). EMBEDDINGI (wyszukiwarka/Q&amp;A) =
/// Ollama: Claude nie publikuje API embeddingów, więc wektory zostają lokalne.
/// Gdy Ollama pada, indeksowanie/wyszukiwarka padają jak zawsze — czat Claude działa dalej.
/// </summary>
public sealed class ClaudeLlmClient : ILlmClient
{
    private readonly OllamaClient _ollama;
    private readonly ClaudeOptions _o;
    private readonly ILogger<ClaudeLlmClient> _log;
    private ClaudeChat? _chat;

    public ClaudeLlmClient(OllamaClient ollama, IOptions<AiWorkerOptions> options, ILogger<ClaudeLlmClient> log)
    {
        _ollama = ollama;
        _log = log;
        _o = options.Value.Claude;
    }

    /// <summary>Katalog danych maszynowych (ProgramData) z plikiem konfiguracji Claude.</summary>
    public static string MachineDataRoot => Environment.GetEnvironmentVariable("AIWA_DATA_ROOT") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AIWorkplaceAssistant");

    /// <summary>Klucz Anthropic: najpierw zaszyfrowany klucz z ustawień (SecretProtector);
    /// gdy go brak albo nie da się go odszyfrować — plik konfiguracji maszynowej w ProgramData;
    /// brak obu → null (brak czatu).</summary>
    public static string? ResolveApiKey(ClaudeOptions o)
    {
        // The encrypted settings key takes priority; if it cannot be decrypted, the machine-wide
        // config file is tried instead of failing.
        if (!string.IsNullOrEmpty(o.ProtectedApiKey))
        {
            try { return SecretProtector.Unprotect(o.ProtectedApiKey); }
            catch (CryptographicException) { }
        }
        // With neither source available this returns null, and chat calls then throw
        // HttpRequestException with a hint to enter the key in settings.
        ClaudeMachineConfig? cfg = ClaudeConfigFile.Load(MachineDataRoot);
        return cfg?.ApiKey;
    }

    /// <summary>
    /// Created on first use, so a missing key fails only when a chat call runs, not at
    /// construction. The client is cached once built, so a key entered later is not picked up by
    /// this instance.
    /// </summary>
    private ClaudeChat Chat => _chat ??= new ClaudeChat(
        ResolveApiKey(_o) ?? throw new HttpRequestException("Claude: brak klucza API – wpisz go w Ustawieniach → Silnik i model AI."),
        _o.Model, _o.Effort);

    public string ChatModel => _o.Model;
    public string EmbeddingModel => _ollama.EmbeddingModel; // Ollama — patrz opis klasy

    /// <summary>
    /// Checks only that a key resolves, without contacting the API, so an invalid key still reports
    /// as available.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken ct)
        => Task.FromResult(!string.IsNullOrEmpty(ResolveApiKey(_o)));

    public Task<string> CompleteJsonAsync(string system, string user, string jsonSchema, CancellationToken ct)
        => Chat.CompleteAsync(system, new[] { ("user", user) }, jsonSchema, ct);

    public Task<string> CompleteAsync(IReadOnlyList<LlmMessage> messages, CancellationToken ct)
        => Chat.CompleteAsync(null, messages.Select(m => (m.Role, m.Content)).ToList(), null, ct);

    public async IAsyncEnumerable<string> StreamAsync(IReadOnlyList<LlmMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var delta in Chat.StreamAsync(null, messages.Select(m => (m.Role, m.Content)).ToList(), ct))
            yield return delta;
    }

    // embeddingi = Ollama — patrz opis klasy
    public Task<float[]> EmbedAsync(string text, CancellationToken ct) => _ollama.EmbedAsync(text, ct);
    public Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct)
        => _ollama.EmbedBatchAsync(texts, ct);

    /// <summary>natywne modele Claude + modele Ollama (embeddingi). GRACEFUL
    /// DEGRADATION: brak silnika embeddingów = lista zawiera tylko modele Claude.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        var models = ClaudeChat.Models.Select(m => m.Item1).ToList();
        // Only HTTP failures and cancellations from the local server are swallowed, so the list
        // then holds just the Claude models; other exceptions still propagate.
        try { models.AddRange(await _ollama.ListModelsAsync(ct)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { _log.LogDebug("Silnik embeddingów niedostępny: {E}", ex.Message); }
        return models;
    }

    /// <summary>
    /// Digests come only from the local server; Claude models have none.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> GetModelDigestsAsync(CancellationToken ct)
        => _ollama.GetModelDigestsAsync(ct);

    /// <summary>
    /// Claude models run remotely and need no download, so pulling them completes immediately;
    /// every other name goes to the local server.
    /// </summary>
    public Task PullAsync(string model, IProgress<PullProgress> progress, CancellationToken ct)
        => ClaudeChat.IsClaudeModel(model) ? Task.CompletedTask : _ollama.PullAsync(model, progress, ct);
}
