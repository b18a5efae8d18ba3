/*
 * Renders a password field for the admin password set at start-up, but only when Docker is true;
 * otherwise it produces no markup. The label and the input share one id, so the label's for
 * attribute points at this input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components;

public class AdminPassword : ComponentBase
{
    [Parameter] public bool Docker { get; set; }

    /// <summary>
    /// Six hex characters of a fresh GUID, fixed for the instance's lifetime, so re-renders keep
    /// the label and input linked.
    /// </summary>
    private readonly string _id = $"admin-{Guid.NewGuid().ToString("N")[..6]}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Docker)
        {
            return;
        }

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", _id);
        builder.AddContent(2, "Password della configurazione d'avvio (");
        builder.AddMarkupContent(3, "<code>TORLEFEN_ADMIN_PASSWORD</code>)");
        builder.CloseElement();

        builder.AddMarkupContent(4, "\n    ");

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", _id);
        builder.AddAttribute(7, "name", "password");
        builder.AddAttribute(8, "type", "password");
        builder.AddAttribute(9, "autocomplete", "off");
        // The name-only overload adds a boolean attribute, rendered as bare required.
        builder.AddAttribute(10, "required");
        builder.CloseElement();
    }
}
