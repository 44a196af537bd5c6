/*
 * Holds the mail sync state shown in the interface; the setters raise no event, so callers must
 * call Notify after changing values for subscribers of Changed to refresh.
 */
namespace AiWorker.Infrastructure.Mail;

/// <summary>Stan synchronizacji poczty widoczny w interfejsie; <see cref="Notify"/> odświeża obserwatorów.</summary>
public sealed class SyncStatus
{
    public bool Running { get; set; }
    public string? CurrentStep { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastRunAt { get; set; }
    public int LastNewMessages { get; set; }
    public int AnalyzedInLastRun { get; set; }
    public DateTime? NextRunAt { get; set; }

    public event Action? Changed;

    public void Notify() => Changed?.Invoke();
}
