/*
 * Takes mail ids from the analysis queue one at a time and runs each through a freshly scoped
 * AnalysisService, then reports progress to the sync status and the UI bus.
 */
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web.Workers;

/// <summary>Analizuje maile z kolejki (AI połączone z synchronizacją).</summary>
public sealed class AnalysisWorker(IServiceScopeFactory scopes, AnalysisQueue queue, SyncStatus status,
    UiEventBus bus, ILogger<AnalysisWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var processed = 0;
        await foreach (var id in queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                using var scope = scopes.CreateScope();
                var analysis = scope.ServiceProvider.GetRequiredService<AnalysisService>();
                await analysis.AnalyzeAsync(id, stoppingToken);
                processed++;
                status.AnalyzedInLastRun = processed;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors are logged for the single id and the loop goes on; cancellation is let
                // through to end the worker.
                log.LogError(ex, "Analiza {Id} – błąd krytyczny", id);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the queue hears about every
                // id it handed out.
                queue.Completed(id);
            }
            // The UI is refreshed when the queue looks empty or after every fifth success, which
            // limits refreshes during a long backlog.
            if (!queue.Reader.TryPeek(out _) || processed % 5 == 0)
            {
                bus.RaiseDataChanged();
                status.Notify();
            }
        }
    }
}
