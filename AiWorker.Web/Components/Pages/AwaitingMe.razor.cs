/*
 * Lists messages still waiting for the user's reply, each with sender, waiting time, subject,
 * summary and a risk badge. `LoadAsync` fills `_items` from `QueryService`. For users who may
 * edit, every row offers two actions. "Reply (AI)" opens a single shared `DraftDialog` and fills
 * it with a reply generated by `DraftService`. The check-mark button marks the message handled
 * through `WorkItemService` and reloads the list. The dialog is driven entirely by the `_to`,
 * `_subject`, `_body`, `_messageId`, `_generating` and `_draft` fields, which `Reply` sets before
 * and after generation.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;
using AiWorker.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AiWorker.Web.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/czekaja")]
public class AwaitingMe : PageBase
{
    /// <summary>
    /// Starts empty so the first render, before loading finishes, shows a zero count and no rows.
    /// </summary>
    private IReadOnlyList<AwaitingMeItem> _items = Array.Empty<AwaitingMeItem>();
    /// <summary>
    /// `_draft` is the dialog's visibility and `_generating` tells it a body is still being
    /// produced.
    /// </summary>
    private bool _draft; private bool _generating;
    /// <summary>
    /// Recipient, subject and body handed to the draft dialog; overwritten on each `Reply` call.
    /// </summary>
    private string _to = "", _subject = "", _body = "";
    private long? _messageId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Kto czeka na mnie – AI Workplace Assistant")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "section-head");
        builder.AddMarkupContent(6, "<h1>Kto czeka na mnie</h1>\n    ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "count");
        builder.AddContent(9, _items.Count);
        builder.AddMarkupContent(10, " wątków");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.AddMarkupContent(12, "<div class=\"section-desc\">Wiadomości wymagające Twojej odpowiedzi, na które w wątku nie ma jeszcze Twojej wiadomości. Ryzyko = dni robocze oczekiwania × priorytet (VIP podnosi ryzyko).</div>\n\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "table-wrap");
        builder.OpenElement(15, "table");
        builder.AddAttribute(16, "class", "t");
        builder.AddMarkupContent(17, "<thead><tr><th style=\"width:6px\"></th><th>Kto</th><th>Czeka</th><th>Sprawa</th><th>Ryzyko</th><th></th></tr></thead>\n        ");
        builder.OpenElement(18, "tbody");
        foreach (var item in _items)
        {
            builder.OpenElement(19, "tr");
            builder.OpenElement(20, "td");
            // The narrow first column is a coloured stripe whose class comes from the item's risk
            // level.
            builder.AddAttribute(21, "class", "stripe " + Labels.Css(item.Risk));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                    ");

            builder.OpenElement(23, "td");
            builder.OpenElement(24, "b");
            builder.AddContent(25, item.Sender);
            builder.CloseElement();
            if (item.IsVip)
                builder.AddMarkupContent(26, "<span class=\"badge purple\">VIP</span>");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "sub mono");
            builder.AddContent(29, item.SenderEmail);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n                    ");

            builder.OpenElement(31, "td");
            builder.AddAttribute(32, "class", "nowrap");
            builder.OpenElement(33, "span");
            // Timer colour from the risk enum's numeric value: 3 or more gives "late", 2 gives
            // "soon", and anything lower gives "ok".
            builder.AddAttribute(34, "class", "timer " + ((int)item.Risk >= 3 ? "late" : (int)item.Risk >= 2 ? "soon" : "ok"));
            builder.AddContent(35, Labels.DaysAgo(item.WorkingDays));
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                        ");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "sub");
            builder.AddContent(39, "od ");
            builder.AddContent(40, item.ReceivedAt.ToString("dd.MM HH:mm"));
            builder.CloseElement();
            // The reminders line is rendered only for a positive count.
            if (item.Reminders > 0)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "sub due-late");
                builder.AddContent(43, "ponaglenia: ");
                builder.AddContent(44, item.Reminders);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                    ");

            builder.OpenElement(46, "td");
            builder.OpenElement(47, "a");
            // Relative link built from the message id, for example id 42 gives "mail/42".
            builder.AddAttribute(48, "href", "mail/" + item.MessageId);
            builder.AddContent(49, TextUtil.NormalizeSubject(item.Subject));
            builder.CloseElement();
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "sub");
            builder.AddContent(52, item.Summary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                    ");

            builder.OpenElement(54, "td");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "badge " + Labels.Css(item.Risk));
            builder.AddContent(57, Labels.Label(item.Risk));
            builder.CloseElement();
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "sub mono");
            builder.AddContent(60, "priorytet ");
            builder.AddContent(61, item.Score);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                    ");

            builder.OpenElement(63, "td");
            builder.AddAttribute(64, "class", "nowrap");
            // Action buttons are rendered only when `CanEdit` is true; read-only users see an
            // empty cell.
            if (CanEdit)
            {
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "class", "btn small");
                // The lambda captures the `foreach` variable, which C# creates fresh on each
                // iteration, so every button acts on its own row.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reply(item)));
                builder.AddContent(68, "Odpowiedz (AI)");
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n                            ");
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "class", "btn small ghost");
                builder.AddAttribute(72, "title", "Załatwione bez odpowiedzi");
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handled(item)));
                builder.AddMarkupContent(74, "✓");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // The "nobody is waiting" row is suppressed while loading so it does not flash before data
        // arrives.
        if (_items.Count == 0 && !Loading)
            builder.AddMarkupContent(75, "<tr><td></td><td colspan=\"5\" class=\"muted\">Nikt nie czeka na Twoją odpowiedź. 🎉</td></tr>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n");

        // One dialog instance serves every row; its content changes only through the fields set in
        // `Reply`.
        builder.OpenComponent<DraftDialog>(77);
        builder.AddComponentParameter(78, "Title", "Projekt odpowiedzi");
        builder.AddComponentParameter(79, "To", _to);
        builder.AddComponentParameter(80, "Subject", _subject);
        builder.AddComponentParameter(81, "Body", _body);
        builder.AddComponentParameter(82, "MessageId", _messageId);
        builder.AddComponentParameter(83, "Generating", _generating);
        builder.AddComponentParameter(84, "Visible", _draft);
        // Two-way binding for visibility: when the dialog closes itself, `_draft` is updated so
        // the next render keeps it hidden.
        builder.AddComponentParameter(85, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _draft = value));
        builder.CloseComponent();
    }

    protected override async Task LoadAsync()
    {
        // Replaces the whole list; this is also what a reload after marking an item handled ends
        // up showing.
        _items = await Use((QueryService q) => q.GetAwaitingMeAsync());
    }

    private async Task Reply(AwaitingMeItem a)
    {
        _to = a.SenderEmail;
        // The reply subject is the normalized original subject with a single "RE: " prefix added.
        _subject = "RE: " + TextUtil.NormalizeSubject(a.Subject);
        _messageId = a.MessageId;
        // Clears the previous body and opens the dialog in the generating state, rendering
        // immediately so the user sees it before the potentially slow generation.
        _body = ""; _generating = true; _draft = true; StateHasChanged();
        // After generation completes, the event handler's completion triggers the re-render that
        // shows the body in the dialog.
        _body = await Use((DraftService d) => d.GenerateReplyAsync(a.MessageId));
        _generating = false;
    }

    /// <summary>Oznacza wiadomość jako załatwioną bez odpowiedzi — znika z listy.</summary>
    private async Task Handled(AwaitingMeItem a)
    {
        // Marks the message handled first, then reloads so the list reflects the stored state
        // rather than removing the row locally.
        await Use((WorkItemService s) => s.SetMessageHandledAsync(a.MessageId, true));
        await ReloadAsync();
    }
}
