/*
 * Renders a table of items delegated to others, with a bulk bar above it for selecting rows and
 * marking them done or reopening them together, plus a per-row remind button. Selection is kept as
 * a set of item ids that lives across renders. OnParametersSet trims that set to the ids in the
 * current Items. The bulk buttons split the selection into open and closed items and pass the list
 * to the parent through OnSetDone. The parent does the actual saving.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AiWorker.Web.Components.Shared;

/// <summary>
/// Sekcja "Delegowanie" — sprawy zlecone innym, z kolumną "Stan" w ludzkich
/// słowach i paskiem priorytetu. Tabela z zaznaczaniem wielu linii (zaznaczone
/// można oznaczyć zbiorczo jako zrobione / przywrócić) i przypominaniem.
/// </summary>
public class DelegationTable : ComponentBase
{
    [Parameter] public IReadOnlyList<WorkItemVm> Items { get; set; } = Array.Empty<WorkItemVm>();
    [Parameter] public bool CanEdit { get; set; } = true;
    [Parameter] public bool ShowActions { get; set; } = true;

    /// <summary>Zaznaczone wykonane / przywrócone — rodzic zapisuje na raz.</summary>
    [Parameter] public EventCallback<(IReadOnlyList<WorkItemVm> Items, bool Done)> OnSetDone { get; set; }
    [Parameter] public EventCallback<WorkItemVm> OnRemind { get; set; }

    /// <summary>
    /// Holds ids rather than view models, so a selection survives when the parent hands in fresh
    /// WorkItemVm instances for the same items.
    /// </summary>
    private readonly HashSet<long> _selected = new();
    /// <summary>
    /// True while the parent's OnSetDone callback is running; the bulk buttons are disabled
    /// meanwhile to stop a second submit.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// False for an empty list, so the select-all box is never shown checked when there is nothing
    /// to select.
    /// </summary>
    private bool AllSelected => Items.Count > 0 && Items.All(i => _selected.Contains(i.Id));
    /// <summary>
    /// Selected items that are neither Done nor Cancelled; these are the ones "mark done" acts on.
    /// </summary>
    private List<WorkItemVm> SelectedOpen => Items.Where(i => _selected.Contains(i.Id) && i.Status is not (WorkItemStatus.Done or WorkItemStatus.Cancelled)).ToList();
    /// <summary>
    /// The complement of SelectedOpen within the selection: selected items that are Done or
    /// Cancelled, which "reopen" acts on.
    /// </summary>
    private List<WorkItemVm> SelectedClosed => Items.Where(i => _selected.Contains(i.Id) && i.Status is WorkItemStatus.Done or WorkItemStatus.Cancelled).ToList();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // The bulk bar is hidden for read-only views and for empty lists, since there would be
        // nothing to act on.
        if (CanEdit && Items.Count > 0)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "bulk-bar");

            b.OpenElement(2, "label");
            b.AddAttribute(3, "class", "inline");
            b.OpenElement(4, "input");
            b.AddAttribute(5, "type", "checkbox");
            b.AddAttribute(6, "checked", AllSelected);
            b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
            b.CloseElement();
            b.AddContent(8, " Zaznacz wszystko (");
            b.AddContent(9, Items.Count);
            b.AddContent(10, ")");
            b.CloseElement();
            b.AddMarkupContent(11, "\n        ");

            // Counted once per render and reused, so the disabled state and the "(n)" label always
            // agree.
            var openCount = SelectedOpen.Count;
            b.OpenElement(12, "button");
            b.AddAttribute(13, "class", "btn small");
            b.AddAttribute(14, "disabled", openCount == 0 || _busy);
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkDone));
            b.AddMarkupContent(16, "✓ Zrobione ");
            b.AddContent(17, openCount > 0 ? $"({openCount})" : "");
            b.CloseElement();

            var closedCount = SelectedClosed.Count;
            // The reopen button is only rendered when at least one closed item is selected, unlike
            // the done button, which stays visible but disabled.
            if (closedCount > 0)
            {
                b.OpenElement(18, "button");
                b.AddAttribute(19, "class", "btn small ghost");
                b.AddAttribute(20, "disabled", _busy);
                b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reopen));
                b.AddMarkupContent(22, "Przywróć (");
                b.AddContent(23, closedCount);
                b.AddContent(24, ")");
                b.CloseElement();
            }

            if (_selected.Count > 0)
            {
                b.OpenElement(25, "a");
                b.AddAttribute(26, "href", "javascript:void(0)");
                b.AddAttribute(27, "class", "small");
                // Clearing needs no further call, because Blazor re-renders the component after an
                // event handler finishes.
                b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
                b.AddMarkupContent(29, "wyczyść zaznaczenie");
                b.CloseElement();
            }

            b.CloseElement();
        }

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "table-wrap");
        b.OpenElement(32, "table");
        b.AddAttribute(33, "class", "t");

        b.OpenElement(34, "thead");
        b.OpenElement(35, "tr");
        b.AddMarkupContent(36, "<th style=\"width:6px\"></th>\n                ");
        b.AddMarkupContent(37, "<th class=\"check\">Zaznacz</th>\n                ");
        b.AddMarkupContent(38, "<th>Co zleciłeś / o co prosiłeś</th>\n                ");
        b.AddMarkupContent(39, "<th>Do kogo, kiedy</th>\n                ");
        b.AddMarkupContent(40, "<th>Stan</th>");
        if (ShowActions) b.AddMarkupContent(41, "<th></th>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(42, "\n        ");

        b.OpenElement(43, "tbody");
        foreach (var w in Items)
        {
            var closed = w.Status is WorkItemStatus.Done or WorkItemStatus.Cancelled;
            // Status overrides priority for the left colour stripe: Overdue gives "crit", Reminded
            // gives "med", and every other status falls back to the priority's CSS class.
            var stripe = w.Status == WorkItemStatus.Overdue ? "crit"
                : w.Status == WorkItemStatus.Reminded ? "med"
                : Labels.Css(w.Priority);

            b.OpenElement(44, "tr");
            // Concatenation can leave a stray space, for example " selected" for an open selected
            // row; browsers ignore it in the class list.
            b.AddAttribute(45, "class", (closed ? "closed" : "") + " " + (_selected.Contains(w.Id) ? "selected" : ""));
            // Keying the row by Id lets the diff match rows to items when the list is reordered or
            // filtered. The checkbox and classes then stay with the right item instead of the
            // right position.
            b.SetKey(w.Id);

            b.OpenElement(46, "td");
            b.AddAttribute(47, "class", "stripe " + stripe);
            b.CloseElement();
            b.AddMarkupContent(48, "\n                    ");

            b.OpenElement(49, "td");
            b.AddAttribute(50, "class", "check");
            b.OpenElement(51, "input");
            b.AddAttribute(52, "type", "checkbox");
            b.AddAttribute(53, "checked", _selected.Contains(w.Id));
            b.AddAttribute(54, "disabled", !CanEdit);
            // Each loop iteration has its own w, so the handler selects the id of this row. A
            // checkbox change event carries a bool in Value.
            b.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Select(w.Id, (bool)e.Value!)));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(56, "\n                    ");

            b.OpenElement(57, "td");
            if (w.IsNew) b.AddMarkupContent(58, "<span class=\"badge new\">nowe</span>");
            b.AddContent(59, w.Title);
            b.AddMarkupContent(60, "\n                        ");
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "sub");
            b.AddContent(63, "Oczekujesz: ");
            b.AddContent(64, w.Description ?? "odpowiedzi");
            b.CloseElement();
            // The deadline line is rendered only when DueAt has a value.
            if (w.DueAt is DateTime due)
            {
                b.OpenElement(65, "div");
                b.AddAttribute(66, "class", "sub");
                b.AddContent(67, "Termin: ");
                b.OpenElement(68, "span");
                // Marked late only while the item is still open and its deadline has passed; for
                // example, a Done item due yesterday keeps the normal "due" style.
                b.AddAttribute(69, "class", due < DateTime.Now && !closed ? "due-late" : "due");
                b.AddContent(70, Labels.ShortDue(due, w.DueHasTime));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(71, "\n                    ");

            b.OpenElement(72, "td");
            b.AddContent(73, w.Counterparty ?? "—");
            b.AddMarkupContent(74, "\n                        ");
            b.OpenElement(75, "div");
            b.AddAttribute(76, "class", "due");
            // Shows creation time as day.month and hours:minutes without the year, e.g. "07.03
            // 14:05".
            b.AddContent(77, w.CreatedAt.ToString("dd.MM HH:mm"));
            b.CloseElement();
            b.AddMarkupContent(78, "\n                        ");
            b.OpenElement(79, "div");
            b.AddAttribute(80, "class", "sub");
            // Age of the item in working days from creation until now, as computed by
            // PriorityScorer.WorkingDays.
            b.AddContent(81, PriorityScorer.WorkingDays(w.CreatedAt, DateTime.Now));
            b.AddContent(82, " dni rob.");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(83, "\n                    ");

            b.OpenElement(84, "td");
            b.OpenElement(85, "span");
            b.AddAttribute(86, "class", "badge " + Labels.Css(w.Status));
            b.AddContent(87, Labels.Label(w.Status));
            b.CloseElement();
            if (w.AnswerSummary != null)
            {
                b.OpenElement(88, "div");
                b.AddAttribute(89, "class", "sub");
                b.AddContent(90, w.AnswerSummary);
                b.CloseElement();
            }
            b.CloseElement();

            if (ShowActions)
            {
                b.OpenElement(91, "td");
                b.AddAttribute(92, "class", "nowrap");
                // Reminding is offered only for items still awaiting an answer (Waiting) or past
                // their deadline (Overdue), and only when editing is allowed.
                if (CanEdit && w.Status is WorkItemStatus.Waiting or WorkItemStatus.Overdue)
                {
                    b.OpenElement(93, "button");
                    b.AddAttribute(94, "class", "btn small outline");
                    b.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemind.InvokeAsync(w)));
                    b.AddContent(96, "Przypomnij");
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.CloseElement();
        }
        // A placeholder row is added when Items is empty: one empty cell under the stripe column,
        // then a message spanning the next four columns.
        if (Items.Count == 0)
            b.AddMarkupContent(97, "<tr><td></td><td colspan=\"4\" class=\"muted\">Brak pozycji.</td></tr>");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Drops selected ids that are no longer in Items, so counts and bulk actions never include
    /// vanished rows. For example, a selection of {1,2,3} with new Items {2,3,4} becomes {2,3}.
    /// </summary>
    protected override void OnParametersSet()
        => _selected.IntersectWith(Items.Select(i => i.Id));

    private void Select(long id, bool on)
    {
        if (on) _selected.Add(id); else _selected.Remove(id);
    }

    private void ToggleAll(ChangeEventArgs e)
    {
        // Checking adds every listed id to any existing selection; unchecking clears the whole
        // selection, not just the listed ids.
        if ((bool)e.Value!) _selected.UnionWith(Items.Select(i => i.Id)); else _selected.Clear();
    }

    private async Task MarkDone() => await Apply(SelectedOpen, done: true);
    private async Task Reopen() => await Apply(SelectedClosed, done: false);

    private async Task Apply(List<WorkItemVm> items, bool done)
    {
        // An empty list returns at once, so the parent is never called with nothing to save.
        if (items.Count == 0) return;
        _busy = true;
        try
        {
            // The list is built from the selection before the await, so toggles made while the
            // parent saves do not change what is sent.
            await OnSetDone.InvokeAsync((items, done));
            // Selection is removed only after the callback completes. If it throws, the items stay
            // selected for a retry, and finally still clears _busy.
            foreach (var i in items) _selected.Remove(i.Id);
        }
        finally { _busy = false; }
    }
}
