/*
 * Renders the setup page shown until configuration is complete, collecting a database choice and
 * the login password in one form posted to /azioni/primo-avvio. OnInitialized decides once,
 * through CurrentUser.IsLocal, whether the request is local. A non-local request, or one without
 * an HttpContext, gets only a notice and no form. The database step appears only while
 * Host.Config.IsComplete is false, and the password step renumbers itself to match. An errore
 * query key picks the notice: "database" has its own text, and any other key goes through
 * PasswordMessages.For.
 */
using Torlefen.Platform;
using Torlefen.Server.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Il portone fino a che la configurazione non è completa: due passi
/// (database, password) e basta.
/// </summary>
[AllowAnonymous]
[Route("/primo-avvio")]
[Layout(typeof(ServiceLayout))]
public class PrimoAvvio : ComponentBase
{
    /// <summary>
    /// Used in the hint text and in the minlength attribute of both password inputs; with 10, the
    /// browser blocks a nine-character entry before submitting.
    /// </summary>
    private const int MinLength = 10;

    /// <summary>
    /// Set once in OnInitialized and read by BuildRenderTree; false hides the whole form.
    /// </summary>
    private bool _local;

    /// <summary>Perché la configurazione non è stata accettata, come chiave breve.</summary>
    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    /// <summary>
    /// When this is null, the request is treated as non-local.
    /// </summary>
    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    [Inject]
    private TorlefenHost Host { get; set; } = default!;

    /// <summary>
    /// The null check runs first, so IsLocal is never called without a context.
    /// </summary>
    protected override void OnInitialized() => _local = HttpContext != null && CurrentUser.IsLocal(HttpContext);

    /// <summary>Il messaggio per chi ha appena sbagliato qualcosa nel modulo.</summary>
    private string? Message => Errore == "database"
        ? "Non riesco a collegarmi al database con questi dati. Controlla indirizzo, porta, nome, utente e password, poi riprova."
        : PasswordMessages.For(Errore);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Primo avvio · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n<h1>Primo avvio</h1>");

        // Returning here skips everything below, including the antiforgery token and any error
        // notice, so a remote visitor sees only the title, the heading and this notice.
        if (!_local)
        {
            RenderNotice(builder, 4, "notice notice-attention", "lock", "La prima configurazione si fa solo dal computer su cui gira Torlefen.");
            return;
        }

        builder.AddMarkupContent(5, "<p>Due passi: dove tenere i dati e la password per entrare. Conti, capitale, Telegram e segnale di vita si aggiungono dopo, dalle Impostazioni: Telegram ha un pulsante che manda un messaggio di prova.</p>");
        // Shown only on desktop installs, matching the text's point that the bot stops whenever
        // the computer is off.
        if (Host.Config.Platform == PlatformKind.Desktop)
        {
            builder.AddMarkupContent(6, "<p class=\"hint\">Su un computer di casa ti consiglio il segnale di vita (Impostazioni, sezione Telegram): un servizio esterno che ti avvisa quando il bot smette di chiamarlo. È l'unico modo per sapere che il bot è spento quando il computer è spento.</p>");
        }

        var message = Message;
        if (message != null)
        {
            // An errore of "database" shows the connection message; a key that
            // PasswordMessages.For maps to null shows nothing.
            RenderNotice(builder, 7, "notice notice-loss", "alert", message);
        }

        builder.OpenElement(8, "form");
        builder.AddAttribute(9, "method", "post");
        builder.AddAttribute(10, "action", "/azioni/primo-avvio");
        builder.AddAttribute(11, "class", "form");
        builder.AddAttribute(12, "data-wizard");
        builder.OpenComponent<AntiforgeryToken>(13);
        builder.CloseComponent();

        // Once configuration is complete, only the password step renders, so the post carries no
        // motore or connection fields.
        if (!Host.Config.IsComplete)
        {
            // Static markup with SQLite checked by default and the Postgres fields prefilled with
            // port 5432 and with torlefen as the database name and user. The test button's
            // formaction sends the same form to /azioni/primo-avvio/prova instead of the main
            // action, so testing the connection doesn't create the installation.
            builder.AddMarkupContent(14,
                "<fieldset class=\"service-section\"><legend><span class=\"step\">1</span>Database</legend>\n"
                + "                <label class=\"choice\"><input type=\"radio\" name=\"motore\" value=\"sqlite\" checked data-engine>\n"
                + "                    <span><strong>SQLite</strong> (consigliato): un file nella cartella dei dati, niente da installare.</span></label>\n"
                + "                <label class=\"choice\"><input type=\"radio\" name=\"motore\" value=\"postgres\" data-engine>\n"
                + "                    <span><strong>PostgreSQL</strong>: un server che hai già, con un database dedicato e vuoto.</span></label>\n"
                + "                <div class=\"postgres-fields\" data-postgres><label for=\"host\">Indirizzo del server</label>\n"
                + "                    <input id=\"host\" name=\"host\" autocomplete=\"off\" placeholder=\"192.168.1.10\">\n"
                + "                    <div class=\"row\"><div><label for=\"porta\">Porta</label><input id=\"porta\" name=\"porta\" inputmode=\"numeric\" value=\"5432\"></div>\n"
                + "                        <div><label for=\"nome\">Nome del database</label><input id=\"nome\" name=\"nome\" value=\"torlefen\"></div></div>\n"
                + "                    <div class=\"row\"><div><label for=\"utente\">Utente</label><input id=\"utente\" name=\"utente\" value=\"torlefen\" autocomplete=\"off\"></div>\n"
                + "                        <div><label for=\"dbpassword\">Password del database</label><input id=\"dbpassword\" name=\"dbpassword\" type=\"password\" autocomplete=\"off\"></div></div>\n"
                + "                    <p class=\"hint\">La password del database non va in <code>config.toml</code>: la custodisce Windows per il tuo utente.</p>\n"
                + "                    <button class=\"btn\" type=\"submit\" formaction=\"/azioni/primo-avvio/prova\" data-test-connection>Prova la connessione</button>\n"
                + "                    <p class=\"test-result\" data-test-result role=\"status\"></p></div></fieldset>");
        }

        builder.OpenElement(15, "fieldset");
        builder.AddAttribute(16, "class", "service-section");
        builder.OpenElement(17, "legend");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "step");
        // Numbered after the database step: 2 when that step is shown above, 1 when IsComplete
        // hides it.
        builder.AddContent(20, Host.Config.IsComplete ? "1" : "2");
        builder.CloseElement();
        builder.AddContent(21, "Password");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "hint");
        builder.AddContent(25, $"Serve per entrare nell'interfaccia, anche da questo computer. Almeno {MinLength} caratteri.");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n            <label for=\"password\">Password</label>\n            ");
        // The ids double as field names, so the post sends password and conferma, where the
        // first-access page uses nuova for the new value.
        RenderNewPassword(builder, 27, "password");
        builder.AddMarkupContent(28, "\n            <label for=\"conferma\">Scrivila di nuovo</label>\n            ");
        RenderNewPassword(builder, 29, "conferma");
        builder.CloseElement();

        // This submit button has no formaction, so it posts to the form's own /azioni/primo-avvio
        // action.
        builder.AddMarkupContent(30, "\n        <p class=\"hint\">Torlefen lavora solo quando il computer è acceso. Dopo un'assenza ricostruisce cosa è successo prima di riprendere.</p>\n        <button class=\"btn btn-primary\" type=\"submit\">Crea l'installazione</button>");
        builder.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // The region restarts sequence numbering at 0, so callers only pick a distinct outer
        // sequence for each call.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderNotice(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        // The caller supplies the class, so one helper renders both the attention notice for
        // remote visitors and the loss-styled error notice.
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "role", "alert");
        RenderIcon(builder, 3, icon, 16);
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
        // A name with no value renders as the bare required attribute, so both password fields
        // must be filled before the browser submits.
        builder.AddAttribute(6, "required");
        builder.CloseElement();
        builder.CloseRegion();
    }
}
