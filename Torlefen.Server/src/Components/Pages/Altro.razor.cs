/*
 * Renders the page for every tool not on the bottom phone bar, plus a commands panel. LoadAsync
 * stores a shell snapshot, and BuildRenderTree reads it to decide which command forms appear. The
 * bot form depends on the bot state, the currency form offers the other currency, and the logout
 * form is left out in demo mode. Each command is a POST form with an antiforgery token, and all
 * but logout send a hidden return path to /altro.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

// <summary>
// Altro — il posto di tutti gli strumenti, mobile e desktop. La barra in basso mostra
// quelli usati spesso, questa pagina mostra tutti gli altri, e in fondo le impostazioni
// e le azioni di sempre: pausa, valuta, esci.
// </summary>
[Route("/altro")]
public class Altro : LoadedComponent
{
    [Inject] ShellData Shell { get; set; } = default!;

    /// <summary>
    /// Set only by LoadAsync; BuildRenderTree dereferences it without a null check, so it must be
    /// loaded before the commands panel renders.
    /// </summary>
    ShellSnapshot _shell = default!;

    protected override async Task LoadAsync()
    {
        _shell = await Shell.SnapshotAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Altro · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "panel");
        builder.OpenElement(6, "ul");
        builder.AddAttribute(7, "class", "more-list");
        // An item is hidden when any phone-bar entry has the same Path; items repeated across
        // groups are not deduplicated, so such an item is listed once per group.
        var others = Menu.Groups
            .SelectMany(group => group)
            .Where(item => !Menu.Phone.Any(phone => phone.Path == item.Path));
        foreach (var item in others)
        {
            builder.OpenElement(8, "li");
            builder.OpenElement(9, "a");
            builder.AddAttribute(10, "href", item.Path);
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Name", item.Icon);
            builder.CloseComponent();
            builder.AddContent(13, item.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n");

        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "panel");
        builder.AddMarkupContent(17, "<h2>Comandi</h2>\r\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-inline");

        // Exact string matches: any other bot state, null included, renders no bot form. Sequences
        // 20 and 32 open separate regions, so each branch keeps its own diff identity.
        if (_shell.Bot == "active")
            ActionForm(builder, 20, "/azioni/bot/pausa", "pause", "Metti in pausa", returnHere: true);
        else if (_shell.Bot == "paused")
            ActionForm(builder, 32, "/azioni/bot/riprendi", "play", "Riprendi", returnHere: true);

        // Toggle example: Currency "EUR" posts valore "USD" with the label "Mostra in dollari";
        // any other value, "USD" or null included, posts "EUR" with "Mostra in euro".
        var isEuro = _shell.Currency == "EUR";
        builder.OpenElement(44, "form");
        builder.AddAttribute(45, "method", "post");
        builder.AddAttribute(46, "action", "/azioni/impostazioni/appearance.currency");
        builder.OpenComponent<AntiforgeryToken>(47);
        builder.CloseComponent();
        builder.AddMarkupContent(48, "\r\n            <input type=\"hidden\" name=\"ritorno\" value=\"/altro\">\r\n            ");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "type", "hidden");
        builder.AddAttribute(51, "name", "valore");
        builder.AddAttribute(52, "value", isEuro ? "USD" : "EUR");
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n            ");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", "btn");
        builder.AddAttribute(56, "type", "submit");
        builder.AddContent(57, "Mostra in ");
        builder.AddContent(58, isEuro ? "dollari" : "euro");
        builder.CloseElement();
        builder.CloseElement();

        if (!Shell.IsDemo)
            ActionForm(builder, 59, "/azioni/esci", "logout", "Esci", returnHere: false);

        builder.CloseElement();
        builder.CloseElement();
    }

    // Un form POST con token antiforgery e un solo pulsante con icona.
    static void ActionForm(RenderTreeBuilder builder, int sequence, string action, string icon, string label, bool returnHere)
    {
        // The region gives this form its own sequence-number space, so the inner numbers 0–11 do
        // not clash with the caller's. The caller's sequence (20, 32 or 59) is what tells the
        // forms apart when diffing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "method", "post");
        builder.AddAttribute(2, "action", action);
        builder.OpenComponent<AntiforgeryToken>(3);
        builder.CloseComponent();
        // Without this field the form posts no return path. The value is always /altro, whatever
        // page calls this method.
        if (returnHere)
            builder.AddMarkupContent(4, "<input type=\"hidden\" name=\"ritorno\" value=\"/altro\">");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn");
        builder.AddAttribute(7, "type", "submit");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", icon);
        builder.AddComponentParameter(10, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(11, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
