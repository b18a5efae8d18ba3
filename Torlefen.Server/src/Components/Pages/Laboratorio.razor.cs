/*
 * Loads the state for the backtest lab page: recent trials, whether any is still running, the
 * chosen strategy family, a default date window, and the daily symbols held in the research store.
 * Query parameters choose the strategy and carry an error code, which becomes an Italian message
 * for the form. The helper methods turn trials and stored symbols into display text, and they read
 * fields that LoadAsync fills.
 */
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Strategies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

public partial class Laboratorio : LoadedComponent
{
    [Inject] private IClock Clock { get; set; } = null!;
    [Inject] private ShellData Shell { get; set; } = null!;
    [Inject] private TorlefenHost Host { get; set; } = null!;

    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    [SupplyParameterFromQuery(Name = "strategia")]
    public string? Strategia { get; set; }

    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    private Backtest.Laboratory? _lab;
    private IReadOnlyList<Trial> _trials = Array.Empty<Trial>();
    private bool _running;
    private string? _message;
    private IStrategyFamily _family = StrategyCatalog.All[0];
    private DateOnly _from;
    private DateOnly _to;
    private IReadOnlyList<string> _research = Array.Empty<string>();

    protected override async Task LoadAsync()
    {
        // With no cascaded HttpContext, the token is None, so the trial query cannot be cancelled.
        var cancel = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;
        _lab = services.Lab;
        _trials = await new TrialStore(services.Db, Clock).ListAsync(100, cancel);
        // Only the up to 100 trials just listed are checked, so an unfinished trial outside that
        // list does not count as running.
        _running = _trials.Any(t => !t.IsFinished);
        // A missing or unknown strategia value falls back to the first family in the catalog.
        _family = StrategyCatalog.Find(Strategia ?? "") ?? StrategyCatalog.All[0];
        // The default window ends the day before the current UTC date and starts three years
        // before that end.
        _to = DateOnly.FromDateTime(Clock.UtcNow.UtcDateTime).AddDays(-1);
        _from = _to.AddYears(-3);

        // What the research store holds, per symbol, so the form can say it.
        var store = new Torlefen.Data.ResearchStore(Host.Config.Data.Research);
        // Only daily series count, and ordinal ordering sorts by character code, not by culture.
        _research = store.Series().Where(s => s.Timeframe == "1d").Select(s => s.Symbol)
            .Order(StringComparer.Ordinal).ToList();

        // A null code shows no message, and any unrecognised code gets the generic failure text.
        _message = Errore switch
        {
            null => null,
            "motore" => "Il laboratorio non è attivo in questo momento: riprova tra poco.",
            "strategia" => "Strategia sconosciuta: scegline una dall'elenco.",
            "origine" => "Scegli da dove prendere i dati e, per le barre raccolte, il mercato.",
            "strumenti" => "Indica da 1 a 60 strumenti, separati da virgole.",
            "date" => "Controlla le date: l'inizio deve venire prima della fine.",
            "capitale" => "Il capitale iniziale deve essere un importo tra 1 e 10.000.000.",
            "griglia" => "Un valore della griglia non si legge o è fuori dall'intervallo del parametro: usa numeri separati da virgole, con il punto per i decimali.",
            "combinazioni" => "La griglia non dà combinazioni valide, oppure ne dà più di 200: restringila.",
            _ => "Non è stato possibile avviare il test: riprova."
        };
    }

    private string Research() => _research.Count == 0
        ? "Lo storico di ricerca è vuoto: lo riempie la raccolta dei dati."
        : $"Nello storico di ricerca: {LabText.Symbols(_research)}.";

    /// <summary>
    /// A strategy missing from the catalog is shown by its raw identifier.
    /// </summary>
    private static string Name(string strategy) =>
        StrategyCatalog.Find(strategy)?.Name ?? strategy;

    private string Title(Trial t) =>
        $"{Name(t.Strategy)}, {LabText.Symbols(t.Plan.Data.Symbols)}, {Format.ShortDate(t.CreatedAt, Shell.Now, Shell.Zone, true)}";
}
