/*
 * Draws a 10×10 SVG triangle, up when Up is set and down otherwise. It fills with currentColor to
 * take the text colour, and aria-hidden plus focusable=false keep it from screen readers and
 * keyboard focus.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components;

/// Which way a tile's number points. Decorative.
public class Arrow : ComponentBase
{
    [Parameter] public bool Up { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "arrow");
        builder.AddAttribute(2, "width", "10");
        builder.AddAttribute(3, "height", "10");
        builder.AddAttribute(4, "viewBox", "0 0 10 10");
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.AddAttribute(6, "focusable", "false");
        builder.AddMarkupContent(7, Up
            ? "<path d=\"M5 1.5 9.3 8.5H.7Z\" fill=\"currentColor\"></path>"
            : "<path d=\"M5 8.5.7 1.5h8.6Z\" fill=\"currentColor\"></path>");
        builder.CloseElement();
    }
}
