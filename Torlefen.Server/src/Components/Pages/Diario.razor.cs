using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Diario di bordo e pagina del sistema. I dati si caricano nel server, come
/// per la Cronologia, e ogni scelta di pagina passa di nuovo dal server con la
/// riga di ricerca.
/// </summary>
[Route("/diario")]
public partial class Diario : LoadedComponent
{
    [Inject]
    private ShellData Shell { get; set; } = default!;

    [Inject]
    private TorlefenHost Host { get; set; } = default!;

    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    [SupplyParameterFromQuery(Name = "tipo")]
    public string? Tipo { get; set; }

    [SupplyParameterFromQuery(Name = "cerca")]
    public string? Cerca { get; set; }

    [SupplyParameterFromQuery(Name = "giorni")]
    public string? Giorni { get; set; }

    private DiaryView _diary = default!;
    private SystemView _system = default!;

    protected override async Task LoadAsync()
    {
        // When no HttpContext is cascaded, loading runs with no cancellation; otherwise it stops
        // if the client drops the request.
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        _diary = await DiaryView.LoadAsync(Host.Services.Db, Tipo, Cerca, Giorni, Shell.Now, Shell.Zone, ct);
        _system = await SystemView.LoadAsync(Host, Shell, ct);
    }

    /// <summary>
    /// Any state other than Ok or Warn renders as off.
    /// </summary>
    private static string PartClass(PartState state) => state == PartState.Ok ? "ok"
        : (state == PartState.Warn ? "warn" : "off");

    private static string PartIcon(PartState state) => state == PartState.Ok ? "tick"
        : (state == PartState.Warn ? "alert" : "clock");

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the CSS width. The caller passes
    /// the share already in percent: 12.3456 gives "12.346", and 50 gives "50".
    /// </summary>
    private static string Css(decimal value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
