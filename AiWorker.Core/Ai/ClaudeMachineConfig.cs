namespace AiWorker.Core.Ai;

/// <summary>
/// PC-local Claude AI settings.
/// </summary>
public sealed record ClaudeMachineConfig(bool Enabled, string Model, string ApiKey);
