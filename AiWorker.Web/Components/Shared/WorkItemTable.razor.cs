using Microsoft.AspNetCore.Components;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web.Components.Shared;

/// <summary>Tabela obowiązków (zobowiązań lub zadań) ze znacznikiem priorytetu,
/// statusem, źródłem i paskiem masowych akcji. Stan własny - widok macierzysty
/// dostaje gotową akcję ustawienia statusu przez <see cref="OnSetDone"/>.</summary>
public partial class WorkItemTable : ComponentBase
{
    /// <summary>
    /// Holds ids rather than items, so the selection survives a parent refresh; OnParametersSet
    /// drops ids that are no longer listed.
    /// </summary>
    private readonly HashSet<long> _selected = new();
    /// <summary>
    /// True while OnSetDone runs, which disables the bulk buttons so a second click cannot resend
    /// the same items.
    /// </summary>
    private bool _busy;

    [Parameter] public IReadOnlyList<WorkItemVm> Items { get; set; } = Array.Empty<WorkItemVm>();
    [Parameter] public WorkItemKind Kind { get; set; }

    /// <summary>Możliwość zmiany statusu (wymaga uprawnienia widoku).</summary>
    [Parameter] public bool CanEdit { get; set; } = true;

    /// <summary>Ustawienie statusu zaznaczonych: done=true - Done/Fulfilled,
    /// done=false - z powrotem do otwartych.</summary>
    [Parameter] public EventCallback<(IReadOnlyList<WorkItemVm> Items, bool Done)> OnSetDone { get; set; }

    private bool AllSelected => Items.Count > 0 && Items.All(i => _selected.Contains(i.Id));
    /// <summary>
    /// Open means any status other than Done or Fulfilled, so these two lists split the selection
    /// without overlap.
    /// </summary>
    private List<WorkItemVm> SelectedOpen => Items.Where(i => _selected.Contains(i.Id)
        && i.Status is not (WorkItemStatus.Done or WorkItemStatus.Fulfilled)).ToList();
    private List<WorkItemVm> SelectedClosed => Items.Where(i => _selected.Contains(i.Id)
        && i.Status is WorkItemStatus.Done or WorkItemStatus.Fulfilled).ToList();

    /// <summary>Zaznaczenie jest kontrolowane odświeżaniem - usuwamy z niego
    /// pozycje, które już nie są na liście.</summary>
    protected override void OnParametersSet()
        => _selected.IntersectWith(Items.Select(i => i.Id));

    private void Select(long id, bool on)
    {
        if (on)
        {
            _selected.Add(id);
        }
        else
        {
            _selected.Remove(id);
        }
    }

    /// <summary>
    /// Checking selects every listed id, and unchecking clears the whole selection.
    /// </summary>
    private void ToggleAll(ChangeEventArgs e)
    {
        if ((bool)e.Value!)
        {
            _selected.UnionWith(Items.Select(i => i.Id));
        }
        else
        {
            _selected.Clear();
        }
    }

    private async Task MarkDone()
    {
        await Apply(SelectedOpen, true);
    }

    private async Task Reopen()
    {
        await Apply(SelectedClosed, false);
    }

    /// <summary>
    /// An empty list returns before the callback, so the parent is never called with no items.
    /// </summary>
    private async Task Apply(List<WorkItemVm> items, bool done)
    {
        if (items.Count == 0)
        {
            return;
        }

        _busy = true;
        try
        {
            // Ids are deselected only after the callback completes; if it throws, the selection
            // stays for a retry, and finally still resets _busy.
            await OnSetDone.InvokeAsync((items, done));
            foreach (var i in items)
            {
                _selected.Remove(i.Id);
            }
        }
        finally
        {
            _busy = false;
        }
    }
}
