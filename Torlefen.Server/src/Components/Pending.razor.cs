using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components;

/// <summary>
/// One pending item: an empty-state panel with a title and a second line.
/// </summary>
public class Pending : ComponentBase
{
    /// <summary>
    /// What has not happened yet, as a noun.
    /// </summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>
    /// The second line, supplied by the page.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel empty");
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "empty-title");
        // Title goes in as text, so any markup in it is escaped.
        builder.AddContent(4, Title);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");
        builder.OpenElement(6, "p");
        // ChildContent renders as the page built it. When it is null, the second paragraph is
        // still emitted, just empty.
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
