/*
 * Renders the sign-in form from four query-string values: an error code picks a notice, a minute
 * count fills in the lockout text, a flag adds the authenticator code field, and a return path is
 * carried through in a hidden input. The page is reachable without signing in and posts to a
 * separate endpoint, so this component only draws the form and never checks a credential itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Torlefen.Server.Components.Layout;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// The sign-in page, shown in <see cref="ServiceLayout"/>.
/// </summary>
[Layout(typeof(ServiceLayout))]
[Route("/accesso")]
[AllowAnonymous]
public class Accesso : ComponentBase
{
    /// <summary>How the previous attempt ended, from the sign-in form's redirect.</summary>
    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    /// <summary>Minutes left on a lockout, when <see cref="Errore"/> is "attesa".</summary>
    [SupplyParameterFromQuery(Name = "minuti")]
    public string? Minuti { get; set; }

    /// <summary>
    /// When "1", asks for the authenticator app's six digits as well as the password.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fattore")]
    public string? Fattore { get; set; }

    /// <summary>Where to go once signed in, passed through the form when it is a local path.</summary>
    [SupplyParameterFromQuery(Name = "ritorno")]
    public string? Ritorno { get; set; }

    /// <summary>
    /// Only the three known codes give a message; a missing or unknown errore yields null and no
    /// notice is drawn. For errore=attesa without minuti the text falls back to 15 minutes.
    /// </summary>
    private string? Message => Errore switch
    {
        "password" => "Password sbagliata. Riprova: dopo 5 tentativi sbagliati l'accesso si blocca per 15 minuti.",
        "codice" => "Il codice non è giusto o è scaduto. Usa quello che l'app mostra adesso.",
        "attesa" => "Troppi tentativi sbagliati. Riprova tra " + (Minuti ?? "15") + " minuti.",
        _ => null
    };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)((builder2) =>
        {
            builder2.AddMarkupContent(2, "Accesso · Torlefen");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1>Accedi</h1>");

        if (Message is { } message)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "notice notice-loss");
            builder.AddAttribute(7, "role", "alert");
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "alert");
            builder.AddComponentParameter(10, "Size", 16);
            builder.CloseComponent();
            // The message is added as text content, not markup, so a minuti value taken from the
            // query string is shown as written.
            builder.AddContent(11, message);
            builder.CloseElement();
        }

        builder.OpenElement(12, "form");
        builder.AddAttribute(13, "method", "post");
        builder.AddAttribute(14, "action", "/azioni/accesso");
        builder.AddAttribute(15, "class", "form");
        builder.OpenComponent<AntiforgeryToken>(16);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\r\n    ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "hidden");
        builder.AddAttribute(20, "name", "ritorno");
        // A return path is kept only when Forms.IsLocalPath accepts it; a missing or refused value
        // becomes "/", so the form always posts some path to return to.
        builder.AddAttribute(21, "value", Ritorno is not null && Forms.IsLocalPath(Ritorno) ? Ritorno : "/");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n    ");
        builder.AddMarkupContent(23, "<label for=\"password\">Password</label>\r\n    <input id=\"password\" name=\"password\" type=\"password\" autocomplete=\"current-password\" required autofocus>");
        // Only the exact string "1" adds the code field; the password field above stays required,
        // so a second-factor attempt sends the password and the code together.
        if (Fattore == "1")
        {
            builder.AddMarkupContent(24, "<label for=\"codice\">Codice dell'app di autenticazione</label>\r\n        <input id=\"codice\" name=\"codice\" inputmode=\"numeric\" autocomplete=\"one-time-code\" pattern=\"[0-9]{6}\" maxlength=\"6\" required>\r\n        ");
            builder.AddMarkupContent(25, "<p class=\"hint\">Sei cifre, cambiano ogni 30 secondi. Scrivi di nuovo anche la password.</p>");
        }
        builder.AddMarkupContent(26, "<button class=\"btn btn-primary\" type=\"submit\">Accedi</button>");
        builder.CloseElement();
    }
}
