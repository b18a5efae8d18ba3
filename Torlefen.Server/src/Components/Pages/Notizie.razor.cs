using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

// <summary>
// Notizie e mercato — the page the menu and the overview's news tile link to. Like
// Apprendimento it shows a clear waiting state and loads no data.
// </summary>
[Route("/notizie")]
public class Notizie : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Notizie e mercato · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<Pending>(4);
        builder.AddComponentParameter(5, "Title", "Nessuna notizia da mostrare ancora.");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body => body.AddMarkupContent(7,
            "Qui vedrai le notizie e i dati economici che il bot legge, e quando lo hanno fatto aspettare o ridurre un ordine.")));
        builder.CloseComponent();
    }
}
