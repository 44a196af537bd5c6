namespace AiWorker.Infrastructure.Services;

/// <summary>Lightweight broadcast of background events so the UI can refresh without aggressive polling.</summary>
public sealed class UiEventBus
{
    /// <summary>Something in the data changed (a message was analysed, a task created...).</summary>
    public event Action? DataChanged;

    /// <summary>
    /// Handlers run synchronously on the raising thread, so a slow or throwing subscriber delays or
    /// fails the service call.
    /// </summary>
    public void RaiseDataChanged() => DataChanged?.Invoke();
}

public sealed record StatValue(string Label, int Count);

public sealed record StatPerson(string Name, string Email, int Count, string? Extra = null);
