/*
 * Mounts the router over the assembly that holds App and renders each matched page through
 * RouteView, using MainLayout unless the page names its own layout, as the sign-in page does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Torlefen.Server.Components;

/// <summary>
/// Where Blazor looks for pages: this assembly, with the main layout as the default.
/// </summary>
public class Routes : ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
        // The Found fragment receives the matched route data and hands it unchanged to RouteView.
        builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => (builder2) =>
        {
            builder2.OpenComponent<RouteView>(3);
            builder2.AddComponentParameter(4, "RouteData", routeData);
            builder2.AddComponentParameter(5, "DefaultLayout", typeof(Layout.MainLayout));
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
