using AiWorker.Infrastructure.Services;
using AiWorker.Web.Auth;
using Microsoft.AspNetCore.Components;

namespace AiWorker.Web.Components;

/// <summary>
/// Bazowy komponent strony odświeżającej dane z zakresem budowanym na żądanie,
/// reagujący na <see cref="UiEventBus"/> i pokazujący stan do chwili pierwszego pobrania.
/// Dostęp do <see cref="IServiceScopeFactory"/> i <see cref="UiEventBus"/> wstrzykuje
/// bezpośrednio powłoka komponentu. W każdym zakresie ustawia bieżącego użytkownika,
/// zanim wywoła usługę.
/// </summary>
public abstract class PageBase : ComponentBase, IDisposable
{
    private DateTime _lastRefresh;

    [Inject] protected IServiceScopeFactory Scopes { get; set; } = null!;
    [Inject] protected UiEventBus Bus { get; set; } = null!;
    [Inject] protected WebCurrentUser CurrentUser { get; set; } = null!;
    [Inject] protected NavigationManager Nav { get; set; } = null!;

    protected bool Loading { get; set; } = true;
    protected string? Error { get; set; }

    /// <summary>Czy bieżący użytkownik ma uprawnienia modyfikujące.</summary>
    protected bool CanEdit => CurrentUser.CanEdit;

    protected abstract Task LoadAsync();

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load; Dispose removes the handler so the bus no longer
        // reaches this page.
        Bus.DataChanged += OnDataChanged;
        await ReloadAsync();
    }

    protected async Task ReloadAsync()
    {
        try
        {
            Error = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Loading = false;
            // Stamped even when loading fails, so a failed load also starts the 3-second window.
            _lastRefresh = DateTime.Now;
        }
    }

    protected async Task<T> Use<TService, T>(Func<TService, Task<T>> f)
    {
        using var scope = Scopes.CreateScope();
        // Each new scope resolves its own WebCurrentUser, so the page's principal is copied in
        // before the service is resolved and can read the signed-in user.
        scope.ServiceProvider.GetRequiredService<WebCurrentUser>().Principal = CurrentUser.Principal;
        return await f(scope.ServiceProvider.GetRequiredService<TService>());
    }

    protected async Task Use<TService>(Func<TService, Task> f)
    {
        using var scope = Scopes.CreateScope();
        scope.ServiceProvider.GetRequiredService<WebCurrentUser>().Principal = CurrentUser.Principal;
        await f(scope.ServiceProvider.GetRequiredService<TService>());
    }

    private void OnDataChanged()
    {
        // ogranicz odświeżanie przy szybkich zdarzeniach
        if (DateTime.Now - _lastRefresh < TimeSpan.FromSeconds(3)) return;
        // The bus may raise the event off the renderer's context; InvokeAsync runs the reload and
        // re-render on it.
        _ = InvokeAsync(async () =>
        {
            await ReloadAsync();
            StateHasChanged();
        });
    }

    public virtual void Dispose()
    {
        Bus.DataChanged -= OnDataChanged;
        GC.SuppressFinalize(this);
    }
}
