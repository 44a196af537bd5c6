namespace AiWorker.Core.Abstractions;

/// <summary>시간 추상화 — 테스트 가능성을 위해 DateTime.Now를 직접 쓰지 않는다.</summary>
public interface IClock
{
    /// <summary>
    /// Read the current time here so tests can substitute a fixed clock.
    /// </summary>
    DateTime Now { get; }
}
