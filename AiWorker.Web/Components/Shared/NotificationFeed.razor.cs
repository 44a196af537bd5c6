/*
 * Renders a live feed of recent notifications loaded through QueryService, together with controls
 * for how notifications are delivered. LoadAsync fills _items and stamps _updated, and the render
 * method lists each item with its time, level badge, optional link and a 180-character body
 * preview. When AppLifecycle.IsHosted is true, the Windows toast settings from options are shown.
 * Otherwise a JS call on the first render reads the browser's notification permission into _perm,
 * and that value picks the status pill and decides whether an enable button appears. Test and
 * MarkRead each call a service and then await ReloadAsync.
 */
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Workers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Labels = AiWorker.Core.Domain.Labels;
using TextUtil = AiWorker.Core.Analysis.TextUtil;

namespace AiWorker.Web.Components.Shared;

/// <summary>
/// Widok "Na żywo" – ostatnie powiadomienia z bazy + przycisk
/// uruchamiający natywne powiadomienia przeglądarki (Notification API).
/// </summary>
public class NotificationFeed : PageBase
{
    /// <summary>
    /// Passed unchanged to GetNotificationsAsync in LoadAsync.
    /// </summary>
    [Parameter] public int Limit { get; set; } = 30;

    [Inject] private IOptions<Core.Options.AiWorkerOptions> Opts { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Starts as an empty array, so any render before LoadAsync finishes shows the "no
    /// notifications" paragraph instead of failing on null.
    /// </summary>
    private IReadOnlyList<NotificationVm> _items = Array.Empty<NotificationVm>();
    private string? _testInfo;
    /// <summary>
    /// Holds the string returned by the aiw.notifyState and aiw.notifyPermission JS calls. It stays
    /// "default" until the first-render JS call succeeds, so the enable button is visible until
    /// then.
    /// </summary>
    private string _perm = "default";
    /// <summary>
    /// Set at construction so the header has a value before the first load; LoadAsync overwrites it
    /// with local time after each fetch.
    /// </summary>
    private DateTime _updated = DateTime.Now;

    /// <summary>
    /// Sequence numbers are fixed constants per source position, and Blazor's diffing relies on
    /// them. Keep each one unique and unchanged when editing; loop bodies reuse the same numbers on
    /// every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "section-head");
        __builder.AddMarkupContent(2, "<h2>Na bieżąco z poczty</h2>\r\n    ");
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "count");
        __builder.AddContent(5, "aktualizacja: ");
        __builder.AddContent(6, _updated.ToString("dd.MM HH:mm"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "row");
        __builder.AddAttribute(10, "style", "margin:6px 0 8px");
        // The hosted branch shows the configured Windows toast state and quiet hours and never
        // consults _perm.
        if (AppLifecycle.IsHosted)
        {
            var n = Opts.Value.Notifications;
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", n.WindowsToasts ? "pill-ok" : "pill-bad");
            __builder.AddContent(13, "powiadomienia Windows: ");
            __builder.AddContent(14, n.WindowsToasts ? "włączone" : "wyłączone");
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\r\n        ");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "small muted");
            __builder.AddContent(18, "ciche godziny ");
            __builder.AddContent(19, n.QuietHoursFrom);
            __builder.AddMarkupContent(20, "–");
            __builder.AddContent(21, n.QuietHoursTo);
            __builder.CloseElement();
        }
        else
        {
            // Any state not listed, including "default", reads as disabled; the pill gets
            // "pill-ok" only for "granted".
            var permLabel = _perm switch
            {
                "granted" => "włączone",
                "denied" => "zablokowane w przeglądarce",
                "unsupported" => "nieobsługiwane",
                _ => "wyłączone",
            };
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", _perm == "granted" ? "pill-ok" : "pill-bad");
            __builder.AddMarkupContent(24, "powiadomienia przeglądarki: ");
            __builder.AddContent(25, permLabel);
            __builder.CloseElement();
            // The button appears only for the exact string "default", the Notification API state
            // in which the browser can still prompt. "unsupported" or unknown strings get no
            // button.
            if (_perm == "default")
            {
                __builder.OpenElement(26, "button");
                __builder.AddAttribute(27, "class", "btn small");
                __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enable));
                __builder.AddMarkupContent(29, "Włącz powiadomienia");
                __builder.CloseElement();
            }
            if (_perm == "denied")
            {
                __builder.AddMarkupContent(30, "<span class=\"small muted\">Odblokuj w ustawieniach witryny (ikona kłódki obok adresu). Powiadomienia Windows działają niezależnie.</span>");
            }
        }
        // The test button appears only when CanEdit is true; the mark-read button below is always
        // rendered.
        if (CanEdit)
        {
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "btn small outline");
            __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
            __builder.AddMarkupContent(34, "Wyślij powiadomienie testowe");
            __builder.CloseElement();
        }
        __builder.OpenElement(35, "button");
        __builder.AddAttribute(36, "class", "btn small outline");
        __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkRead));
        __builder.AddContent(38, "Oznacz jako przeczytane");
        __builder.CloseElement();
        // _testInfo is set only by Test and is never cleared in this class, so the message stays
        // for the life of the component.
        if (_testInfo != null)
        {
            __builder.OpenElement(39, "span");
            __builder.AddAttribute(40, "class", "small muted");
            __builder.AddContent(41, _testInfo);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n");
        __builder.AddMarkupContent(43, "<div class=\"section-desc\">Powiadomienie Windows w rogu ekranu przy każdej ważnej nowinie, nowym zadaniu o wysokim priorytecie i 15 min przed spotkaniem – także gdy okno aplikacji jest zamknięte (działa w tle, ikona przy zegarze).</div>\r\n");

        __builder.OpenElement(44, "div");
        __builder.AddAttribute(45, "class", "feed");
        foreach (var item in _items)
        {
            __builder.OpenElement(46, "div");
            // Read items get the extra "read" class; unread ones end with a trailing space, which
            // a class list ignores.
            __builder.AddAttribute(47, "class", "it " + (item.IsRead ? "read" : ""));
            __builder.OpenElement(48, "span");
            __builder.AddAttribute(49, "class", "when");
            __builder.AddContent(50, item.CreatedAt.ToString("dd.MM HH:mm"));
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\r\n            ");
            __builder.OpenElement(52, "span");
            __builder.AddAttribute(53, "class", "badge " + Labels.Css(item.Level));
            __builder.AddContent(54, Labels.Label(item.Level));
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\r\n            ");
            __builder.OpenElement(56, "span");
            // Items without a Link show the title as plain text, with no anchor.
            if (item.Link != null)
            {
                __builder.OpenElement(57, "a");
                __builder.AddAttribute(58, "href", item.Link);
                __builder.AddContent(59, item.Title);
                __builder.CloseElement();
            }
            else
            {
                __builder.AddContent(60, item.Title);
            }
            __builder.OpenElement(61, "span");
            __builder.AddAttribute(62, "class", "muted");
            __builder.AddMarkupContent(63, "– ");
            __builder.AddContent(64, TextUtil.Preview(item.Body, 180));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Checked after the loop, so the empty message is rendered inside the same feed container.
        if (_items.Count == 0)
        {
            __builder.AddMarkupContent(65, "<p class=\"muted\">Brak powiadomień.</p>");
        }
        __builder.CloseElement();
    }

    protected override async Task LoadAsync()
    {
        _items = await Use<QueryService, IReadOnlyList<NotificationVm>>(q => q.GetNotificationsAsync(Limit));
        _updated = DateTime.Now;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only after the first render; later renders would repeat the JS call for no change.
        if (!firstRender)
        {
            return;
        }
        // Any exception, such as JS interop being unavailable during prerendering or the aiw
        // script not being loaded, is swallowed and leaves _perm at "default".
        try
        {
            _perm = await JS.InvokeAsync<string>("aiw.notifyState");
            // Needed because state changed in OnAfterRenderAsync is not re-rendered automatically;
            // without it the pill would keep the initial state.
            StateHasChanged();
        }
        catch
        {
            // prerender/JS
        }
    }

    /// <summary>
    /// Prompts through JS and stores the returned state. The event callback re-renders when the
    /// task ends, so the pill and button update without StateHasChanged.
    /// </summary>
    private async Task Enable()
    {
        _perm = await JS.InvokeAsync<string>("aiw.notifyPermission");
    }

    /// <summary>
    /// Wysyła powiadomienie testowe i odświeża listę.
    /// </summary>
    private async Task Test()
    {
        await Use<NotificationService>(s => s.SendTestAsync());
        // The info text is set only after SendTestAsync completes; then ReloadAsync is awaited
        // before the handler returns.
        _testInfo = "Wysłano – powiadomienie powinno pojawić się w prawym dolnym rogu ekranu.";
        await ReloadAsync();
    }

    private async Task MarkRead()
    {
        // The service call runs before ReloadAsync, so the reload happens after the mark-read call
        // has finished.
        await Use<WorkItemService>(s => s.MarkNotificationsReadAsync());
        await ReloadAsync();
    }
}
