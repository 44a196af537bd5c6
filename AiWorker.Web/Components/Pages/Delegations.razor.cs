/*
 * Renders the delegations page at /zlecone, listing delegation work items loaded through
 * QueryService and showing how many are open and how many are closed. The checkbox, the table's
 * done toggle and a saved reminder draft each change state and then await ReloadAsync. Remind asks
 * DraftService for a reminder for one item and fills the fields passed to DraftDialog. Setting
 * _draft opens the dialog, and VisibleChanged clears it again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Components.Shared;

namespace AiWorker.Web.Components.Pages;

[Route("/zlecone")]
public class Delegations : PageBase
{
    /// <summary>
    /// Starts as an empty array, so the open-item count and the table can render before the first
    /// load finishes.
    /// </summary>
    private IReadOnlyList<WorkItemVm> _items = Array.Empty<WorkItemVm>();
    /// <summary>
    /// Mirrors the "show closed" checkbox and is passed to the query as showClosed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Dialog visibility flag: Remind sets it to true and DraftDialog resets it through
    /// VisibleChanged.
    /// </summary>
    private bool _draft;
    /// <summary>
    /// Filled by CountClosedAsync whatever the filter, so the checkbox label shows the closed total
    /// even while closed items are hidden.
    /// </summary>
    private int _closedCount;
    /// <summary>
    /// Reminder draft state handed to the dialog; _workItemId links a saved draft back to its work item
    /// and stays null until a reminder is prepared.
    /// </summary>
    private string _to = "", _subject = "", _body = ""; private long? _workItemId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Zlecone przeze mnie – AI Workplace Assistant")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "section-head");
        builder.AddMarkupContent(6, "<h1>Zlecone przez Ciebie i oczekiwane odpowiedzi</h1>\r\n    ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "count");
        // Only AwaitingReply and NoResponse count as open. For example, 3 awaiting, 1 without
        // response and 2 closed items loaded gives "4 otwartych".
        builder.AddContent(9, _items.Count(i => i.Status is WorkItemStatus.AwaitingReply or WorkItemStatus.NoResponse));
        builder.AddContent(10, " otwartych");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "tools");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "inline");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "checkbox");
        // Two-way binding: the binder stores the new value in _closed before reloading, so the
        // reload uses the new filter.
        builder.AddAttribute(18, "checked", BindConverter.FormatValue(_closed));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder<bool>(this, async value =>
        {
            _closed = value;
            await ReloadAsync();
        }, _closed));
        // Tells the renderer that the browser updates "checked" itself, which keeps the rendered
        // value and the input's real state matched.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(20, " pokaż zamknięte (");
        builder.AddContent(21, _closedCount);
        builder.AddContent(22, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n");
        builder.AddMarkupContent(24, "<div class=\"section-desc\">\r\n    Na podstawie wysłanych wiadomości: komu co zleciłeś lub o co prosiłeś. Statusy:\r\n    <span class=\"badge info\">czekam na odpowiedź</span> <span class=\"badge ok\">odpowiedział(a)</span>\r\n    <span class=\"badge crit\">brak reakcji</span> <span class=\"badge ok\">wykonano</span>. Zaznacz, gdy sprawa jest zamknięta.\r\n</div>\r\n");

        builder.OpenComponent<DelegationTable>(25);
        builder.AddComponentParameter(26, "Items", _items);
        builder.AddComponentParameter(27, "CanEdit", CanEdit);
        // The table raises the selected items together with the target done flag as a single
        // tuple, which SetDone unpacks.
        builder.AddComponentParameter(28, "OnSetDone", EventCallback.Factory.Create<(IReadOnlyList<WorkItemVm>, bool)>(this, SetDone));
        builder.AddComponentParameter(29, "OnRemind", EventCallback.Factory.Create<WorkItemVm>(this, Remind));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n");

        builder.OpenComponent<DraftDialog>(31);
        builder.AddComponentParameter(32, "Title", "Przypomnienie");
        builder.AddComponentParameter(33, "To", _to);
        builder.AddComponentParameter(34, "Subject", _subject);
        builder.AddComponentParameter(35, "Body", _body);
        builder.AddComponentParameter(36, "WorkItemId", _workItemId);
        builder.AddComponentParameter(37, "OnSaved", EventCallback.Factory.Create(this, ReloadAsync));
        builder.AddComponentParameter(38, "Visible", _draft);
        // Keeps _draft in step when the dialog closes itself, so the next render does not pass a
        // stale true back as Visible.
        builder.AddComponentParameter(39, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _draft = value; }));
        builder.CloseComponent();
    }

    protected override async Task LoadAsync()
    {
        // Both queries run one after the other inside the same Use callback. The item list follows
        // _closed, but the closed count does not.
        await Use<QueryService>(async q => {
            _items = await q.GetWorkItemsAsync(WorkItemKind.Delegation, showClosed: _closed);
            _closedCount = await q.CountClosedAsync(WorkItemKind.Delegation);
        });
    }

    private async Task SetDone((IReadOnlyList<WorkItemVm> list, bool done) e)
    {
        // All selected ids are collected into one list and updated in a single call, with the done
        // flag forwarded unchanged.
        await Use<WorkItemService>(s => s.SetStatusManyAsync(e.list.Select(i => i.Id).ToList(), e.done));
        await ReloadAsync();
    }

    private async Task Remind(WorkItemVm w)
    {
        // The fourth value in the returned tuple is discarded. Only recipient, subject and body
        // reach the dialog.
        var (to, subject, body, _) = await Use<DraftService, (string, string, string, string)>(d => d.BuildReminderAsync(w.Id));
        // _workItemId links a saved draft to this item. Setting _draft last opens the dialog with
        // the fields already filled.
        _to = to; _subject = subject; _body = body; _workItemId = w.Id; _draft = true;
    }
}
