/*
 * Runs MailSyncService.SyncAllAsync in a loop. After a short start delay it waits until demo mode
 * is on or setup is completed. It then syncs, records the next run time, and sleeps for the
 * interval or until SyncTrigger fires, whichever comes first.
 */
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Mail;
using Microsoft.Extensions.Options;

namespace AiWorker.Web.Workers;

/// <summary>Pobiera pocztę cyklicznie co ustalony interwał lub na żądanie (SyncTrigger).</summary>
public sealed class SyncWorker(IServiceScopeFactory scopes, SyncTrigger trigger, SyncStatus status,
    IOptions<AiWorkerOptions> options, ILogger<SyncWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
        // Read once at start; values below 1 become one minute, so 0 gives a one-minute interval.
        var interval = TimeSpan.FromMinutes(Math.Max(1, options.Value.Sync.IntervalMinutes));

        // Czekaj na pierwszą konfigurację kreatora.
        while (!options.Value.DemoMode && !options.Value.Setup.Completed && !stoppingToken.IsCancellationRequested)
        {
            status.CurrentStep = "Oczekiwanie na pierwszą konfigurację";
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
        status.CurrentStep = null;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = scopes.CreateScope();
                var sync = scope.ServiceProvider.GetRequiredService<MailSyncService>();
                var n = await sync.SyncAllAsync(stoppingToken);
                if (n > 0) log.LogInformation("Synchronizacja: {Count} nowych wiadomości", n);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Błąd synchronizacji");
                status.LastError = ex.Message;
            }
            status.NextRunAt = DateTime.Now + interval;
            status.Notify();
            // Timeout and Fire both just return, and either way the next sync starts; cancellation
            // ends the loop.
            try { await trigger.WaitAsync(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
