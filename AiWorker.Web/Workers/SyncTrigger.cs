namespace AiWorker.Web.Workers;

/// <summary>Trigger pobrania poczty bez czekania na koniec pętli.</summary>
public sealed class SyncTrigger
{
    /// <summary>
    /// Max count 1: repeated Fire calls before the worker waits collapse into one wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Fire()
    {
        lock (_signal) if (_signal.CurrentCount == 0) _signal.Release();
    }

    public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
