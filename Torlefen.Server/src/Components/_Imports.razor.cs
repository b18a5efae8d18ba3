/*
 * Holds only the using directives the components share; Execute is empty and renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
using Torlefen.Server.Components;

namespace Torlefen.Server.Components;

/// <summary>
/// The namespaces shared by the components.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
