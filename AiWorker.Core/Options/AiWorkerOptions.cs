/*
 * Defines the worker's configuration tree: one root class whose Section constant names the
 * "AiWorker" section, and nested option objects for storage, the local model, Claude, Qdrant, sync
 * and other areas. Every nested object is created on construction, so reading a sub-option never
 * meets null even if its values are absent.
 */
using System.Text.Json.Serialization;
using AiWorker.Core.Ai;

namespace AiWorker.Core.Options;

public sealed class AiWorkerOptions
{
    public bool DemoMode { get; set; }
    /// <summary>
    /// The default keeps the %LOCALAPPDATA% token unexpanded; ResolvedDataDirectory expands it on
    /// each read, and Environment.ExpandEnvironmentVariables leaves any unknown variable as
    /// written.
    /// </summary>
    public string DataDirectory { get; set; } = "%LOCALAPPDATA%\\AiWorker";

    /// <summary>
    /// The data directory with environment variables expanded.
    /// </summary>
    public string ResolvedDataDirectory
        => Environment.ExpandEnvironmentVariables(DataDirectory);

    public string DemoScenario { get; set; } = "";

    public DatabaseOptions Database { get; set; } = new();
    public OllamaOptions Ollama { get; set; } = new();
    public ClaudeOptions Claude { get; set; } = new();
    public QdrantOptions Qdrant { get; set; } = new();
    public SyncOptions Sync { get; set; } = new();
    public IdentityOptions Me { get; set; } = new();
    /// <summary>The user's own addresses (Me.Emails).</summary>
    [JsonIgnore] public List<string> MyAddresses => Me.Emails;
    public FollowUpOptions FollowUp { get; set; } = new();
    public NotificationOptions Notifications { get; set; } = new();
    public SecurityOptions Security { get; set; } = new();
    public SetupOptions Setup { get; set; } = new();
    public UpdateOptions Updates { get; set; } = new();

    public const string Section = "AiWorker";
}

public sealed class DatabaseOptions
{
    public string Provider { get; set; } = "Sqlite"; // "Sqlite" | "Postgres"
    public string? PostgresConnectionString { get; set; }
    public string SqliteFile { get; set; } = "aiworker.db";
    public bool Encrypt { get; set; } = true;
}

public sealed class ClaudeOptions
{
    public string? ProtectedApiKey { get; set; }
    public bool Enabled { get; set; } = false;
    public string Model { get; set; } = ClaudeChat.DefaultModel;
    public string Effort { get; set; } = "low";
}

public sealed class OllamaOptions
{
    public string Endpoint { get; set; } = "http://127.0.0.1:11434";
    public string ChatModel { get; set; } = "qwen2.5:14b";
    public string EmbeddingModel { get; set; } = "bge-m3";
    /// <summary>
    /// The default of 16384 is 16 × 1024 tokens.
    /// </summary>
    public int ContextTokens { get; set; } = 16384;
    public double Temperature { get; set; } = 0.1;
    public int TimeoutSeconds { get; set; } = 300;
    public int MaxThreadChars { get; set; } = 12000;
    public int MaxAttachmentChars { get; set; } = 6000;
    public string KeepAlive { get; set; } = "30m";
}

public sealed class QdrantOptions
{
    public bool Enabled { get; set; } = true;
    public string Endpoint { get; set; } = "http://127.0.0.1:6333";
    public string Collection { get; set; } = "aiworker_chunks";

    public string? ApiKey { get; set; }
}

public sealed class SyncOptions
{
    public int IntervalMinutes { get; set; } = 10;
    public int InitialDays { get; set; } = 30;
    public int MaxPerFolder { get; set; } = 500;
    /// <summary>
    /// A long counted in megabytes, so the default is 20 MB per attachment.
    /// </summary>
    public long MaxAttachmentMb { get; set; } = 20;
    public bool IncludeDrafts { get; set; } = true;
    public bool IncludeArchive { get; set; } = true;
    /// <summary>
    /// Together with CalendarDaysAhead, the defaults give a window from 14 days back to 60 days
    /// ahead, 74 days in all.
    /// </summary>
    public int CalendarDaysBack { get; set; } = 14;
    public int CalendarDaysAhead { get; set; } = 60;
}
