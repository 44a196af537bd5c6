namespace AiWorker.Infrastructure.Setup;

/// <summary>A model the user can pick in Settings.</summary>
public sealed record ModelChoice(string Id, string Name, double SizeGb, int MinRamGb, string Description);
