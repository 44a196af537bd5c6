namespace AiWorker.Core.Abstractions;

/// <summary>Time source, so code does not read DateTime.Now directly and stays testable.</summary>
public interface IClock
{
    /// <summary>
    /// Read the current time here so tests can substitute a fixed clock.
    /// </summary>
    DateTime Now { get; }
}
