namespace AiWorker.Core.Abstractions;

/// <summary>LLM に渡す 1 件のメッセージ（ロールと本文）。</summary>
public sealed record LlmMessage(string Role, string Content);

/// <summary>モデル取得（pull）の進捗。</summary>
public sealed record PullProgress(string Status, long Completed, long Total)
{
    /// <summary>
    /// Total of zero or less gives 0, not a division; 1 of 3 gives 33.3.
    /// </summary>
    public double Percent => Total > 0 ? Math.Round(Completed * 100.0 / Total, 1) : 0;
}
