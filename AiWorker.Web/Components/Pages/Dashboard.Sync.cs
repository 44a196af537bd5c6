namespace AiWorker.Web.Components.Pages;

/// <summary>
/// Stan pobierania na pulpicie (przycisk „Sprawdź pocztę teraz”, godziny pobrania) odświeżany
/// przy każdej zmianie SyncStatus – zdarzenie przychodzi z wątku w tle, więc przez InvokeAsync.
/// </summary>
public partial class Dashboard
{
    protected override void OnInitialized() => Sync.Changed += OnSyncChanged;

    private void OnSyncChanged() => _ = InvokeAsync(StateHasChanged);

    public override void Dispose()
    {
        Sync.Changed -= OnSyncChanged;
        base.Dispose();
    }
}
