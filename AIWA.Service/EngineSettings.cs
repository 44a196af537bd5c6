using System.Text.Json;

namespace AiWorker.Service;

/// <summary>
/// Ustawienia silnika z <c>engine.json</c> w katalogu danych. Czytane przy starcie i przy każdym odczycie
/// Paths.EngineUrl, więc brak lub uszkodzenie pliku daje wartości domyślne zamiast wyjątku.
/// </summary>
internal sealed class EngineSettings
{
    /// <summary>Gdzie słucha sam silnik (OLLAMA_HOST). Serwer bez bramki wystawia go od razu w sieci, komputer roboczy tylko lokalnie.</summary>
    public string OllamaListen { get; set; } = Paths.IsServer ? "0.0.0.0:11434" : "127.0.0.1:11434";

    /// <summary>Publiczny adres bramki Claude (przy włączonej bramce OllamaListen musi mieć inny, lokalny port).</summary>
    public string Listen { get; set; } = "0.0.0.0:11434";

    /// <summary>Bramka Claude na serwerze: modele claude-* przez API Anthropic, reszta do silnika.</summary>
    public bool ClaudeGateway { get; set; }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, RespectNullableAnnotations = true };

    public static EngineSettings Load()
    {
        try
        {
            return File.Exists(Paths.EngineConfig)
                ? JsonSerializer.Deserialize<EngineSettings>(File.ReadAllText(Paths.EngineConfig), Json) ?? new EngineSettings()
                : new EngineSettings();
        }
        // Uszkodzony lub zablokowany plik nie może zatrzymać usługi: zostają wartości domyślne.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new EngineSettings();
        }
    }
}
