/*
 * Loads a StatsVm from StatsService for the selected day count, reloading when another period is
 * picked, and supplies percentage and heat-map colour formatting for the page.
 */
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Components.Shared;

namespace AiWorker.Web.Components.Pages;

public partial class Stats : PageBase
{
    StatsVm _stats = new();
    int _days = 30;

    static readonly (int Days, string Label)[] Periods =
        [(7, "7 dni"), (30, "30 dni"), (90, "3 miesiące"), (365, "rok"), (0, "całość")];

    static readonly string[] DayNames = { "pon", "wt", "śr", "czw", "pt", "sob", "nd" };
    static readonly System.Globalization.CultureInfo Pl =
        System.Globalization.CultureInfo.GetCultureInfo("pl-PL");

    protected override async Task LoadAsync()
        => _stats = await Use<StatsService, StatsVm>(s => s.GetAsync(_days));

    async Task SetPeriod(int days)
    {
        // LoadAsync passes _days to GetAsync, so it must be updated before reloading.
        _days = days;
        await ReloadAsync();
    }

    /// <summary>
    /// Math.Max guards against a zero max; for example, 1 of 3 gives "33.3%".
    /// </summary>
    static string Pct(int v, int max) => (100.0 * v / Math.Max(1, max)).ToString("0.#",
        System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Non-zero values map opacity linearly from 0.15 up to 1 at max; for example, 1 of 4 gives
    /// 0.36.
    /// </summary>
    static string HeatColor(int v, int max)
        => v == 0 ? "var(--gray-soft)"
                  : "rgba(31,95,139," + (0.15 + 0.85 * v / max).ToString("0.##",
                      System.Globalization.CultureInfo.InvariantCulture) + ")";
}
