/*
 * Contract for reading raw calendar items between two times.
 */
namespace AiWorker.Core.Abstractions;

public interface ICalendarConnector
{
    Task<IReadOnlyList<RawCalendarItem>> GetEventsAsync(DateTime from, DateTime to, CancellationToken ct);
}
