/*
 * Renders people as rows that show the name with the email as a tooltip. Each row then has either
 * a CSS bar scaled against the largest Count with the number beside it, or, when ShowExtra is set,
 * the count with a reply suffix and the Extra value in the given color. An empty People list
 * renders only the Empty text and nothing else.
 */
using AiWorker.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AiWorker.Web.Components.Shared;

/// <summary>
/// Lista osób z poziomym paskiem wzrostu (wykres słupkowy z czystego CSS).
/// Używana jako "Najaktywniejsi nadawcy" i "Najczęściej odpowiadający".
/// </summary>
public class PersonBars : ComponentBase
{
    [Parameter] public IReadOnlyList<StatPerson> People { get; set; } = Array.Empty<StatPerson>();
    [Parameter] public string Color { get; set; } = "#1f5f8b";

    /// <summary>Pokazuj liczbę (np. średni czas) zamiast paska.</summary>
    [Parameter] public bool ShowExtra { get; set; }

    [Parameter] public string Empty { get; set; } = "Brak danych.";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (People.Count == 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "muted");
            __builder.AddContent(2, Empty);
            __builder.CloseElement();
            return;
        }
        // The maximum is floored at 1, so Width never divides by zero when every Count is 0, and
        // the largest count gets a full bar. Example: counts 8 and 3 give max 8 and widths 100%
        // and 37.5%.
        var max = Math.Max(1, People.Max(p => p.Count));
        foreach (var p in People)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "sbar");
            __builder.AddAttribute(5, "title", p.Email);
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "who");
            __builder.AddContent(8, p.Name);
            __builder.CloseElement();
            if (ShowExtra)
            {
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "muted small");
                __builder.AddContent(11, p.Count);
                __builder.AddContent(12, " odp.");
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\r\n                ");
                __builder.OpenElement(14, "span");
                __builder.AddAttribute(15, "class", "num");
                // Color goes into the inline style unchanged, so it has to be a valid CSS color
                // value.
                __builder.AddAttribute(16, "style", "color:" + Color);
                __builder.AddContent(17, p.Extra);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "track");
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "fill");
                // Each width is relative to the largest Count, not to the total of all counts.
                __builder.AddAttribute(22, "style", "width:" + Width(p.Count, max) + ";background:" + Color);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(23, "\r\n                ");
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "num");
                __builder.AddContent(26, p.Count);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot, as CSS requires, even under a Polish
    /// culture. "0.#" keeps at most one decimal: 2 of 3 gives 66.666…, written as "66.7%".
    /// </summary>
    private static string Width(int v, int max) => (100.0 * v / max).ToString("0.#",
        System.Globalization.CultureInfo.InvariantCulture) + "%";
}
