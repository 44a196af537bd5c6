/*
 * Renders the application shell: a sidebar of navigation links with counter badges, a top bar
 * showing mail-sync state, queued AI analysis, sync errors and the current user, the routed page
 * body, and a stack of toast notifications. On initialization it either redirects to the setup
 * wizard or copies the signed-in principal into CurrentUser, subscribes to the event bus,
 * sync-status and feature-change events, and loads the counters. Counters are read in a fresh
 * service scope by LoadCountsAsync. Event handlers hand their work to the renderer through
 * InvokeAsync, and Dispose detaches them again.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Auth;
using AiWorker.Web.Workers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace AiWorker.Web.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    [Inject] private IOptions<AiWorkerOptions> Opts { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceScopeFactory Scopes { get; set; } = null!;
    [Inject] private WebCurrentUser CurrentUser { get; set; } = null!;
    [Inject] private SyncStatus Sync { get; set; } = null!;
    [Inject] private UiEventBus Bus { get; set; } = null!;

    /// <summary>
    /// Source of every sidebar badge and of the pending-analysis badge; LoadCountsAsync replaces it
    /// as a whole, and until then it holds default values.
    /// </summary>
    private DashboardVm _counts = new();
    /// <summary>
    /// Starts true, so the NIS2 section shows until LoadCountsAsync reads the feature flag; if
    /// loading throws first, the last value stays.
    /// </summary>
    private bool _nis2 = true;
    /// <summary>
    /// Newest toast first; OnNotification caps the list at four.
    /// </summary>
    private readonly List<Notification> _toasts = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app");

        __builder.OpenElement(2, "nav");
        __builder.AddAttribute(3, "class", "sidebar");
        __builder.AddMarkupContent(4, "<div class=\"brand\">AI Workplace Assistant</div>");
        __builder.AddMarkupContent(5, "<div class=\"brand-sub\">ASYSTENT POCZTY · LOKALNIE</div>");
        NavItem(__builder, 6, "", "📊 Przegląd", match: NavLinkMatch.All);
        NavItem(__builder, 7, "chat", "💬 Asystent AI");
        NavItem(__builder, 8, "szukaj", "🔎 Szukaj w bazie");

        __builder.AddMarkupContent(9, "<div class=\"group\">Poczta</div>");
        // The badge class gains "hot" only when the count is nonzero: 3 gives "count hot", 0 gives
        // "count " with a trailing space; items without this argument use plain "count".
        NavItem(__builder, 10, "maile", "✉\uFE0F Ważne maile", _counts.ImportantOpen, "count " + (_counts.ImportantOpen > 0 ? "hot" : ""));
        NavItem(__builder, 11, "czekaja", "⏳ Kto czeka na mnie", _counts.AwaitingMe, "count " + (_counts.AwaitingMe > 0 ? "hot" : ""));
        NavItem(__builder, 12, "doprecyzowania", "❓ Do doprecyzowania", _counts.Clarifications);

        __builder.AddMarkupContent(13, "<div class=\"group\">Praca</div>");
        NavItem(__builder, 14, "zadania", "✅ Zadania", _counts.OpenTasks);
        NavItem(__builder, 15, "zobowiazania", "🤝 Moje zobowiązania", _counts.Commitments);
        NavItem(__builder, 16, "zlecone", "📤 Zlecone przeze mnie", _counts.Delegations);
        NavItem(__builder, 17, "czekam", "🕒 Na co czekam", _counts.WaitingFor);
        NavItem(__builder, 18, "sprawy", "🗂\uFE0F Sprawy", _counts.OpenCases);
        NavItem(__builder, 19, "kalendarz", "📅 Kalendarz");
        NavItem(__builder, 20, "notatki", "🗒\uFE0F Notatki");

        if (_nis2)
        {
            __builder.AddMarkupContent(21, "<div class=\"group\">Bezpieczeństwo</div>");
            NavItem(__builder, 22, "nis2", "🛡\uFE0F Incydenty NIS2");
        }

        __builder.AddMarkupContent(23, "<div class=\"group\">Analiza</div>");
        NavItem(__builder, 24, "statystyki", "📈 Statystyki");
        NavItem(__builder, 25, "raport", "📝 Raport tygodniowy");
        // Rendered inside an AuthorizeView, so these links appear only for users in the named
        // role.
        RoleNavItem(__builder, 26, "Administrator", "ustawienia", "⚙\uFE0F Ustawienia");
        RoleNavItem(__builder, 27, "Auditor", "audyt", "📜 Dziennik audytu");
        NavItem(__builder, 28, "o-programie", "ℹ\uFE0F O programie AI Workplace Assistant");

        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "foot");
        __builder.AddMarkupContent(31, "Dane przetwarzane wyłącznie lokalnie.<br>Model: ");
        __builder.AddContent(32, Opts.Value.Ollama.ChatModel);
        __builder.AddMarkupContent(33, "<br>Wersja ");
        __builder.AddContent(34, AppVersionInfo.Version);
        __builder.AddMarkupContent(35, "<br>");
        if (Opts.Value.DemoMode)
            __builder.AddMarkupContent(36, "<b style=\"color:#e0a23a\">TRYB DEMO</b>");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "main");
        __builder.OpenElement(39, "div");
        __builder.AddAttribute(40, "class", "topbar");
        // While a sync runs, the reported step is shown, or a fallback text; otherwise the last
        // run time is shown as day.month hour:minute, or a dash if no run has finished.
        if (Sync.Running)
        {
            __builder.OpenElement(41, "span");
            __builder.AddContent(42, "⟳ ");
            __builder.AddContent(43, Sync.CurrentStep ?? "Synchronizacja…");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(44, "span");
            __builder.AddAttribute(45, "class", "mono");
            __builder.AddContent(46, "poczta: ");
            __builder.AddContent(47, Sync.LastRunAt?.ToString("dd.MM HH:mm") ?? "—");
            __builder.CloseElement();
        }
        if (_counts.PendingAnalysis > 0)
        {
            __builder.OpenElement(48, "span");
            __builder.AddAttribute(49, "class", "badge info");
            __builder.AddContent(50, "analiza AI: ");
            __builder.AddContent(51, _counts.PendingAnalysis);
            __builder.AddContent(52, " w kolejce");
            __builder.CloseElement();
        }
        // The badge text stays short and the full error message is only in the tooltip.
        if (Sync.LastError is not null)
        {
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "badge crit");
            __builder.AddAttribute(55, "title", Sync.LastError);
            __builder.AddContent(56, "błąd synchronizacji");
            __builder.CloseElement();
        }
        __builder.OpenElement(57, "span");
        __builder.AddAttribute(58, "class", "user");
        __builder.AddContent(59, CurrentUser.Name);
        __builder.AddContent(60, " · ");
        __builder.AddContent(61, Labels.Label(CurrentUser.Role));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(62, "div");
        __builder.AddAttribute(63, "class", "page");
        __builder.AddContent(64, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(65, "div");
        __builder.AddAttribute(66, "class", "toast-host");
        // Each toast's click handler captures its own Notification, because a foreach variable is
        // fresh on every iteration.
        foreach (var t in _toasts)
        {
            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "toast " + Labels.Css(t.Level));
            __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(t)));
            __builder.OpenElement(70, "b");
            __builder.AddContent(71, Labels.Emoji(t.Level));
            __builder.AddContent(72, " ");
            __builder.AddContent(73, t.Title);
            __builder.CloseElement();
            __builder.OpenElement(74, "span");
            __builder.AddAttribute(75, "class", "muted");
            __builder.AddContent(76, TextUtil.Preview(t.Body, 160));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Wraps each link in its own region, so the fixed inner sequence numbers 0–5 never clash
    /// across the many calls. A null count renders no badge, and Match is passed only when given,
    /// so otherwise NavLink keeps its default matching.
    /// </summary>
    private static void NavItem(RenderTreeBuilder b, int seq, string href, string label,
        object? count = null, string countCss = "count", NavLinkMatch? match = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<NavLink>(0);
        b.AddComponentParameter(1, "href", href);
        if (match is not null) b.AddComponentParameter(2, "Match", match.Value);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(0, "span");
            c.AddAttribute(1, "class", "lbl");
            c.AddContent(2, label);
            c.CloseElement();
            if (count is not null)
            {
                c.OpenElement(3, "span");
                c.AddAttribute(4, "class", countCss);
                c.AddContent(5, count);
                c.CloseElement();
            }
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The roles string goes straight to AuthorizeView; the child content ignores the
    /// authentication state and renders an ordinary NavItem.
    /// </summary>
    private static void RoleNavItem(RenderTreeBuilder b, int seq, string roles, string href, string label)
    {
        b.OpenRegion(seq);
        b.OpenComponent<AuthorizeView>(0);
        b.AddComponentParameter(1, "Roles", roles);
        b.AddAttribute(2, "ChildContent", (RenderFragment<AuthenticationState>)(_ => c => NavItem(c, 0, href, label)));
        b.CloseComponent();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Outside demo mode, an unfinished setup sends the user to the wizard, and the early
        // return skips both the subscriptions and the counter load.
        if (!Opts.Value.DemoMode && !Opts.Value.Setup.Completed)
        {
            Nav.NavigateTo("/kreator", false);
            return;
        }

        // The principal must be set before LoadCountsAsync, which copies it into the new scope's
        // user.
        if (AuthState is not null)
            CurrentUser.Principal = (await AuthState).User;

        Bus.NotificationCreated += OnNotification;
        Bus.DataChanged += OnData;
        Sync.Changed += OnSync;
        Features.Changed += OnFeatures;
        await LoadCountsAsync();
    }

    /// <summary>
    /// Uses a new scope so its database context and query service belong only to this load. Any
    /// exception is swallowed: the previous counts stay, though _nis2 may already hold a new value
    /// if only the dashboard query failed.
    /// </summary>
    private async Task LoadCountsAsync()
    {
        try
        {
            using var scope = Scopes.CreateScope();
            scope.ServiceProvider.GetRequiredService<WebCurrentUser>().Principal = CurrentUser.Principal;
            _nis2 = await Features.IsNis2EnabledAsync(scope.ServiceProvider.GetRequiredService<AiWorkerDbContext>());
            // The value 7 is passed through unchanged to the dashboard query.
            _counts = await scope.ServiceProvider.GetRequiredService<QueryService>().GetDashboardAsync(7);
        }
        catch { }
    }

    /// <summary>
    /// Runs on the renderer's dispatcher. A fifth toast pushes the oldest out, at index 4. Outside
    /// hosted mode a browser notification is also sent through JS, and its failures are ignored.
    /// After 12 seconds this toast is removed; the removal does nothing if a click or newer toasts
    /// already dropped it.
    /// </summary>
    private void OnNotification(Notification n) => InvokeAsync(async () =>
    {
        _toasts.Insert(0, n);
        if (_toasts.Count > 4) _toasts.RemoveAt(_toasts.Count - 1);
        StateHasChanged();
        if (!AppLifecycle.IsHosted)
        {
            try { await JS.InvokeVoidAsync("aiw.notify", Labels.Emoji(n.Level) + " " + n.Title, n.Body, n.Link); }
            catch { }
        }
        await Task.Delay(TimeSpan.FromSeconds(12));
        _toasts.Remove(n);
        StateHasChanged();
    });

    /// <summary>
    /// Starts at DateTime.MinValue, so the first data event always passes the throttle.
    /// </summary>
    private DateTime _lastData;
    private void OnData() // nowe maile — odśwież liczniki (ograniczone do co 5 s)
    {
        // Events within 5 seconds of the last accepted one are dropped, not deferred. With events
        // at 0 s, 3 s and 6 s, only 0 s and 6 s reload, and a change at 3 s shows only at the next
        // accepted event.
        if (DateTime.Now - _lastData < TimeSpan.FromSeconds(5)) return;
        _lastData = DateTime.Now;
        _ = InvokeAsync(async () => { await LoadCountsAsync(); StateHasChanged(); });
    }
    /// <summary>
    /// A re-render is enough here, because the top bar reads Sync directly.
    /// </summary>
    private void OnSync() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Not throttled: a feature change must refresh _nis2, which only LoadCountsAsync sets.
    /// </summary>
    private void OnFeatures() => InvokeAsync(async () => { await LoadCountsAsync(); StateHasChanged(); });

    /// <summary>
    /// Invoked through an EventCallback bound to this component, so the component re-renders after
    /// the toast is removed.
    /// </summary>
    private void Open(Notification n)
    {
        _toasts.Remove(n);
        if (n.Link is not null) Nav.NavigateTo(n.Link, false);
    }

    /// <summary>
    /// Detaches every handler, so the event sources stop calling and holding a disposed layout;
    /// removing a handler that was never added, as after the setup redirect, has no effect.
    /// </summary>
    public void Dispose()
    {
        Bus.NotificationCreated -= OnNotification;
        Bus.DataChanged -= OnData;
        Sync.Changed -= OnSync;
        Features.Changed -= OnFeatures;
    }
}
