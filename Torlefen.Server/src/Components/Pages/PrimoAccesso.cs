/*
 * Renders the first-access page, where the user replaces the container's initial password with
 * their own. The database section only shows the engine and location read from Host.Config.Db. The
 * password section is a plain HTML form posted to /azioni/primo-accesso, so this component never
 * handles the submission itself. A short key in the errore query parameter is turned into a notice
 * by PasswordMessages.For, so the same page serves both the first visit and a retry after a
 * rejected change. The helper methods wrap their output in regions, so each one can be called
 * several times with its own outer sequence number.
 */
using Torlefen.Platform;
using Torlefen.Server.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Primo accesso: il container fornisce una password iniziale, l'utente la cambia.
/// </summary>
[Route("/primo-accesso")]
[Layout(typeof(ServiceLayout))]
public class PrimoAccesso : ComponentBase
{
    /// <summary>
    /// Shared by the intro sentence and the minlength attribute of both new-password inputs, so the
    /// stated minimum and the one the browser enforces stay equal; with 10, the inputs render
    /// minlength="10".
    /// </summary>
    private const int MinLength = 10;

    /// <summary>Perché il cambio è stato rifiutato, come chiave breve.</summary>
    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    [Inject]
    private TorlefenHost Host { get; set; } = default!;

    /// <summary>
    /// Recomputed on every render from Errore; a null result means no notice is shown.
    /// </summary>
    private string? Message => PasswordMessages.For(Errore);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to their place in the source, which the
        // render-tree diff depends on; keep them unique and ascending within this method when
        // adding markup.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Primo accesso · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n<h1>Benvenuto in Torlefen</h1>\n<p>Prima di cominciare, due cose.</p>\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "service-section");
        RenderHeading(builder, 6, "database", "Database");
        builder.AddMarkupContent(7, "\n    <p>Scelto nella configurazione del container: qui si vede soltanto. Per cambiarlo si modifica il container (manuale, capitolo Installazione).</p>\n    ");
        builder.OpenElement(8, "dl");
        builder.AddAttribute(9, "class", "facts");
        builder.AddMarkupContent(10, "<dt>Motore</dt>");
        builder.OpenElement(11, "dd");
        // When Db is null, the null-conditional comparison is false, so the label falls back to
        // SQLite; any engine other than Postgres also shows SQLite.
        builder.AddContent(12, Host.Config.Db?.Engine == DbEngine.Postgres ? "PostgreSQL" : "SQLite");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        <dt>Dove</dt>");
        builder.OpenElement(14, "dd");
        // A null Db makes this content null, which renders an empty dd.
        builder.AddContent(15, Host.Config.Db?.Describe());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n");

        builder.OpenElement(17, "section");
        builder.AddAttribute(18, "class", "service-section");
        RenderHeading(builder, 19, "lock", "Scegli la tua password");
        builder.AddMarkupContent(20, "\n    ");
        builder.OpenElement(21, "p");
        builder.AddContent(22, $"La password iniziale del container vale solo per questo primo accesso. Scegline una nuova, di almeno {MinLength} caratteri.");
        builder.CloseElement();

        var message = Message;
        if (message != null)
        {
            // Sequence 23 is reserved whether or not this runs, so skipping the notice leaves the
            // form's sequence numbers unchanged.
            RenderNotice(builder, 23, message);
        }

        builder.OpenElement(24, "form");
        builder.AddAttribute(25, "method", "post");
        builder.AddAttribute(26, "action", "/azioni/primo-accesso");
        builder.AddAttribute(27, "class", "form");
        // Adds the antiforgery token as a hidden field, so the post carries it.
        builder.OpenComponent<AntiforgeryToken>(28);
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n        <label for=\"attuale\">Password iniziale</label>\n        <input id=\"attuale\" name=\"attuale\" type=\"password\" autocomplete=\"current-password\" required>\n        <label for=\"nuova\">Nuova password</label>\n        ");
        // The ids double as field names, so the post sends attuale, nuova and conferma.
        RenderNewPassword(builder, 30, "nuova");
        builder.AddMarkupContent(31, "\n        <label for=\"conferma\">Scrivila di nuovo</label>\n        ");
        RenderNewPassword(builder, 32, "conferma");
        builder.AddMarkupContent(33, "\n        <button class=\"btn btn-primary\" type=\"submit\">Salva e continua</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // The region restarts sequence numbering at 0 for the inner frames, so the same literals
        // work at every call site.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderHeading(RenderTreeBuilder builder, int sequence, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h2");
        RenderIcon(builder, 1, icon, 18);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderNotice(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "notice notice-loss");
        // role=alert makes assistive technology announce the rejection text as soon as the page
        // renders.
        builder.AddAttribute(2, "role", "alert");
        RenderIcon(builder, 3, "alert", 16);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderNewPassword(RenderTreeBuilder builder, int sequence, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "name", id);
        builder.AddAttribute(3, "type", "password");
        builder.AddAttribute(4, "autocomplete", "new-password");
        builder.AddAttribute(5, "minlength", MinLength);
        // A name with no value renders as the bare required attribute, so the browser refuses an
        // empty field.
        builder.AddAttribute(6, "required");
        builder.CloseElement();
        builder.CloseRegion();
    }
}
