/*
 * Lets a user describe in plain language how mail should be handled, turns that text into an
 * editable rule draft and saves it. Interpret sends the text and the optional MessageId to
 * UserRuleService.InterpretAsync and copies the draft's scope, value and actions into separate
 * working fields. The render method shows a review panel bound to those fields. Save merges the
 * edits back into the draft as a record copy, calls SaveAsync, shows a summary and then invokes
 * OnSaved. Each service call runs in its own DI scope, and _busy disables the inputs while a call
 * is pending.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Web.Components.Shared;

/// <summary>
/// Asystent "Naucz mnie": człowiek pisze, co ma się stać, model interpretuje to
/// w konkretną regułę, którą da się podejrzeć i odrzucić. Użyty w dwóch miejscach:
/// - przy jednym mailu (MessageId = wiadomość, Examples = konkrety)
/// - w ustawieniach AI (MessageId = null, reguła ogólna)
/// </summary>
public class TeachAssistant : ComponentBase
{
    /// <summary>Mail, dla którego uczymy (konkret) albo null = reguła ogólna.</summary>
    [Parameter] public long? MessageId { get; set; }
    /// <summary>
    /// Used only to decide whether the Sender scope option is offered; this component never sends
    /// it to a service.
    /// </summary>
    [Parameter] public string SenderEmail { get; set; }

    /// <summary>
    /// Invoked at the end of Save, after the component has reset its own state; with no handler
    /// attached, InvokeAsync does nothing.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>
    /// Message-specific phrasings are used when MessageId is set and general ones otherwise. A new
    /// array is built on every read.
    /// </summary>
    string[] Examples => MessageId.HasValue
        ? new[]
        {
            "taki mail jest OK, dodaj go do kalendarza",
            "mail OK – nie zwracaj uwagi, że pochodzi z zewnątrz",
            "wszystkie maile z tej domeny są bezpieczne",
            "maile od tego nadawcy są zawsze ważne",
            "nie twórz zadań z takich maili",
        }
        : new[]
        {
            "maile z domeny firma.example nie są z zewnątrz",
            "maile z tematem \"Newsletter\" są mało istotne",
            "zaproszenia na szkolenia dodawaj do kalendarza",
            "streszczenia pisz krócej, w jednym zdaniu",
        };

    // edytowana propozycja
    RuleDraft? _draft;
    /// <summary>
    /// _scope, _value and _actions are working copies of the draft's fields. The review panel edits
    /// only these, and only Save writes them back into a copy of the draft.
    /// </summary>
    RuleScope _scope;
    string _value;
    RuleAction _actions;
    /// <summary>
    /// Starts empty, which keeps the Dalej button disabled until text is entered; it is cleared
    /// again after a successful save.
    /// </summary>
    string _text = "";

    /// <summary>
    /// True while Interpret or Save runs; it disables the suggestion buttons, the textarea and the
    /// panel buttons, and switches the button captions.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Defaults to true, so saving applies the rule to earlier mail unless the user unticks it; it
    /// is passed straight to SaveAsync.
    /// </summary>
    bool _applyExisting = true;
    string? _result;

    [Inject] private AiWorker.Web.Auth.WebCurrentUser CurrentUser { get; set; } = null!;
    /// <summary>
    /// Creates a fresh DI scope for each Interpret or Save call; the scope and its services are
    /// disposed when that method returns.
    /// </summary>
    [Inject] private IServiceScopeFactory Scopes { get; set; } = null!;

    /// <summary>
    /// Fixes which flags get checkboxes and in what order. A draft flag not in this list has no
    /// checkbox, and Toggle leaves it set.
    /// </summary>
    static readonly RuleAction[] AllActions =
    {
        RuleAction.ToCalendar, RuleAction.DeprioritizeExternal,
        RuleAction.SkipTasks, RuleAction.Suppress, RuleAction.PriorityHigh, RuleAction.Prompt,
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card teach");
        __builder.AddMarkupContent(2, "<h3>🎓 Naucz asystenta</h3>\n    ");
        __builder.OpenElement(3, "p");
        __builder.AddAttribute(4, "class", "small muted");
        __builder.AddMarkupContent(5, "\n        Napisz zwykłym językiem, jak traktować ");
        __builder.AddContent(6, MessageId.HasValue ? "takie maile" : "maile");
        __builder.AddMarkupContent(7, " – asystent zapamięta to jako regułę\n        i zastosuje do kolejnych wiadomości");
        __builder.AddContent(8, MessageId.HasValue ? " (oraz do tej)" : "");
        __builder.AddMarkupContent(9, ".\n    ");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n    ");

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "suggest");
        foreach (var ex in Examples)
        {
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "disabled", _busy);
            // Clicking a suggestion only fills the textarea; the user still has to run Interpret.
            __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _text = ex; }));
            __builder.AddContent(16, ex);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "row");
        __builder.OpenElement(20, "textarea");
        __builder.AddAttribute(21, "class", "inp grow");
        __builder.AddAttribute(22, "style", "min-height:54px");
        __builder.AddAttribute(23, "placeholder", "np. taki mail jest OK, dodaj go do kalendarza");
        __builder.AddAttribute(24, "disabled", _busy);
        __builder.AddAttribute(25, "value", BindConverter.FormatValue(_text));
        // Bound on oninput rather than onchange, so the Dalej button enables while typing instead
        // of only after the field loses focus.
        __builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, v => _text = v, _text));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n        ");
        __builder.OpenElement(28, "button");
        __builder.AddAttribute(29, "class", "btn");
        __builder.AddAttribute(30, "disabled", _busy || string.IsNullOrWhiteSpace(_text));
        __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Interpret));
        // During Save _draft is set, so this caption stays "Dalej ›" and only the save button
        // shows the busy text.
        __builder.AddContent(32, _busy && _draft is null ? "Analizuję…" : "Dalej ›");
        __builder.CloseElement();
        __builder.CloseElement();

        // A non-null draft opens the review panel; Cancel and a successful Save set it back to
        // null.
        if (_draft is not null)
        {
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "teach-draft");
            __builder.OpenElement(35, "div");
            __builder.AddMarkupContent(36, "<b>Tak to rozumiem:</b> ");
            // The description is rebuilt from the working fields on every render, so it follows
            // edits to the scope, the value and the checkboxes.
            __builder.AddContent(37, RuleEngine.Describe(_scope, _value, _actions));
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n            ");

            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "form-grid");
            __builder.AddAttribute(41, "style", "grid-template-columns:150px 1fr;margin-top:10px");
            __builder.AddMarkupContent(42, "<label>Dotyczy</label>\n                ");
            __builder.OpenElement(43, "span");
            __builder.AddAttribute(44, "class", "row");
            __builder.OpenElement(45, "select");
            __builder.AddAttribute(46, "class", "inp");
            __builder.AddAttribute(47, "value", BindConverter.FormatValue(_scope));
            // The binder converts the selected option string back into a RuleScope value.
            __builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, v => _scope = v, _scope));
            __builder.SetUpdatesAttributeName("value");
            // Sender is offered only when a sender address is known, or when the draft already
            // uses Sender scope, so the select can still show its current value.
            if (SenderEmail != null || _scope == RuleScope.Sender)
            {
                __builder.OpenElement(49, "option");
                __builder.AddAttribute(50, "value", RuleScope.Sender);
                __builder.AddContent(51, "nadawcy");
                __builder.CloseElement();
            }
            __builder.OpenElement(52, "option");
            __builder.AddAttribute(53, "value", RuleScope.Domain);
            __builder.AddContent(54, "domeny");
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n                        ");
            __builder.OpenElement(56, "option");
            __builder.AddAttribute(57, "value", RuleScope.Subject);
            __builder.AddMarkupContent(58, "tematu zawierającego");
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n                        ");
            __builder.OpenElement(60, "option");
            __builder.AddAttribute(61, "value", RuleScope.All);
            __builder.AddContent(62, "wszystkich maili");
            __builder.CloseElement();
            __builder.CloseElement();
            // All needs no value, so the input is hidden; a value typed earlier stays in _value,
            // but Save sends null for All.
            if (_scope != RuleScope.All)
            {
                __builder.OpenElement(63, "input");
                __builder.AddAttribute(64, "class", "inp grow");
                __builder.AddAttribute(65, "value", BindConverter.FormatValue(_value));
                __builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, v => _value = v, _value));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\n                ");
            __builder.AddMarkupContent(68, "<label>Działania</label>\n                ");
            __builder.OpenElement(69, "span");
            __builder.AddAttribute(70, "class", "teach-actions");
            foreach (var a in AllActions)
            {
                __builder.OpenElement(71, "label");
                __builder.AddAttribute(72, "class", "inline");
                __builder.OpenElement(73, "input");
                __builder.AddAttribute(74, "type", "checkbox");
                __builder.AddAttribute(75, "checked", _actions.HasFlag(a));
                // The checkbox value arrives as a boxed bool and is cast directly; each box sets
                // or clears only its own flag.
                __builder.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(a, (bool)e.Value!)));
                __builder.CloseElement();
                __builder.AddContent(77, " ");
                // Only the first label from ActionLabels is shown for each flag.
                __builder.AddContent(78, RuleEngine.ActionLabels(a).First());
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(79, "\n            ");
            __builder.AddMarkupContent(80, "<div class=\"small muted\" style=\"margin-top:6px\">\n                Treść polecenia trafi też do modelu AI jako Twoja preferencja – działa nawet wtedy, gdy nie zaznaczysz żadnego działania.\n            </div>\n            ");

            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "row");
            __builder.AddAttribute(83, "style", "margin-top:10px");
            __builder.OpenElement(84, "label");
            __builder.AddAttribute(85, "class", "inline");
            __builder.OpenElement(86, "input");
            __builder.AddAttribute(87, "type", "checkbox");
            __builder.AddAttribute(88, "checked", BindConverter.FormatValue(_applyExisting));
            __builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, v => _applyExisting = v, _applyExisting));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(90, " zastosuj też do wcześniejszych maili (90 dni)");
            __builder.CloseElement();
            __builder.AddMarkupContent(91, "\n                <span class=\"grow\"></span>\n                ");
            __builder.OpenElement(92, "button");
            __builder.AddAttribute(93, "class", "btn ghost");
            __builder.AddAttribute(94, "disabled", _busy);
            // Cancel discards only the draft; the typed text stays and can be interpreted again.
            __builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _draft = null; }));
            __builder.AddContent(96, "Anuluj");
            __builder.CloseElement();
            __builder.AddMarkupContent(97, "\n                ");
            __builder.OpenElement(98, "button");
            __builder.AddAttribute(99, "class", "btn");
            // && binds tighter than ||, so saving is disabled when busy, or when the scope is not
            // All and the value is blank. Example: Domain scope with a value of "  " disables
            // saving; All scope never blocks on the value.
            __builder.AddAttribute(100, "disabled", _busy || _scope != RuleScope.All && string.IsNullOrWhiteSpace(_value));
            __builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            __builder.AddContent(102, _busy ? "Zapisuję…" : "Zapamiętaj i zastosuj");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_result != null)
        {
            __builder.OpenElement(103, "div");
            __builder.AddAttribute(104, "class", "pill-ok");
            __builder.AddAttribute(105, "style", "display:inline-block;margin-top:8px");
            __builder.AddContent(106, _result);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Sets or clears one flag and leaves the others alone. Example: starting from ToCalendar,
    /// turning SkipTasks on gives ToCalendar|SkipTasks, and turning it off again gives ToCalendar.
    /// </summary>
    void Toggle(RuleAction a, bool on) => _actions = on ? _actions | a : _actions & ~a;

    async Task Interpret()
    {
        _busy = true;
        // Clears the previous save confirmation so it is not shown next to a new draft.
        _result = null;
        // Unlike Save, this call does not copy the session principal into the new scope.
        using var scope = Scopes.CreateScope();
        var d = await scope.ServiceProvider.GetRequiredService<UserRuleService>()
            .InterpretAsync(_text, MessageId);
        _draft = d;
        // Copying the values into working fields keeps later edits away from the stored draft
        // until Save.
        _scope = d.Scope;
        _value = d.ScopeValue;
        _actions = d.Actions;
        // _busy is reset only after the working fields are filled, so the panel and the re-enabled
        // controls appear in the same render.
        _busy = false;
    }

    async Task Save()
    {
        _busy = true;
        using var scope = Scopes.CreateScope();
        // nowy zakres nie zna zalogowanego użytkownika – przekaż konto z sesji
        scope.ServiceProvider.GetRequiredService<AiWorker.Web.Auth.WebCurrentUser>().Principal = CurrentUser.Principal;
        // The with expression copies the draft with the edited scope, value and actions and keeps
        // its other fields. All stores null; other scopes store the trimmed value, so "
        // newsletter " becomes "newsletter".
        var draft = _draft! with
        {
            Scope = _scope,
            ScopeValue = _scope == RuleScope.All ? null : _value?.Trim(),
            Actions = _actions,
        };
        // MessageId and _applyExisting are passed through unchanged alongside the merged draft.
        var result = await scope.ServiceProvider.GetRequiredService<UserRuleService>()
            .SaveAsync(draft, MessageId, _applyExisting);

        // Builds the confirmation from the rule summary plus optional parts. The count part
        // appears only above zero; for example, Corrected = 3 adds " Zastosowano do 3
        // wiadomości.". The requeue note appears only when SourceRequeued is true.
        _result = "✓ Zapamiętano: " + result.Rule.Summary
                  + (result.Corrected > 0 ? $" Zastosowano do {result.Corrected} wiadomości." : "")
                  + (result.SourceRequeued ? " Ten mail zostanie przeanalizowany ponownie." : "");
        // State is reset before OnSaved runs, so the panel is already closed and the textarea
        // empty when the parent's handler executes.
        _draft = null;
        _text = "";
        _busy = false;
        await OnSaved.InvokeAsync();
    }
}
