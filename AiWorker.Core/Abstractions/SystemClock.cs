/*
 * Supplies the current local wall-clock time through the IClock abstraction.
 */
namespace AiWorker.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
}
