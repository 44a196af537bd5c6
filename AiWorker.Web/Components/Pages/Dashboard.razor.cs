/*
 * Loads a dashboard summary (passing 7) and the task and delegation work item lists through
 * QueryService, then reloads them after items are marked done or undone via WorkItemService. The
 * sync action only fires the injected trigger. Static helpers format percentages and build SVG
 * labels and axis steps for the charts.
 */
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using System.Globalization;
using AiWorker.Web.Workers;

namespace AiWorker.Web.Components.Pages;

[Route("/")]
public partial class Dashboard : PageBase
{
    [Inject] private IOptions<AiWorkerOptions> Opts { get; set; } = default!;
    [Inject] private SyncTrigger Trigger { get; set; } = default!;
    [Inject] private SyncStatus Sync { get; set; } = default!;

    private DashboardVm _dashboard = new();
    private IReadOnlyList<WorkItemVm> _tasks = [];
    private IReadOnlyList<WorkItemVm> _deleg = [];
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    protected override async Task LoadAsync()
    {
        await Use<QueryService>(async q =>
        {
            _dashboard = await q.GetDashboardAsync(7);
            _tasks = await q.GetWorkItemsAsync(WorkItemKind.Task);
            _deleg = await q.GetWorkItemsAsync(WorkItemKind.Delegation);
        });
    }

    private async Task SetDone((IReadOnlyList<WorkItemVm> Items, bool Done) e)
    {
        // All selected ids are sent in one call, and the reload then refreshes every list with the
        // new statuses.
        await Use<WorkItemService>(s => s.SetStatusManyAsync(e.Items.Select(i => i.Id).ToList(), e.Done));
        await ReloadAsync();
    }

    private void SyncNow() => Trigger.Fire();

    /// <summary>
    /// Double division means a zero total gives NaN or infinity instead of throwing; for example, 3
    /// of 8 gives "37.5%".
    /// </summary>
    private static string Pct(int v, int total) =>
        (v * 100.0 / total).ToString("0.##", Inv) + "%";

    // ---------------------------------------------------------------- charts

    private static MarkupString SvgText(double x, double y, string anchor, string text, string? style = null)
    {
        // Only the text content is HTML-encoded, and the style attribute is left out entirely when
        // it is null.
        var styleAttr = style == null ? "" : $" style=\"{style}\"";
        return new MarkupString(
            $"<text x=\"{x.ToString("0.#", Inv)}\" y=\"{y.ToString("0.#", Inv)}\" text-anchor=\"{anchor}\"{styleAttr}>" +
            $"{System.Net.WebUtility.HtmlEncode(text)}</text>");
    }

    /// <summary>
    /// Picks the tick spacing from the largest value; for example, 40 falls in the up-to-60 band
    /// and gives 15.
    /// </summary>
    private static int NiceStep(int max)
    {
        if (max <= 10) return 2;
        if (max <= 25) return 5;
        if (max <= 60) return 15;
        if (max <= 150) return 25;
        return 50;
    }
}
