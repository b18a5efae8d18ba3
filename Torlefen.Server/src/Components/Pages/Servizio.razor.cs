using Torlefen.Core;
using Torlefen.Platform;
using Torlefen.Server.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// La pagina che spiega perché il motore non è acceso, e cosa fare.
/// <para>
/// Mostra <see cref="HostMode.Starting"/>, <see cref="HostMode.ConfigProblem"/>,
/// <see cref="HostMode.DatabaseUnavailable"/> (problema di database),
/// <see cref="HostMode.SchemaProblem"/>, <see cref="HostMode.IdentityProblem"/> e
/// <see cref="HostMode.FirstRun"/>. Usa la <see cref="ServiceLayout"/> e risponde sempre 503.
/// </para>
/// </summary>
[AllowAnonymous]
[Layout(typeof(ServiceLayout))]
public partial class Servizio
{
    [Inject] IClock Clock { get; set; } = null!;
    [Inject] TorlefenHost Host { get; set; } = null!;

    /// <summary>Il contesto HTTP del momento.</summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }

    /// <summary>Codice d'errore lasciato dai pulsanti della pagina.</summary>
    [SupplyParameterFromQuery(Name = "errore")] public string? Errore { get; set; }

    HostStatus _status = null!;
    bool _refresh;
    bool _local;

    protected override void OnInitialized()
    {
        _status = Host.Status;
        // Auto-refresh only in modes that can clear on their own; the others wait for a fix or a
        // choice.
        _refresh = _status.Mode is HostMode.Starting or HostMode.ConfigProblem or HostMode.DatabaseUnavailable;
        // Without an HTTP context, _local stays false.
        if (HttpContext is not null)
        {
            _local = CurrentUser.IsLocal(HttpContext);
            // Status and headers can only be set before the response starts; otherwise they are
            // skipped and the page still renders.
            if (!HttpContext.Response.HasStarted)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                HttpContext.Response.Headers.CacheControl = "no-store";
                // Matches the five-second meta refresh in the markup.
                HttpContext.Response.Headers.RetryAfter = "5";
            }
        }
    }
}
