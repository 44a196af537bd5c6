/*
 * Renders a static error page with a title and a card saying where the error details were logged.
 * It holds no state and runs no logic.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AiWorker.Web.Components.Pages;

/// <summary>
/// Lets anonymous users reach the page, so an error raised before sign-in can still be shown.
/// </summary>
[AllowAnonymous]
[Route("/Error")]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Błąd")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<div class=\"card\"><h1>Wystąpił błąd</h1><p>Szczegóły zapisano w dzienniku zdarzeń Windows (Aplikacja, źródło .NET Runtime).</p></div>");
    }
}
