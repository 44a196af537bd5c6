using System.Collections.Concurrent;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Jeden długo żyjący wątek STA z kolejką zadań – obiekty COM Outlooka muszą być używane z wątku,
/// który je utworzył. Poza Windows nie ma COM ani STA: runner powstaje, ale każde zadanie kończy się
/// komunikatem, że Outlook nie jest dostępny.
/// </summary>
public sealed class StaRunner : IDisposable
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread? _thread;

    public StaRunner(string threadName)
    {
        if (!OperatingSystem.IsWindows()) return;
        _thread = new Thread(Loop) { Name = threadName, IsBackground = true };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<T> Run<T>(Func<T> work)
    {
        if (_thread is null)
            return Task.FromException<T>(new PlatformNotSupportedException("Outlook nie jest dostępny w tym systemie (Outlook przez COM działa tylko w Windows)."));
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private void Loop()
    {
        foreach (var item in _work.GetConsumingEnumerable()) item();
    }

    /// <summary>Kończy wątek po wykonaniu zadań już w kolejce.</summary>
    public void Dispose() => _work.CompleteAdding();
}
