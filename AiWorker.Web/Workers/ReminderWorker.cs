/*
 * After a 20-second start delay, runs a pass about once a minute: follow-ups on every pass,
 * calendar duplicate cleanup and backlog RAG embedding on some passes, then a UI refresh. Each
 * pass gets its own scope, and errors are logged without stopping later passes.
 */
using AiWorker.Infrastructure.Rag;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web.Workers;

/// <summary>
/// Pilnuje terminów – co minutę uruchamia przegląd follow-upów.
/// Dokłada też czyszczenie duplikatów kalendarza i indeksowanie RAG zaległych wiadomości.
/// </summary>
public sealed class ReminderWorker(IServiceScopeFactory scopes, UiEventBus bus,
    ILogger<ReminderWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        var tick = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The do-while runs the first pass at once; PeriodicTimer does not queue missed ticks, so
        // a pass longer than a minute is followed immediately by only one more.
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<FollowUpService>().RunAsync(stoppingToken);
                // Matches passes 15, 45, 75 and so on: the first comes after about a quarter hour,
                // then one every 30 passes.
                if (tick % 30 == 15)   // ~co pół godziny
                {
                    var dedup = scope.ServiceProvider.GetRequiredService<CalendarDedupService>();
                    if (await dedup.IsAutoEnabledAsync(stoppingToken))
                    {
                        var result = await dedup.RunAsync(true, 8, stoppingToken);
                        if (result.Hidden.Count > 0)
                            log.LogInformation("Kalendarz: automatycznie ukryto {Count} duplikatów", result.Hidden.Count);
                    }
                }
                // Matches passes 0, 10, 20 and so on; the counter only advances here, so a pass
                // that fails earlier runs again next minute with the same number.
                if (tick++ % 10 == 0)   // backlog RAG dobija się stopniowo
                {
                    var indexer = scope.ServiceProvider.GetRequiredService<RagIndexer>();
                    var n = await indexer.EmbedBacklogAsync(64, stoppingToken);
                    if (n > 0) log.LogInformation("Zindeksowano {Count} zaległych fragmentów", n);
                }
                bus.RaiseDataChanged();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Błąd przeglądu terminów");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
