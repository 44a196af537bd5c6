namespace AiWorker.Core.Abstractions;

/// <summary>One message passed to the LLM (role and text).</summary>
public sealed record LlmMessage(string Role, string Content);

/// <summary>Progress of a model download (pull).</summary>
public sealed record PullProgress(string Status, long Completed, long Total)
{
    /// <summary>
    /// Total of zero or less gives 0, not a division; 1 of 3 gives 33.3.
    /// </summary>
    public double Percent => Total > 0 ? Math.Round(Completed * 100.0 / Total, 1) : 0;
}
