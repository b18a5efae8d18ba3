/*
 * Renders one svg element whose fixed attributes set a 24 by 24 coordinate space, the stroke style
 * and accessibility flags, then adds the inner shapes as raw markup chosen by matching Name
 * against a fixed set of strings. Size sets only the outer width and height, so the shapes scale
 * with it. The three parameters are the only state, and each render rebuilds the whole element
 * from them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components;

/// <summary>
/// The interface's icons, drawn as inline SVG: a 24 by 24 view box, stroked in
/// <c>currentColor</c> with round caps and joins and no fill except for the solid half.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Which icon to draw. An unknown name draws nothing.
    /// </summary>
    [Parameter, EditorRequired]
    public string Name { get; set; } = "";

    /// <summary>
    /// The box's side in pixels.
    /// </summary>
    [Parameter]
    public int Size { get; set; } = 20;

    /// <summary>
    /// An extra class added after "icon".
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // When Class is null the concatenation still yields "icon " with a trailing space, so the
        // base class is always there; with Class "big" the attribute reads "icon big".
        builder.AddAttribute(1, "class", "icon " + Class);
        // Width and height both take Size, so the box stays square; with Size 16 the 24-unit view
        // box is drawn at 16 pixels, two thirds of a pixel per unit.
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        // Every markup string below is drawn in this coordinate space; changing the view box would
        // shift or crop all the shapes.
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        // The outer fill of none is inherited by every inner shape, so outlines stay hollow unless
        // a shape sets its own fill.
        builder.AddAttribute(5, "fill", "none");
        // currentColor makes the stroke follow the CSS color of the surrounding element, so an
        // icon inside a notice or button takes that element's color.
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "2");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // aria-hidden takes the svg out of the accessibility tree and focusable false keeps it out
        // of keyboard focus, leaving the neighbouring text to carry the meaning.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddAttribute(11, "focusable", "false");
        // Matching is exact and case-sensitive; a null or unrecognised Name matches no case, so
        // the svg is still emitted with all its attributes but with no content.
        switch (Name)
        {
            case "grid":
                // Each case has its own sequence number, counting up from 12, so Blazor's diff can
                // tell the branches apart when Name changes; a new icon should take a number not
                // used elsewhere in this method.
                builder.AddMarkupContent(12, "<rect x=\"3.5\" y=\"3.5\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"13.5\" y=\"3.5\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"3.5\" y=\"13.5\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"13.5\" y=\"13.5\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>");
                break;
            case "card":
                builder.AddMarkupContent(13, "<rect x=\"3\" y=\"5.5\" width=\"18\" height=\"13\" rx=\"2.5\"></rect><path d=\"M3 10h18M16 14.5h2\"></path>");
                break;
            case "arrows":
                builder.AddMarkupContent(14, "<path d=\"M5 8h14M15 4l4 4-4 4M19 16H5M9 12l-4 4 4 4\"></path>");
                break;
            case "layers":
                builder.AddMarkupContent(15, "<path d=\"M12 3 3 8l9 5 9-5-9-5Z\"></path><path d=\"m3 12.5 9 5 9-5\"></path><path d=\"m3 16.5 9 5 9-5\"></path>");
                break;
            case "news":
                builder.AddMarkupContent(16, "<rect x=\"3.5\" y=\"4\" width=\"17\" height=\"16\" rx=\"2.5\"></rect><path d=\"M7.5 9h9M7.5 12.5h9M7.5 16h5\"></path>");
                break;
            case "network":
                builder.AddMarkupContent(17, "<circle cx=\"5.5\" cy=\"5.5\" r=\"2.2\"></circle><circle cx=\"18.5\" cy=\"5.5\" r=\"2.2\"></circle><circle cx=\"12\" cy=\"18.5\" r=\"2.2\"></circle><path d=\"M7.5 6.5 11 16.4M16.5 6.5 13 16.4M7.7 5.5h8.6\"></path>");
                break;
            case "shield":
                builder.AddMarkupContent(18, "<path d=\"M12 3 5 6v5.5c0 4.4 3 8 7 9.5 4-1.5 7-5.1 7-9.5V6l-7-3Z\"></path><path d=\"m9 12 2.2 2.2L15.5 10\"></path>");
                break;
            case "list":
                builder.AddMarkupContent(19, "<path d=\"M9 6h11M9 12h11M9 18h11\"></path><circle cx=\"4.5\" cy=\"6\" r=\"0.6\"></circle><circle cx=\"4.5\" cy=\"12\" r=\"0.6\"></circle><circle cx=\"4.5\" cy=\"18\" r=\"0.6\"></circle>");
                break;
            case "flask":
                builder.AddMarkupContent(20, "<path d=\"M9.5 3h5M10 3v6.2L4.8 18.3A1.8 1.8 0 0 0 6.4 21h11.2a1.8 1.8 0 0 0 1.6-2.7L14 9.2V3\"></path><path d=\"M7.3 15h9.4\"></path>");
                break;
            case "sliders":
                builder.AddMarkupContent(21, "<path d=\"M4 7h9M17 7h3M4 17h3M11 17h9\"></path><circle cx=\"15\" cy=\"7\" r=\"2\"></circle><circle cx=\"9\" cy=\"17\" r=\"2\"></circle>");
                break;
            case "dots":
                builder.AddMarkupContent(22, "<circle cx=\"5.5\" cy=\"12\" r=\"1\"></circle><circle cx=\"12\" cy=\"12\" r=\"1\"></circle><circle cx=\"18.5\" cy=\"12\" r=\"1\"></circle>");
                break;
            case "download":
                builder.AddMarkupContent(23, "<path d=\"M12 4v11M7 10.5l5 5 5-5M5 19.5h14\"></path>");
                break;
            case "collapse":
                builder.AddMarkupContent(24, "<path d=\"m11 17-5-5 5-5M18 17l-5-5 5-5\"></path>");
                break;
            case "expand":
                builder.AddMarkupContent(25, "<path d=\"m13 17 5-5-5-5M6 17l5-5-5-5\"></path>");
                break;
            case "pause":
                builder.AddMarkupContent(26, "<path d=\"M9.5 6v12M14.5 6v12\"></path>");
                break;
            case "play":
                builder.AddMarkupContent(27, "<path d=\"M8 5.5v13l10-6.5-10-6.5Z\"></path>");
                break;
            case "stop":
                builder.AddMarkupContent(28, "<path d=\"M8.3 3h7.4L21 8.3v7.4L15.7 21H8.3L3 15.7V8.3L8.3 3Z\"></path><rect x=\"9.5\" y=\"9.5\" width=\"5\" height=\"5\" rx=\"0.6\"></rect>");
                break;
            case "chevron":
                builder.AddMarkupContent(29, "<path d=\"m6 9 6 6 6-6\"></path>");
                break;
            case "clock":
                builder.AddMarkupContent(30, "<circle cx=\"12\" cy=\"12\" r=\"8.5\"></circle><path d=\"M12 7.5V12l3 2\"></path>");
                break;
            case "half":
                // This path sets its own fill to currentColor, overriding the outer none, so its
                // area is solid in the text color while the stroke still draws its edge.
                builder.AddMarkupContent(31, "<path d=\"M12 3.5a8.5 8.5 0 0 0 0 17Z\" fill=\"currentColor\"></path>");
                break;
            case "next":
                builder.AddMarkupContent(32, "<path d=\"M8 3.5h1a8.5 8.5 0 0 1 0 17H8Z\"></path>");
                break;
            case "alert":
                builder.AddMarkupContent(33, "<path d=\"M12 4 2.8 19.5h18.4L12 4Z\"></path><path d=\"M12 10v4M12 17h.01\"></path>");
                break;
            case "info":
                builder.AddMarkupContent(34, "<circle cx=\"12\" cy=\"12\" r=\"8.5\"></circle><path d=\"M12 11v5M12 8h.01\"></path>");
                break;
            case "check":
                builder.AddMarkupContent(35, "<circle cx=\"12\" cy=\"12\" r=\"8.5\"></circle><path d=\"m8.5 12 2.4 2.4 4.6-4.8\"></path>");
                break;
            case "database":
                builder.AddMarkupContent(36, "<ellipse cx=\"12\" cy=\"6\" rx=\"7.5\" ry=\"2.8\"></ellipse><path d=\"M4.5 6v12c0 1.5 3.4 2.8 7.5 2.8s7.5-1.3 7.5-2.8V6M4.5 12c0 1.5 3.4 2.8 7.5 2.8s7.5-1.3 7.5-2.8\"></path>");
                break;
            case "lock":
                builder.AddMarkupContent(37, "<rect x=\"5\" y=\"10.5\" width=\"14\" height=\"10\" rx=\"2.2\"></rect><path d=\"M8.5 10.5V7.8a3.5 3.5 0 0 1 7 0v2.7\"></path>");
                break;
            case "search":
                builder.AddMarkupContent(38, "<circle cx=\"11\" cy=\"11\" r=\"6.5\"></circle><path d=\"m16 16 4 4\"></path>");
                break;
            case "ban":
                builder.AddMarkupContent(39, "<circle cx=\"12\" cy=\"12\" r=\"8.5\"></circle><path d=\"m6 6 12 12\"></path>");
                break;
            case "tick":
                builder.AddMarkupContent(40, "<path d=\"m5 12.5 4.5 4.5L19 7.5\"></path>");
                break;
            case "logout":
                builder.AddMarkupContent(41, "<path d=\"M14 4h4.5A1.5 1.5 0 0 1 20 5.5v13a1.5 1.5 0 0 1-1.5 1.5H14M10 16l-4-4 4-4M6 12h10\"></path>");
                break;
        }

        // Closing after the switch keeps the element balanced on every path, including the one
        // where no case matched.
        builder.CloseElement();
    }
}
