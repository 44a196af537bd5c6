/*
 * Minimal layout for setup pages: places the routed page body inside one div with the setup-bg
 * class, without navigation or top bar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AiWorker.Web.Components.Layout;

public class SetupLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "setup-bg");
        __builder.AddContent(2, Body);
        __builder.CloseElement();
    }
}
