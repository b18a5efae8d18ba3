using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components.Layout;

/// <summary>
/// The frame of the pages that stand outside the product: sign in, first access, first run and
/// maintenance. It reads nothing, so it renders while the engine and its database are off.
/// </summary>
public class ServiceLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "service");
        builder.AddMarkupContent(2, "<p class=\"brand\"><img src=\"/favicon.ico\" alt=\"\" width=\"24\" height=\"24\">Torlefen</p>");
        builder.OpenElement(3, "main");
        builder.AddAttribute(4, "class", "service-box");
        builder.AddContent(5, Body);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "footer");
        builder.AddContent(8, "Torlefen " + TorlefenInfo.Version);
        builder.CloseElement();
        builder.CloseElement();
    }
}
