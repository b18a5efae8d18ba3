/*
 * Renders the signed-in shell by hand as a render tree. LoadAsync takes one shell snapshot and
 * reduces the current URL to a bare path; BuildRenderTree then uses both, because the sidebar
 * commands, the heading and the status strip all depend on them. Link, Command and Status are
 * helpers that each open their own region, so their internal sequence numbers start from 0 without
 * clashing with the caller's. _shell is assigned only in LoadAsync, so rendering relies on loading
 * having run first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Torlefen.Core;

namespace Torlefen.Server.Components.Layout;

/// <summary>
/// The frame of every signed-in page: the sidebar from <see cref="Menu.Groups"/>, the phone bar
/// from <see cref="Menu.Phone"/>, the page's heading from <see cref="Menu.Title"/> and the status
/// strip from the shell snapshot, then the page. app.js keeps the strip live over /ws.
/// </summary>
public class MainLayout : LoadedLayout
{
    [Inject] private ShellData Shell { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Read without null checks by BuildRenderTree and Status, so it must hold the snapshot before
    /// any render.
    /// </summary>
    private ShellSnapshot _shell = null!;
    private string _path = "/";

    protected override async Task LoadAsync()
    {
        // One snapshot per load: the bot state chosen for the commands and the strip's first
        // values come from this read, and app.js keeps the strip current afterwards.
        _shell = await Shell.SnapshotAsync(default);
        // The path alone, with its leading slash and without the query: what Menu matches on.
        var relative = Navigation.ToBaseRelativePath(Navigation.Uri);
        // Example: a relative path of "posizioni?tab=2#x" splits to "posizioni" and becomes
        // "/posizioni"; at the site root the relative path is empty, which gives "/".
        _path = "/" + relative.Split('?', '#')[0];
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell");

        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "side");
        builder.AddMarkupContent(4, "<a class=\"brand\" href=\"/\"><img src=\"/favicon.ico\" alt=\"\" width=\"24\" height=\"24\">Torlefen</a>");
        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "aria-label", "Menu");
        // The same sequence numbers serve every group and item, since they mark a position in this
        // code rather than a single instance.
        foreach (var group in Menu.Groups)
        {
            builder.OpenElement(7, "ul");
            builder.AddAttribute(8, "class", "nav");
            foreach (var item in group)
            {
                builder.OpenElement(9, "li");
                Link(builder, 10, item);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        // The commands the phone finds on /altro: pause or resume, and sign out.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "side-commands");
        // Any bot state other than "active" or "paused" renders neither button. The current path
        // goes along as the return target.
        if (_shell.Bot == "active")
            Command(builder, 13, "/azioni/bot/pausa", "pause", "Metti in pausa", _path);
        else if (_shell.Bot == "paused")
            Command(builder, 14, "/azioni/bot/riprendi", "play", "Riprendi", _path);
        // A demo has no sign-out button.
        if (!Shell.IsDemo)
            Command(builder, 15, "/azioni/esci", "logout", "Esci", null);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "main");
        if (Shell.IsDemo)
            builder.AddMarkupContent(18, "<p class=\"demo-banner\" role=\"note\">Dimostrazione: dati di esempio, nessun ordine parte davvero.</p>");

        builder.OpenElement(19, "header");
        builder.AddAttribute(20, "class", "topbar");
        builder.OpenElement(21, "h1");
        // The heading comes from the normalised path, so a query string or fragment never changes
        // the title.
        builder.AddContent(22, Menu.Title(_path));
        builder.CloseElement();
        Status(builder, 23);
        builder.CloseElement();

        builder.OpenElement(24, "main");
        builder.AddAttribute(25, "class", "content");
        builder.AddAttribute(26, "id", "contenuto");
        // Body is the page this layout wraps.
        builder.AddContent(27, Body);
        builder.CloseElement();

        builder.OpenElement(28, "footer");
        builder.AddAttribute(29, "class", "footer");
        builder.AddContent(30, "Torlefen " + TorlefenInfo.Version);
        builder.CloseElement();
        builder.CloseElement();

        // The phone bar sits outside the "main" div but inside the shell, as a sibling of both the
        // sidebar and the main area.
        builder.OpenElement(31, "nav");
        builder.AddAttribute(32, "class", "phone-bar");
        builder.AddAttribute(33, "aria-label", "Menu rapido");
        foreach (var item in Menu.Phone)
            Link(builder, 34, item);
        builder.CloseElement();

        builder.CloseElement();
    }

    // The strip app.js updates: each live value sits in an element named by data-field.
    private void Status(RenderTreeBuilder builder, int sequence)
    {
        // Called with sequence 23, so the whole strip occupies one slot in the caller's numbering.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "status-strip");
        builder.AddAttribute(2, "data-status");
        // data-bot carries the raw state, while the label elements carry text meant for display.
        builder.AddAttribute(3, "data-bot", _shell.Bot);
        builder.AddAttribute(4, "role", "status");
        builder.OpenElement(5, "span");
        builder.AddMarkupContent(6, "<span class=\"dot\"></span>");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "desk-only");
        builder.AddAttribute(9, "data-field", "botLabel");
        builder.AddContent(10, _shell.BotLabel);
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "phone-only");
        builder.AddAttribute(13, "data-field", "botShort");
        builder.AddContent(14, _shell.BotShort);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "desk-only");
        builder.AddAttribute(17, "data-field", "now");
        builder.AddContent(18, _shell.Now);
        builder.CloseElement();
        builder.OpenElement(19, "span");
        builder.AddContent(20, "Ultimo controllo ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "data-field", "age");
        // Example: 45 gives "45 s fa", a negative -3 is clamped to "0 s fa", and 90 is handed to
        // Format.Ago.
        builder.AddContent(23, Ago(_shell.AgeSeconds));
        builder.CloseElement();
        builder.CloseElement();
        // This element starts hidden.
        builder.AddMarkupContent(24, "<span class=\"offline\" data-field=\"offline\" hidden>Collegamento interrotto: riprovo…</span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    // Under a minute the seconds are written here, as on the system page.
    private static string Ago(int seconds) =>
        seconds < 60 ? $"{Math.Max(0, seconds)} s fa" : Format.Ago(TimeSpan.FromSeconds(seconds));

    // One menu entry, marked as the current page when Menu gives this path its title.
    private void Link(RenderTreeBuilder builder, int sequence, MenuItem item)
    {
        // The root entry is current only on "/" exactly, because every path starts with "/". Other
        // entries match by prefix, so "/posizioni" is also current on "/posizioni/123".
        var here = item.Path == "/" ? _path == "/" : _path.StartsWith(item.Path, StringComparison.Ordinal);
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", item.Path);
        // A null value makes Blazor omit the attribute, so only the current entry carries
        // aria-current.
        builder.AddAttribute(2, "aria-current", here ? "page" : null);
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", item.Icon);
        builder.AddComponentParameter(5, "Size", 18);
        builder.CloseComponent();
        builder.OpenElement(6, "span");
        builder.AddContent(7, item.Label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    // A post form with its anti-forgery token and one button; "ritorno" brings the user back.
    private static void Command(RenderTreeBuilder builder, int sequence, string action, string icon, string label, string? back)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "method", "post");
        builder.AddAttribute(2, "action", action);
        // The token component renders the hidden anti-forgery field that the post endpoint checks.
        builder.OpenComponent<AntiforgeryToken>(3);
        builder.CloseComponent();
        // Sign-out passes null, so its form has no return field; pause and resume pass the current
        // path.
        if (back is not null)
        {
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "hidden");
            builder.AddAttribute(6, "name", "ritorno");
            builder.AddAttribute(7, "value", back);
            builder.CloseElement();
        }
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn");
        builder.AddAttribute(10, "type", "submit");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", icon);
        builder.AddComponentParameter(13, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(14, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
