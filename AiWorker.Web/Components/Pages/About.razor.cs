/*
 * Renders the About page: program description, version and build date, the configured AI model
 * names, a manual update check, the licence text and a donation card with a copy-to-clipboard
 * button. Apart from the model names, which come from injected options, the page needs no data
 * load. Its only shared state is a few private fields: `_checking`, `_updateMsg`, `_updateErr` and
 * `_upd` drive the update box, and `_copied` drives the copy button. `CheckUpdates` asks
 * `AppVersionInfo` to start a check and then polls `AppVersionInfo.Updates` until the last-check
 * timestamp changes or the wait runs out.
 */
using System.Text.Json;
using AiWorker.Core.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace AiWorker.Web.Components.Pages;

[Route("/o-programie")]
public class About : PageBase
{
    /// <summary>
    /// Bound application options; only the Ollama chat and embedding model names are read from it,
    /// on every render, to fill the model row.
    /// </summary>
    [Inject] private Microsoft.Extensions.Options.IOptions<Core.Options.AiWorkerOptions> Opts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Displayed in the donation card only; `CopyPhone` writes its own digits-only literal to the
    /// clipboard, so changing this constant alone does not change what gets copied.
    /// </summary>
    private const string BlikPhone = "+48 500 600 700";
    private bool _copied;
    /// <summary>
    /// Snapshot of update status taken when the component is created and refreshed only inside the
    /// `CheckUpdates` polling loop, so the "last check" line reflects the state at page creation
    /// until a check is run here.
    /// </summary>
    private AppVersionInfo.UpdateState _upd = AppVersionInfo.Updates;
    /// <summary>
    /// While true, the update button is disabled and relabelled, which keeps the UI from starting a
    /// second overlapping poll.
    /// </summary>
    private bool _checking;
    private bool _updateErr;
    private string? _updateMsg;

    /// <summary>
    /// Blazor diffs renders by these sequence numbers, so each must stay a fixed literal unique to
    /// its source position; conditional blocks reuse the same numbers on every render, and new
    /// elements need fresh numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "O programie – AI Workplace Assistant")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "about");
        builder.AddMarkupContent(6, "<div class=\"card about-head\"><div class=\"about-logo\">AI</div>\r\n        <div><h2>AI Workplace Assistant</h2>\r\n            <div class=\"muted\">Lokalny asystent poczty z AI – analiza maili, zadania, kalendarz i wyszukiwanie wiedzy bez wysyłania danych do chmury.</div></div></div>\r\n\r\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "grid grid-2");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card");
        builder.AddMarkupContent(11, "<h3>Informacje o programie</h3>\r\n            ");
        builder.OpenElement(12, "dl");
        builder.AddAttribute(13, "class", "kv");
        builder.AddMarkupContent(14, "<dt>Twórca</dt>");
        builder.AddMarkupContent(15, "<dd><b>Jan Nowak</b></dd>\r\n                ");
        builder.AddMarkupContent(16, "<dt>Strona www</dt>");
        builder.AddMarkupContent(17, "<dd><a href=\"https://author.example\" target=\"_blank\" rel=\"noopener\">author.example</a></dd>\r\n                ");
        builder.AddMarkupContent(18, "<dt>Kontakt</dt>");
        builder.AddMarkupContent(19, "<dd><a href=\"mailto:info@author.example\">info@author.example</a></dd>\r\n                ");
        builder.AddMarkupContent(20, "<dt>Wersja</dt>");
        builder.OpenElement(21, "dd");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "mono");
        builder.AddContent(24, AppVersionInfo.Version);
        builder.CloseElement();
        builder.AddContent(25, " ");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "small muted");
        builder.AddContent(28, "(kompilacja ");
        builder.AddContent(29, AppVersionInfo.BuildDate.ToString("dd.MM.yyyy"));
        builder.AddContent(30, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n                ");
        builder.AddMarkupContent(32, "<dt>Model AI</dt>");
        builder.OpenElement(33, "dd");
        builder.AddAttribute(34, "class", "small");
        builder.AddContent(35, Opts.Value.Ollama.ChatModel);
        builder.AddMarkupContent(36, " · wyszukiwanie ");
        builder.AddContent(37, Opts.Value.Ollama.EmbeddingModel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "update-box");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn small");
        // Bound to `_checking`, so the button is clickable again only after `CheckUpdates` clears
        // the flag on every exit path.
        builder.AddAttribute(43, "disabled", _checking);
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdates));
        builder.AddContent(45, _checking ? "Sprawdzam…" : "Sprawdź aktualizacje");
        builder.CloseElement();
        // A message from the current session's check takes precedence; the stored last-check
        // summary from `_upd` shows only when there is no such message.
        if (_updateMsg is not null)
        {
            builder.OpenElement(46, "div");
            // On error the message gets the "due-late" class in addition to "small"; otherwise a
            // trailing space is harmless.
            builder.AddAttribute(47, "class", "small " + (_updateErr ? "due-late" : ""));
            builder.AddAttribute(48, "style", "margin-top:6px");
            builder.AddContent(49, _updateMsg);
            builder.CloseElement();
        }
        else if (_upd.LastAppCheck is { } last)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "small muted");
            builder.AddAttribute(52, "style", "margin-top:6px");
            builder.AddContent(53, "Ostatnie sprawdzenie ");
            builder.AddContent(54, last.ToString("dd.MM.yyyy HH:mm"));
            builder.AddContent(55, ": ");
            builder.AddContent(56, _upd.LastAppCheckResult);
            builder.CloseElement();
        }
        // The manual download link appears only after a failed or timed-out check, or a result
        // classified as failure.
        if (_updateErr)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "small");
            builder.AddAttribute(59, "style", "margin-top:4px");
            builder.AddContent(60, "Nowe wersje: ");
            builder.OpenElement(61, "a");
            builder.AddAttribute(62, "href", "https://author.example/updateai/");
            builder.AddAttribute(63, "target", "_blank");
            builder.AddAttribute(64, "rel", "noopener");
            builder.AddContent(65, "author.example/updateai");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(66, "<div class=\"small muted\" style=\"margin-top:4px\">Aktualizacje sprawdzane są też automatycznie co 6 godzin i instalowane bez Twojego udziału.</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n\r\n        ");
        builder.AddMarkupContent(68, "<div class=\"card\"><h3>Licencja</h3>\r\n            <p class=\"license\">Oprogramowanie jest <b>darmowe</b> oraz do <b>użytku komercyjnego</b>.</p>\r\n            <p class=\"small muted\">Możesz je instalować i używać w domu, w firmie i w instytucji bez opłat licencyjnych.\r\n                Program działa lokalnie – poczta i wyniki analizy nie opuszczają komputera.</p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(69, "\r\n\r\n    ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "card donate");
        builder.AddMarkupContent(72, "<h3>Przekaż datek</h3>\r\n        ");
        builder.AddMarkupContent(73, "<p>Jeśli program Ci pomaga, możesz wesprzeć jego rozwój dowolną kwotą.</p>\r\n        ");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "donate-row");
        builder.AddMarkupContent(76, "<svg class=\"blik-logo\" viewBox=\"0 0 120 56\" role=\"img\" aria-label=\"BLIK\"><rect width=\"120\" height=\"56\" rx=\"12\" fill=\"#000\"></rect>\r\n                <circle cx=\"28\" cy=\"28\" r=\"11\" fill=\"url(#blikGrad)\"></circle>\r\n                <defs><linearGradient id=\"blikGrad\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\"><stop offset=\"0\" stop-color=\"#ff3b5c\"></stop>\r\n                        <stop offset=\"1\" stop-color=\"#ff8a00\"></stop></linearGradient></defs>\r\n                <text x=\"46\" y=\"37\" fill=\"#fff\" font-family=\"Arial, Helvetica, sans-serif\" font-size=\"25\" font-weight=\"700\">blik</text></svg>\r\n            ");
        builder.OpenElement(77, "div");
        builder.AddMarkupContent(78, "<div class=\"donate-title\">Przelew na telefon BLIK</div>\r\n                ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "donate-phone mono");
        builder.AddContent(81, BlikPhone);
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n                ");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "btn small outline");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPhone));
        builder.AddContent(86, _copied ? "✓ Skopiowano" : "Kopiuj numer");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n                ");
        builder.AddMarkupContent(88, "<div class=\"small muted\" style=\"margin-top:6px\">W aplikacji banku wybierz <b>BLIK → Przelew na telefon</b>, wpisz numer i kwotę.</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task CheckUpdates()
    {
        // Clears the previous outcome so an old message cannot linger beside the new "checking"
        // state.
        _checking = true; _updateErr = false; _updateMsg = null;
        // Baseline timestamp; the poll below treats any different value as the sign that the
        // service finished this request.
        var before = AppVersionInfo.Updates.LastAppCheck;
        // A non-null return is error text meaning the request could not be placed; it is shown at
        // once and no polling happens.
        var error = AppVersionInfo.RequestUpdateCheck();
        if (error is not null) { _updateErr = true; _updateMsg = error; _checking = false; return; }
        _updateMsg = "Łączę z serwerem aktualizacji…";
        // Forces a render before the first delay so the progress text and disabled button appear
        // immediately instead of after the whole poll.
        StateHasChanged();
        // Wynik podaje usługa aktualizacji.
        for (var i = 0; i < 45; i++)
        {
            // Waits 2 s per pass, up to 45 passes, so the page waits about 90 s in total for the
            // update service to report.
            await Task.Delay(2000);
            _upd = AppVersionInfo.Updates;
            // Completion is detected only by a changed `LastAppCheck`; the result text is read
            // afterwards from the same snapshot.
            if (_upd.LastAppCheck is { } t && t != before)
            {
                _updateMsg = _upd.LastAppCheckResult;
                // Failure is inferred from the result text's prefix; a null result compares as
                // not-equal-to-true and counts as success.
                _updateErr = _upd.LastAppCheckResult?.StartsWith("Nie udało") == true;
                _checking = false;
                return;
            }
        }
        // Reached only when 45 polls passed without a new timestamp; shown as an error so the
        // download link appears.
        _updateErr = true;
        _updateMsg = "Usługa aktualizacji nie odpowiedziała. Sprawdź, czy usługa „AI Workplace Assistant – aktualizacje” działa.";
        _checking = false;
    }
    // Brak ustawień (Admin-only): o programie pokazujemy też użytkownikom.
    protected override Task LoadAsync() => Task.CompletedTask;

    private async Task CopyPhone()
    {
        // Calls the browser Clipboard API through JS interop; any exception (for example denied
        // permission or a lost connection) resets the label instead of propagating.
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", "500600700"); _copied = true; }
        catch { _copied = false; }
    }
}
