using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

// <summary>
// Apprendimento — come cresce il trainer esterno: quanti segnali mancano e quanto è
// accurato su casi mai visti. Finché il modello non è in osservazione mostra uno stato
// d'attesa chiaro.
// </summary>
[Route("/apprendimento")]
public class Apprendimento : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Apprendimento · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        // The waiting state is always shown. This page loads no data and checks no condition, so
        // the counts the text mentions do not appear here.
        builder.OpenComponent<Pending>(4);
        builder.AddComponentParameter(5, "Title", "Il modello non è ancora in osservazione.");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body => body.AddMarkupContent(7,
            "Comincia a imparare quando ci sono abbastanza segnali: qui vedrai quanti ne mancano e quanto è preciso su casi mai visti.")));
        builder.CloseComponent();
    }
}
