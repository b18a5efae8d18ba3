/*
 * Renders a page that compares two finished backtest trials side by side. LoadAsync reads both
 * trials from the ids in query parameters a and b, parses each one's stored report JSON, and keeps
 * the pairs in two nullable fields. BuildRenderTree shows a placeholder unless both pairs loaded.
 * Otherwise it shows a notice saying whether the two reports share a data fingerprint, then a
 * table. The table header links each trial, and Row builds each body row by applying one
 * formatting function to each of the two fields.
 */
using System.Globalization;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Strategies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Il confronto fra due test fatti: prima se hanno letto gli stessi dati,
/// poi le stesse misure dei due, una colonna per test.
/// </summary>
[Route("/laboratorio/confronto")]
public class LaboratorioConfronto : LoadedComponent
{
    /// <summary>
    /// Used only for its RequestAborted token; when no HttpContext cascades, the reads run with
    /// CancellationToken.None.
    /// </summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Any value that does not parse as a Guid, including null, leaves that side empty and the
    /// placeholder is shown.
    /// </summary>
    [SupplyParameterFromQuery(Name = "a")] public string? A { get; set; }

    [SupplyParameterFromQuery(Name = "b")] public string? B { get; set; }

    [Inject] private IClock Clock { get; set; } = default!;

    [Inject] private ShellData Shell { get; set; } = default!;

    [Inject] private TorlefenHost Host { get; set; } = default!;

    /// <summary>
    /// Both stay null until LoadAsync. A value is set only when the trial and its report JSON were
    /// both found.
    /// </summary>
    private (Trial Trial, BacktestReport Report)? _a, _b;

    protected override async Task LoadAsync()
    {
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var store = new TrialStore(Host.Services.Db, Clock);
        // The two reads run one after the other over the same store. Passing the same id for a and
        // b is not rejected and loads one trial into both columns.
        _a = await ReadAsync(store, A, ct);
        _b = await ReadAsync(store, B, ct);
    }

    /// <summary>
    /// Returns null for an unparsable id, an unknown trial or a missing report. The null-forgiving
    /// trial! holds because json is assigned only after a trial was found.
    /// </summary>
    private static async Task<(Trial Trial, BacktestReport Report)?> ReadAsync(TrialStore store, string? id, CancellationToken ct)
    {
        Trial? trial = null;
        string? json = null;
        if (Guid.TryParse(id, out var key))
        {
            trial = await store.GetAsync(key, ct);
            // Skips the report query when no trial exists for the key.
            json = trial is null ? null : await store.ReportJsonAsync(key, ct);
        }

        return json is null ? null : (trial!, BacktestReport.FromJson(json));
    }

    /// <summary>
    /// The column label is the catalog's strategy name, falling back to the raw strategy id if the
    /// catalog has none. It is followed by a short creation date relative to the shell's current
    /// time and zone.
    /// </summary>
    private string Name((Trial Trial, BacktestReport Report) x) =>
        (StrategyCatalog.Find(x.Trial.Strategy)?.Name ?? x.Trial.Strategy) + ", "
        + Format.ShortDate(x.Trial.CreatedAt, Shell.Now, Shell.Zone, true);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so Blazor's diff can match frames
        // between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Confronto tra test · Torlefen")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<p><a href=\"/laboratorio\">← Laboratorio</a></p>");

        // Unwraps both nullable pairs at once. If either is missing, only the title, back link and
        // Pending notice render.
        if (_a is not { } a || _b is not { } b)
        {
            builder.OpenComponent<Pending>(4);
            builder.AddComponentParameter(5, "Title", "Servono due test completati.");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(body =>
            {
                body.AddContent(7, "Scegli due test conclusi dall'elenco del ");
                body.AddMarkupContent(8, "<a href=\"/laboratorio\">Laboratorio</a>.");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "panel");
        builder.AddAttribute(12, "aria-labelledby", "confronto");
        builder.AddMarkupContent(13, "<h2 id=\"confronto\">Confronto tra due test</h2>");

        // Equal fingerprints mean both reports read the same instruments, period and currency, so
        // the green notice attributes differences to strategy, grid or thresholds.
        if (a.Report.DataFingerprint != b.Report.DataFingerprint)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "notice notice-attention");
            builder.AddAttribute(16, "role", "note");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "info");
            builder.AddComponentParameter(19, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(20, "I due test hanno letto dati diversi (strumenti, periodo o valuta): il confronto è indicativo.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "notice notice-gain");
            builder.AddAttribute(23, "role", "note");
            builder.OpenComponent<Icon>(24);
            builder.AddComponentParameter(25, "Name", "check");
            builder.AddComponentParameter(26, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(27, "Stessi dati per entrambi: le differenze vengono dalla strategia, dalla griglia o dalle soglie.");
            builder.CloseElement();
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "table-wrap");
        builder.OpenElement(30, "table");
        builder.AddAttribute(31, "class", "table");

        builder.OpenElement(32, "thead");
        builder.OpenElement(33, "tr");
        // Empty corner cell above the column of row labels.
        builder.AddMarkupContent(34, "<th scope=\"col\"></th>");
        builder.OpenElement(35, "th");
        builder.AddAttribute(36, "scope", "col");
        builder.OpenElement(37, "a");
        // Each column header links to that trial's own page by its Id.
        builder.AddAttribute(38, "href", "/laboratorio/" + a.Trial.Id);
        builder.AddContent(39, Name(a));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(40, "th");
        builder.AddAttribute(41, "scope", "col");
        builder.OpenElement(42, "a");
        builder.AddAttribute(43, "href", "/laboratorio/" + b.Trial.Id);
        builder.AddContent(44, Name(b));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(45, "tbody");
        // Every row passes a lambda that formats one trial. Row calls it once for a and once for
        // b, so each column uses identical formatting.
        builder.AddContent(46, Row("Esito", x => LabText.Verdict(x.Trial.Verdict)));
        builder.AddContent(47, Row("Dati", x =>
            LabText.Symbols(x.Trial.Plan.Data.Symbols) + ", " + LabText.Period(x.Trial.Plan.Data.From, x.Trial.Plan.Data.To)));
        builder.AddContent(48, Row("Variante scelta", x => LabText.Parameters(x.Report.Chosen) + $" (di {x.Trial.Variants})"));
        builder.AddContent(49, Row("Risultato netto", x => LabText.Money(x.Report.Metrics.NetResult, x.Report.Currency, true)));
        builder.AddContent(50, Row("Con costi doppi", x =>
        {
            // Looks for the cost scenario with multiplier exactly 2. If there are several, the
            // first wins; if there are none, a dash is shown.
            var doubled = x.Report.Costs.FirstOrDefault(k => k.Multiplier == 2m);
            return doubled is null ? "—" : LabText.Money(doubled.NetResult, x.Report.Currency, true);
        }));
        builder.AddContent(51, Row("Rendimento annuo", x => LabText.Percent(x.Report.Metrics.AnnualReturn, 1, true)));
        builder.AddContent(52, Row("Comprare e tenere, annuo", x => LabText.Percent(x.Report.Benchmark.AnnualReturn, 1, true)));
        builder.AddContent(53, Row("Volatilità annua", x => LabText.Percent(x.Report.Metrics.Volatility, 1, false)));
        builder.AddContent(54, Row("Sharpe annuo", x => LabText.Number(x.Report.Metrics.Sharpe, 2)));
        builder.AddContent(55, Row("Calo massimo", x => LabText.Percent(x.Report.Metrics.MaxDrawdown, 1, false)));
        builder.AddContent(56, Row("Operazioni chiuse", x => x.Report.Metrics.Trades.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(57, Row("Operazioni in guadagno", x =>
            x.Report.Metrics.Trades == 0 ? "—" : LabText.Percent(x.Report.Metrics.WinRate, 0, false)));
        builder.AddContent(58, Row("Rapporto guadagni/perdite", x => LabText.Number(x.Report.Metrics.ProfitFactor, 2)));
        builder.AddContent(59, Row("Deflated Sharpe Ratio", x => LabText.Number(x.Report.DeflatedSharpe.Value, 2)));
        builder.AddContent(60, Row("Probabilità di sovra-adattamento", x =>
            x.Report.Overfitting is { } overfitting ? LabText.Number(overfitting.Probability, 2) : "non si applica"));
        builder.AddContent(61, Row("Finestre che avanzano, rendimento", x =>
            x.Report.WalkForward is { } walkForward ? LabText.Percent(walkForward.Return, 1, true) : "—"));
        builder.AddContent(62, Row("Decisioni cambiate dai dati futuri", x => x.Report.LookAhead.Changed.ToString(CultureInfo.InvariantCulture)));
        builder.CloseElement();

        // Closes table, wrapper div and section in reverse order of opening.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Una riga della tabella: nome, poi la stessa misura per tutti e due.</summary>
    private RenderFragment Row(string label, Func<(Trial Trial, BacktestReport Report), string> value) => row =>
    {
        // Sequence numbers restart at 0 here because the fragment renders in its own frame. The
        // label goes in a row header, then the cells for a and b.
        row.OpenElement(0, "tr");
        row.OpenElement(1, "th");
        row.AddAttribute(2, "scope", "row");
        row.AddContent(3, label);
        row.CloseElement();
        row.OpenElement(4, "td");
        // _a!.Value relies on BuildRenderTree calling Row only after both fields were confirmed
        // non-null.
        row.AddContent(5, value(_a!.Value));
        row.CloseElement();
        row.OpenElement(6, "td");
        row.AddContent(7, value(_b!.Value));
        row.CloseElement();
        row.CloseElement();
    };
}
