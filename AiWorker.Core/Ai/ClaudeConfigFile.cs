/*
 * Stores and reads a machine-wide Claude setting as indented JSON in claude.json under a data
 * folder the caller chooses. Save writes the enabled flag and the model, falling back to
 * ClaudeChat.DefaultModel. It also writes the API key, encrypted with DPAPI at machine scope plus
 * fixed entropy and stored as Base64. Load reverses these steps and returns null when the file is
 * missing or cannot be read. Mask shortens a key for display.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiWorker.Core.Ai;

/// <summary>Machine-local Claude setting. The API key is protected with the local machine's DPAPI key.</summary>
public static class ClaudeConfigFile
{
    /// <summary>
    /// Save and Load must use the same entropy; with different bytes, Unprotect throws
    /// CryptographicException and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIWA/claude-key/v1");

    public static string PathIn(string dataRoot) => Path.Combine(dataRoot, "claude.json");

    public static void Save(string dataRoot, bool enabled, string? model, string? apiKey)
    {
        Directory.CreateDirectory(dataRoot);
        var node = new JsonObject
        {
            ["enabled"] = enabled,
            ["model"] = string.IsNullOrWhiteSpace(model) ? ClaudeChat.DefaultModel : model.Trim(),
            ["protectedKey"] = string.IsNullOrWhiteSpace(apiKey)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey.Trim()), Entropy,
                    DataProtectionScope.LocalMachine)),
        };
        // Replaces any previous file wholesale.
        File.WriteAllText(PathIn(dataRoot), node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static ClaudeMachineConfig? Load(string dataRoot)
    {
        try
        {
            var file = PathIn(dataRoot);
            if (!File.Exists(file)) return null;
            var node = JsonNode.Parse(File.ReadAllText(file));
            string? apiKey = null;
            var protectedKey = node?["protectedKey"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(protectedKey))
                apiKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), Entropy,
                    DataProtectionScope.LocalMachine));
            // A missing enabled value counts as disabled.
            return new ClaudeMachineConfig(node?["enabled"]?.GetValue<bool>() == true,
                node?["model"]?.GetValue<string>() ?? ClaudeChat.DefaultModel, apiKey);
        }
        // Corrupt/locked config is treated as disabled rather than as a fatal startup error.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or FormatException or JsonException)
        {
            System.Diagnostics.Trace.WriteLine($"[ClaudeConfigFile.Load] recoverable config read error: {ex.Message}");
            return null;
        }
    }

    /// <summary>A display-safe key summary.</summary>
    public static string Mask(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        // A key of 12 characters or fewer shows only dots; a 20-character key shows its first 7
        // and last 4 characters around an ellipsis.
        return key.Length <= 12 ? "••••" : key[..7] + "…" + key[^4..];
    }
}
