using System.Collections.Concurrent;
using System.Threading.Channels;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Kolejka wiadomości do analizy (identyfikatory). Ta sama wiadomość nie trafia do kolejki drugi raz,
/// dopóki analizator nie zgłosi <see cref="Completed"/> – synchronizacja dokłada przy każdym przebiegu
/// wszystkie wiadomości oczekujące i nieudane.
/// </summary>
public sealed class AnalysisQueue
{
    private readonly Channel<long> _channel = Channel.CreateUnbounded<long>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<long, byte> _inFlight = new();

    public ChannelReader<long> Reader => _channel.Reader;

    public void Enqueue(long id)
    {
        // An id already waiting or being analysed is skipped.
        if (_inFlight.TryAdd(id, 0)) _channel.Writer.TryWrite(id);
    }

    /// <summary>Analiza zakończona (sukcesem lub błędem) – id może znów trafić do kolejki.</summary>
    public void Completed(long id) => _inFlight.TryRemove(id, out _);
}
