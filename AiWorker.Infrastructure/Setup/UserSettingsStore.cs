using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AiWorker.Core.Options;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Setup;

/// <summary>
/// Persists a multi-section override of the AiWorker options to a writable
/// JSON file in the data directory. All values live under one "AiWorker" key.
/// </summary>
public sealed class UserSettingsStore
{
    public const string FileName = "usersettings.json";
    private readonly IOptions<AiWorkerOptions> options;

    public UserSettingsStore(IOptions<AiWorkerOptions> options)
    {
        this.options = options;
    }

    public static string PathFor(string dataDirectory) => System.IO.Path.Combine(dataDirectory, FileName);

    public string FilePath => PathFor(this.options.Value.ResolvedDataDirectory);

    /// <summary>
    /// Merges the given AiWorker section values into the settings file,
    /// preserving every other key and any unrelated sections already there.
    /// Atomic write (temp file + swap) so a partial write can't brick it.
    /// </summary>
    public async Task MergeAsync(JsonObject aiWorkerSection, CancellationToken ct)
    {
        JsonObject root;
        if (System.IO.File.Exists(this.FilePath))
        {
            var node = JsonNode.Parse(await System.IO.File.ReadAllTextAsync(this.FilePath, ct));
            root = node as JsonObject ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        if (root["AiWorker"] is not JsonObject existing)
        {
            existing = new JsonObject();
            root["AiWorker"] = existing;
        }

        Merge(existing, aiWorkerSection);

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.FilePath)!);
        var temp = this.FilePath + ".tmp";
        var write = new JsonSerializerOptions { WriteIndented = true };
        await System.IO.File.WriteAllTextAsync(temp, root.ToJsonString(write), ct);
        System.IO.File.Move(temp, this.FilePath, true);
    }

    /// <summary>MergeAsync without a cancellation token, as the setup wizard calls it.</summary>
    public Task MergeAsync(JsonObject aiWorkerSection) => this.MergeAsync(aiWorkerSection, CancellationToken.None);

    private static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source)
        {
            if (value is JsonObject sub && target[key] is JsonObject existing)
            {
                Merge(existing, sub);
            }
            else
            {
                target[key] = value?.DeepClone();
            }
        }
    }
}
