/*
 * Shows clarification items fetched from QueryService, renders at most Limit of them, and lets
 * editors select rows to change their status in bulk through WorkItemService. LoadAsync picks open
 * or resolved items from the _closed flag. SetStatus writes the change, clears the selection and
 * then calls ReloadAsync from the base class. Each row can expand its suggested reply or open a
 * DraftDialog, which Draft prefills from the source mail. The dialog sits outside the main div and
 * is rendered on every pass; only its Visible parameter shows or hides it.
 */
namespace AiWorker.Web.Components.Shared;

using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>Niejasne albo niepełne wiadomości do doprecyzowania: propozycje odpowiedzi, szkic odpowiedzi i zbiorcza zmiana statusu.</summary>
public class ClarificationBox : PageBase
{
    /// <summary>
    /// When true, the "show resolved" checkbox appears inside the bulk bar, or alone when the bulk
    /// bar is not rendered.
    /// </summary>
    [Parameter] public bool ShowClosedToggle { get; set; }
    /// <summary>
    /// Caps the number of rows rendered. The header count still scans all of _items, so with 150
    /// loaded items only 100 rows appear, but the open count covers all 150.
    /// </summary>
    [Parameter] public int Limit { get; set; } = 100;
    // Zaznaczenie do zbiorczej zmiany statusu niejasności.
    private readonly HashSet<long> _selected = [];
    /// <summary>
    /// Replaced as a whole on each LoadAsync.
    /// </summary>
    private IReadOnlyList<ClarificationVm> _items = [];
    /// <summary>
    /// Passed to GetClarificationsAsync and flipped only by the closed-toggle checkbox, which
    /// reloads right after.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Disables the bulk buttons while SetStatus is awaiting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Ids of rows whose suggested reply is expanded. This set is separate from the bulk selection.
    /// </summary>
    private readonly HashSet<long> _open = [];
    private bool _draftVisible;
    private string _to = "", _subject = "", _body = "";
    /// <summary>
    /// Together with _to, _subject and _body, this is passed to DraftDialog on each render; Draft
    /// fills all of them at once.
    /// </summary>
    private long? _messageId;

    /// <summary>
    /// Builds a new list on every access, and the render code reads it many times per pass. A Limit
    /// of zero or less gives an empty list.
    /// </summary>
    private List<ClarificationVm> Visible => _items.Take(Limit).ToList();

    /// <summary>
    /// False on an empty list, so the master checkbox is unchecked when nothing is shown. Selected
    /// ids outside Visible do not affect the result.
    /// </summary>
    private bool AllSelected => Visible.Count > 0 && Visible.All(c => _selected.Contains(c.Id));
    /// <summary>
    /// Open selected rows feed the Resolved button; SelectedClosed takes every other status and
    /// feeds the restore button.
    /// </summary>
    private List<long> SelectedOpen => Visible.Where(c => _selected.Contains(c.Id) && c.Status == ClarificationStatus.Open).Select(c => c.Id).ToList();
    private List<long> SelectedClosed => Visible.Where(c => _selected.Contains(c.Id) && c.Status != ClarificationStatus.Open).Select(c => c.Id).ToList();

    /// <summary>
    /// Remove returns false when the id was absent, so one call both adds and removes.
    /// </summary>
    private void Toggle(long id) { if (!_selected.Remove(id)) _selected.Add(id); }

    private void ToggleAll()
    {
        // Clear also drops selected ids that are not visible. Otherwise only the visible ids are
        // added.
        if (AllSelected) _selected.Clear();
        else foreach (var c in Visible) _selected.Add(c.Id);
    }

    /// <summary>
    /// The ids are computed when the button is clicked. The finally block resets _busy even if the
    /// update or reload throws, and the exception still propagates.
    /// </summary>
    private async Task SetStatus(List<long> ids, ClarificationStatus status)
    {
        _busy = true;
        try
        {
            await Use<WorkItemService>(s => s.SetClarificationStatusManyAsync(ids, status));
            // The selection is cleared before the reload, so the reloaded rows start unselected.
            _selected.Clear();
            await ReloadAsync();
        }
        finally { _busy = false; }
    }

    protected override async Task LoadAsync()
        => _items = await Use<QueryService, IReadOnlyList<ClarificationVm>>(q => q.GetClarificationsAsync(_closed));

    /// <summary>
    /// Uses the same Remove-or-Add toggle as Toggle, but on the expanded-reply set.
    /// </summary>
    private void ToggleOpen(long id) { if (!_open.Remove(id)) _open.Add(id); }

    /// <summary>
    /// Called only from the link that is rendered when MessageId has a value, which makes the
    /// null-forgiving Value access hold.
    /// </summary>
    private async Task Draft(ClarificationVm c)
    {
        var mail = await Use<QueryService, MailDetailVm?>(q => q.GetMailAsync(c.MessageId!.Value));
        // If the mail is not found, To stays empty and the subject is built from a null subject.
        _to = mail?.Message.SenderEmail ?? "";
        _subject = "RE: " + TextUtil.NormalizeSubject(mail?.Message.Subject);
        _body = c.SuggestedReply ?? "";
        _messageId = c.MessageId;
        // The dialog opens on the next render, when this flag reaches its Visible parameter.
        _draftVisible = true;
    }

    /// <summary>
    /// Each helper runs inside its own region, so its sequence numbers can restart at 0 without
    /// clashing with these ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "clarify");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, "Niejasne albo niepełne: do doprecyzowania ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "faint mono");
        builder.AddContent(6, $"({_items.Count(c => c.Status == ClarificationStatus.Open)})");
        builder.CloseElement();
        builder.CloseElement();

        // Without visible rows, the bulk bar gives way to a standalone closed toggle. This lets an
        // editor still switch views, but not while Loading.
        if (CanEdit && Visible.Count > 0)
        {
            builder.OpenRegion(7);
            RenderBulkBar(builder);
            builder.CloseRegion();
        }
        else if (CanEdit && ShowClosedToggle && !Loading)
        {
            builder.OpenRegion(8);
            RenderClosedToggle(builder, null);
            builder.CloseRegion();
        }

        foreach (var c in Visible)
        {
            builder.OpenRegion(9);
            RenderItem(builder, c);
            builder.CloseRegion();
        }

        // The empty-state note waits until loading ends, so it does not flash during a fetch.
        if (Visible.Count == 0 && !Loading)
            builder.AddMarkupContent(10, "<p class=\"muted\">Brak niejasności – wszystkie terminy i polecenia są kompletne.</p>");
        builder.CloseElement();

        builder.OpenComponent<DraftDialog>(11);
        builder.AddComponentParameter(12, "Title", "Prośba o doprecyzowanie");
        builder.AddComponentParameter(13, "To", _to);
        builder.AddComponentParameter(14, "Subject", _subject);
        builder.AddComponentParameter(15, "Body", _body);
        builder.AddComponentParameter(16, "MessageId", _messageId);
        builder.AddComponentParameter(17, "Visible", _draftVisible);
        // Writes the dialog's own visibility changes back, so closing it clears _draftVisible and
        // it does not reopen on the next render.
        builder.AddComponentParameter(18, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _draftVisible = value));
        builder.CloseComponent();
    }

    private void RenderBulkBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bulk-bar");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "inline");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "checked", AllSelected);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
        builder.CloseElement();
        builder.AddContent(8, $" Zaznacz wszystko ({Visible.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn small");
        // Disabled when no open row is selected or an update is running.
        builder.AddAttribute(12, "disabled", SelectedOpen.Count == 0 || _busy);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStatus(SelectedOpen, ClarificationStatus.Resolved)));
        builder.AddContent(14, "✓ Załatwione ");
        builder.AddContent(15, SelectedOpen.Count > 0 ? $"({SelectedOpen.Count})" : "");
        builder.CloseElement();

        // The restore button appears only when a non-open row is selected, which normally needs
        // the resolved view turned on.
        if (SelectedClosed.Count > 0)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn small ghost");
            builder.AddAttribute(18, "disabled", _busy);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStatus(SelectedClosed, ClarificationStatus.Open)));
            builder.AddContent(20, $"Przywróć ({SelectedClosed.Count})");
            builder.CloseElement();
        }

        if (_selected.Count > 0)
        {
            builder.OpenElement(21, "a");
            builder.AddAttribute(22, "href", "javascript:void(0)");
            builder.AddAttribute(23, "class", "small");
            // Clears every selected id, including ones that are not visible.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
            builder.AddContent(25, "wyczyść zaznaczenie");
            builder.CloseElement();
        }

        if (ShowClosedToggle)
        {
            builder.OpenRegion(26);
            RenderClosedToggle(builder, "margin-left:auto");
            builder.CloseRegion();
        }
        builder.CloseElement();
    }

    private void RenderClosedToggle(RenderTreeBuilder builder, string? style)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "inline small");
        if (style is not null) builder.AddAttribute(2, "style", style);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        // Together with CreateBinder and SetUpdatesAttributeName, this wires a two-way checkbox
        // binding by hand. A change stores the value, then reloads. The selection is not cleared
        // here.
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(_closed));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            _closed = value;
            await ReloadAsync();
        }, _closed));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(7, " pokaż załatwione");
        builder.CloseElement();
    }

    private void RenderItem(RenderTreeBuilder builder, ClarificationVm c)
    {
        // Any status other than Open counts as done, and the row is dimmed and badged.
        var done = c.Status != ClarificationStatus.Open;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "it");
        builder.AddAttribute(2, "style", done ? "opacity:.55" : "");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        // Read-only users see the checkboxes but cannot tick them.
        builder.AddAttribute(5, "disabled", !CanEdit);
        builder.AddAttribute(6, "title", "Zaznacz");
        builder.AddAttribute(7, "checked", _selected.Contains(c.Id));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(c.Id)));
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "grow");
        if (done)
            builder.AddMarkupContent(12, "<span class=\"badge ok\">załatwione</span>");
        builder.OpenElement(13, "b");
        builder.AddContent(14, c.Title);
        builder.AddContent(15, ":");
        builder.CloseElement();
        builder.AddContent(16, " ");
        builder.AddContent(17, c.Issue);

        // The missing-fields line is skipped for null, empty or whitespace text.
        if (!string.IsNullOrWhiteSpace(c.MissingFields))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "small muted");
            builder.AddContent(20, "Brakuje: ");
            builder.AddContent(21, c.MissingFields);
            builder.CloseElement();
        }

        // Rows without a suggested reply get none of the reply, draft or mail links.
        if (c.SuggestedReply != null)
        {
            if (_open.Contains(c.Id))
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "reply");
                builder.AddContent(24, c.SuggestedReply);
                builder.CloseElement();
            }

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "row small");
            builder.AddAttribute(27, "style", "margin-top:4px");

            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "href", "javascript:void(0)");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOpen(c.Id)));
            builder.AddContent(31, _open.Contains(c.Id) ? "ukryj propozycję" : "pokaż propozycję odpowiedzi");
            builder.CloseElement();

            // Drafting needs edit rights and a source message, while opening the mail only needs
            // the message id.
            if (CanEdit && c.MessageId.HasValue)
            {
                builder.OpenElement(32, "a");
                builder.AddAttribute(33, "href", "javascript:void(0)");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Draft(c)));
                builder.AddContent(35, "utwórz szkic odpowiedzi");
                builder.CloseElement();
            }

            if (c.MessageId is long messageId)
            {
                builder.OpenElement(36, "a");
                // A relative link built from the message id, for example "mail/42".
                builder.AddAttribute(37, "href", "mail/" + messageId);
                builder.AddContent(38, "otwórz mail");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
