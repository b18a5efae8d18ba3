/*
 * Renders the whole HTML document: the html element with language and theme, a head with static
 * meta tags, versioned assets and the HeadOutlet, and a body holding Routes. The theme is read in
 * LoadAsync, which LoadedComponent runs once before the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components;

public class App : LoadedComponent
{
    [Inject] private ShellData Shell { get; set; } = null!;

    /// Non-null only when something other than 'auto' is stored, which keeps
    /// the rendered page free of noise.
    private string? _theme;

    protected override async Task LoadAsync()
    {
        var shell = await Shell.SnapshotAsync();
        // Blazor omits a string attribute whose value is null, so a stored 'auto' leaves
        // data-theme off the html element.
        _theme = shell.Theme == "auto" ? null : shell.Theme;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "it");
        builder.AddAttribute(3, "data-theme", _theme);

        builder.OpenElement(4, "head");
        builder.AddMarkupContent(5,
            "<meta charset=\"utf-8\">\n" +
            "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
            "    <meta name=\"color-scheme\" content=\"light dark\">\n" +
            "    <link rel=\"icon\" href=\"/favicon.ico\">\n    ");
        builder.OpenElement(6, "link");
        builder.AddAttribute(7, "rel", "stylesheet");
        // The version query string gives each version its own asset URL, so a cached copy from
        // another version is not reused.
        builder.AddAttribute(8, "href", "/assets/app.css?v=" + TorlefenInfo.Version);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        // No defer here, so this script runs before the body is parsed.
        builder.OpenElement(10, "script");
        builder.AddAttribute(11, "src", "/assets/early.js?v=" + TorlefenInfo.Version);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        // HeadOutlet renders head content that pages contribute, such as their titles.
        builder.OpenComponent<HeadOutlet>(13);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "body");
        builder.OpenComponent<Routes>(16);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenElement(18, "script");
        builder.AddAttribute(19, "src", "/assets/app.js?v=" + TorlefenInfo.Version);
        // Deferred, so it runs after the whole document has been parsed.
        builder.AddAttribute(20, "defer");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
