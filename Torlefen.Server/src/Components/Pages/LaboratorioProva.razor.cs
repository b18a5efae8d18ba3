/*
 * Shows one lab trial and, when it has one, its stored backtest report, as an HTML page built by
 * hand with a RenderTreeBuilder. LoadAsync fills the four private fields: the trial from
 * TrialStore, the progress text from the in-memory lab, and, if the report JSON is stored, the
 * parsed report plus its curve reshaped into EquityPoint values for the chart. BuildRenderTree
 * reads only those fields. It writes the page title first, stops at a not-found notice when no
 * trial was loaded, and otherwise renders the summary. The remaining sections follow only when a
 * report was parsed. The helpers Cell and ResultRow consume fixed blocks of sequence numbers, so
 * each call site has to leave room for the whole block.
 */
using System.Globalization;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Strategies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Una prova e il suo rapporto (/laboratorio/{id}). Il rapporto e' scritto nel database solo a prova
/// conclusa: quando c'e', la pagina mostra il risultato; quando manca, mostra lo stato dalla memoria di
/// Lab e aggiorna la pagina mentre la prova e' in corso o in coda.
/// </summary>
[Route("/laboratorio/{Id:guid}")]
public class LaboratorioProva : LoadedComponent
{
    /// <summary>
    /// Bound from the route segment. The route template only matches text that parses as a Guid, so
    /// this is never a malformed id.
    /// </summary>
    [Parameter] public Guid Id { get; set; }
    [Inject] private IClock Clock { get; set; } = default!;
    [Inject] private ShellData Shell { get; set; } = default!;
    [Inject] private TorlefenHost Host { get; set; } = default!;

    /// <summary>
    /// Used only for its RequestAborted token. When no HTTP context is cascaded, loading runs with
    /// CancellationToken.None and cannot be cancelled.
    /// </summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Null after loading means the store returned no trial for Id, and BuildRenderTree then
    /// renders only the not-found panel.
    /// </summary>
    private Trial? _trial;
    /// <summary>
    /// Set only when report JSON exists for the trial. Its presence is what unlocks every section
    /// after the summary.
    /// </summary>
    private BacktestReport? _report;
    /// <summary>
    /// Starts as an empty array rather than null, so the chart parameter is never null even before
    /// a report is parsed.
    /// </summary>
    private IReadOnlyList<EquityPoint> _curve = Array.Empty<EquityPoint>();
    /// <summary>
    /// Progress text from the lab's memory. It stays null when the host has no Lab or the lab has
    /// nothing for this id, and the summary then shows a bare "In corso.".
    /// </summary>
    private string? _progress;

    /// <summary>
    /// Whitespace-only markup placed between table rows and cells so that the rendered HTML keeps
    /// the same line breaks and indentation as the surrounding literal markup.
    /// </summary>
    private const string RowGap = "\r\n                    ";
    private const string CellGap = "\r\n                            ";

    /// <summary>
    /// Loads in a fixed order: trial, then progress, then report. It returns early when the trial
    /// is missing, so neither progress nor report is read for an unknown id.
    /// </summary>
    protected override async Task LoadAsync()
    {
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;
        // A fresh TrialStore over the host database and the injected clock is created on each
        // load, not kept on the component.
        var trials = new TrialStore(services.Db, Clock);
        _trial = await trials.GetAsync(Id, ct);
        if (_trial is null)
            return;
        // Read even for finished trials. The summary only shows it while the status tag or the
        // in-progress notice is rendered.
        _progress = services.Lab?.Progress(Id);
        // The property pattern binds json only when the stored report is non-null. A running or
        // queued trial has no report yet, so _report and _curve keep their defaults.
        if (await trials.ReportJsonAsync(Id, ct) is { } json)
        {
            _report = BacktestReport.FromJson(json);
            // Each report curve point becomes an EquityPoint whose timestamp is that day at
            // midnight with a zero UTC offset, carrying the day, the strategy equity and the
            // benchmark value, with zero as the last argument. ToList materializes the sequence
            // once, so the chart does not re-run the projection on every render.
            _curve = _report.Curve.Select(p => new EquityPoint(
                new(p.Day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), p.Day, p.Equity,
                p.Benchmark, 0m)).ToList();
        }
    }

    /// <summary>
    /// Falls back to the raw strategy key when the catalog has no entry for it, so a removed or
    /// unknown strategy still gets a heading.
    /// </summary>
    private static string Name(string strategy) => StrategyCatalog.Find(strategy)?.Name ?? strategy;

    /// <summary>
    /// Keeps at most the first 12 characters. A 64-character hash shows as its first 12, while a
    /// 10-character string is returned unchanged.
    /// </summary>
    private static string Short(string hash) => hash.Length <= 12 ? hash : hash[..12];

    /// <summary>
    /// The sequence numbers passed to the builder are fixed literals per call site. Blazor diffs
    /// render trees by these numbers, so they must not be computed from loop counters, and new
    /// calls need numbers not used elsewhere in this class.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is written before any branch, so the not-found page gets it too.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Test del laboratorio · Torlefen")));
        builder.CloseComponent();

        // No trial was loaded. The page shows a Pending panel with a link back to the list and
        // returns before any refresh tag or summary.
        if (_trial is null)
        {
            builder.OpenComponent<Pending>(3);
            builder.AddComponentParameter(4, "Title", "Test non trovato.");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(6, "Torna al ");
                b.AddMarkupContent(7, "<a href=\"/laboratorio\">Laboratorio</a> per l'elenco dei test.");
            }));
            builder.CloseComponent();
            return;
        }

        var trial = _trial;
        var plan = trial.Plan;
        var report = _report;

        // While the trial is unfinished, a meta refresh makes the browser request the page again
        // every 3 seconds. Once IsFinished is true, the tag is no longer emitted and the reloading
        // stops.
        if (!trial.IsFinished)
        {
            builder.OpenComponent<HeadContent>(8);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(10, "<meta http-equiv=\"refresh\" content=\"3\">")));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(11, "<p><a href=\"/laboratorio\">← Laboratorio</a></p>\r\n\r\n");
        // The summary is rendered for every existing trial, with or without a report. It receives
        // the report only to pick the money format and the duration text.
        RenderSummary(builder, trial, plan, report);

        // Without a report only the summary remains. This covers queued and running trials, and
        // also failed trials, since the report is written only when a trial concludes.
        if (report is null)
            return;

        // The sections appear in this order on the page. RenderTrades may emit nothing at all when
        // the report lists no trades.
        RenderProtocol(builder, report);
        RenderResult(builder, report);
        RenderYears(builder, report);
        RenderCosts(builder, report);
        RenderValidations(builder, report);
        RenderVariants(builder, report);
        RenderLimitations(builder, plan, report);
        RenderTrades(builder, report);
    }

    /// <summary>
    /// Builds the first panel: a heading with the strategy name and symbols, then either a verdict
    /// badge or a status tag, then a facts list, then at most one notice (failure or in progress).
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, Trial trial, TrialPlan plan, BacktestReport? report)
    {
        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "panel");
        builder.AddAttribute(14, "aria-labelledby", "titolo");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "panel-head");
        builder.OpenElement(17, "h2");
        builder.AddAttribute(18, "id", "titolo");
        builder.AddContent(19, Name(trial.Strategy));
        builder.AddContent(20, " su ");
        builder.AddContent(21, LabText.Symbols(plan.Data.Symbols));
        builder.CloseElement();
        // Only the exact string "passed" gets the gain badge with a check icon. Any other non-null
        // verdict is shown with the loss badge and an alert icon, with its text taken from
        // LabText.Verdict.
        if (trial.Verdict is { } verdict)
        {
            var passed = verdict == "passed";
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge " + (passed ? "badge-gain" : "badge-loss"));
            builder.OpenComponent<Icon>(24);
            builder.AddComponentParameter(25, "Name", passed ? "check" : "alert");
            builder.AddComponentParameter(26, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(27, LabText.Verdict(verdict));
            builder.CloseElement();
        }
        else
        {
            // With no verdict yet, the status tag combines the trial status with the lab progress
            // text.
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "tag");
            builder.AddContent(30, LabText.Status(trial, _progress));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(31, "\r\n    ");
        builder.OpenElement(32, "dl");
        builder.AddAttribute(33, "class", "facts");
        builder.AddMarkupContent(34, "<dt>Dati</dt>\r\n        ");
        builder.OpenElement(35, "dd");
        builder.AddContent(36, LabText.Source(plan.Data));
        builder.AddContent(37, ", ");
        builder.AddContent(38, LabText.Period(plan.Data.From, plan.Data.To));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n        ");
        builder.AddMarkupContent(40, "<dt>Varianti provate</dt>\r\n        ");
        builder.OpenElement(41, "dd");
        builder.AddContent(42, trial.Variants);
        builder.AddContent(43, " (");
        // Describes the parameter grid as one "key values" group per entry, joined with "; ". For
        // example, a key k with values 10 and 20 followed by a key m with value 2 renders as "k
        // 10, 20; m 2". Invariant culture keeps the decimal separator a dot whatever the server
        // culture is.
        builder.AddContent(44, string.Join("; ", plan.Grid.Select(g =>
            g.Key + " " + string.Join(", ", g.Value.Select(v => v.ToString(CultureInfo.InvariantCulture))))));
        builder.AddContent(45, ")");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n        ");
        builder.AddMarkupContent(47, "<dt>Capitale iniziale</dt>\r\n        ");
        builder.OpenElement(48, "dd");
        // The currency is known only from the report, so before the report exists the capital is
        // shown as a plain number with two decimals.
        builder.AddContent(49, report is null
            ? Format.Number(plan.InitialCapital, 2, false)
            : Format.Money(plan.InitialCapital, report.Currency, false, 2));
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n        ");
        builder.AddMarkupContent(51, "<dt>Piano scritto</dt>\r\n        ");
        builder.OpenElement(52, "dd");
        // CreatedAt is shown in the shell's time zone. The text states the plan was written before
        // the results, and the shortened plan hash follows.
        builder.AddContent(53, Format.LongDateTime(trial.CreatedAt, Shell.Zone));
        builder.AddContent(54, ", prima dei risultati. Impronta ");
        builder.AddContent(55, Short(trial.PlanHash));
        builder.CloseElement();
        // The conclusion row appears only once FinishedAt is set. The elapsed seconds are appended
        // only if a report exists to supply them.
        if (trial.FinishedAt is { } finished)
        {
            builder.AddMarkupContent(56, "<dt>Concluso</dt>\r\n            ");
            builder.OpenElement(57, "dd");
            builder.AddContent(58, Format.LongDateTime(finished, Shell.Zone));
            builder.AddContent(59, report is null ? "" : ", in " + LabText.Number(report.Seconds, 1) + " secondi");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The failure notice takes precedence, and it shows the stored error text after a fixed
        // prefix. The in-progress notice is reached only for trials that did not fail and are not
        // finished.
        if (trial.Status == "failed")
        {
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "notice notice-loss");
            builder.AddAttribute(62, "role", "alert");
            builder.OpenComponent<Icon>(63);
            builder.AddComponentParameter(64, "Name", "alert");
            builder.AddComponentParameter(65, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(66, "Il test non è riuscito: ");
            builder.AddContent(67, trial.Error);
            builder.CloseElement();
        }
        else if (!trial.IsFinished)
        {
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "notice notice-attention");
            builder.AddAttribute(70, "role", "status");
            builder.OpenComponent<Icon>(71);
            builder.AddComponentParameter(72, "Name", "clock");
            builder.AddComponentParameter(73, "Size", 16);
            builder.CloseComponent();
            // Status "planned" means queued behind another trial. Any other unfinished status is
            // treated as running and shows the progress text when there is one.
            builder.AddContent(74, trial.Status == "planned"
                ? "In coda: parte appena finisce il test precedente."
                : "In corso" + (_progress is null ? "." : ": " + _progress + "."));
            builder.AddContent(75, " La pagina si aggiorna da sola.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the chosen parameters and one table row per protocol check: name, formatted value,
    /// formatted threshold and outcome.
    /// </summary>
    private static void RenderProtocol(RenderTreeBuilder builder, BacktestReport report)
    {
        var currency = report.Currency;
        builder.OpenElement(76, "section");
        builder.AddAttribute(77, "class", "panel");
        builder.AddAttribute(78, "aria-labelledby", "esito");
        builder.AddMarkupContent(79, "<h2 id=\"esito\">Esito del protocollo</h2>\r\n        ");
        builder.OpenElement(80, "p");
        builder.AddContent(81, "Variante scelta: ");
        builder.OpenElement(82, "strong");
        builder.AddContent(83, LabText.Parameters(report.Chosen));
        builder.CloseElement();
        builder.AddContent(84, ", la migliore zona della griglia e non il singolo punto migliore.");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n        ");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "table-wrap");
        builder.OpenElement(88, "table");
        builder.AddAttribute(89, "class", "table");
        builder.AddMarkupContent(90, "<thead><tr><th scope=\"col\">Controllo</th><th scope=\"col\" class=\"num\">Valore</th><th scope=\"col\" class=\"num\">Soglia</th><th scope=\"col\">Esito</th></tr></thead>\r\n                ");
        builder.OpenElement(91, "tbody");
        foreach (var check in report.Checks)
        {
            builder.OpenElement(92, "tr");
            builder.OpenElement(93, "td");
            builder.AddContent(94, check.Name);
            builder.CloseElement();
            builder.AddMarkupContent(95, CellGap);
            // Cell takes three sequence numbers (96 to 98 here), so the next literal after it is
            // 99. The same spacing holds for 100 and 104.
            Cell(builder, 96, "num", LabText.CheckValue(check, currency));
            builder.AddMarkupContent(99, CellGap);
            Cell(builder, 100, "num", LabText.CheckThreshold(check, currency));
            builder.AddMarkupContent(103, CellGap);
            builder.OpenElement(104, "td");
            // Passed is tri-state. True and false give the passed and failed tags, and null means
            // the check does not apply to this trial.
            if (check.Passed is { } passed)
            {
                if (passed)
                    builder.AddMarkupContent(105, "<span class=\"tag gain\">Superato</span>");
                else
                    builder.AddMarkupContent(106, "<span class=\"tag loss\">Non superato</span>");
            }
            else
            {
                builder.AddMarkupContent(107, "<span class=\"tag\">Non si applica</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Compares the chosen variant's metrics with the buy-and-hold benchmark row by row, then adds
    /// the equity chart. It is an instance method only because the chart reads the _curve field.
    /// </summary>
    private void RenderResult(RenderTreeBuilder builder, BacktestReport report)
    {
        var currency = report.Currency;
        var chosen = report.Metrics;
        var hold = report.Benchmark;

        builder.OpenElement(108, "section");
        builder.AddAttribute(109, "class", "panel");
        builder.AddAttribute(110, "aria-labelledby", "risultato");
        builder.AddMarkupContent(111, "<h2 id=\"risultato\">Risultato della variante scelta</h2>\r\n        ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "table-wrap");
        builder.OpenElement(114, "table");
        builder.AddAttribute(115, "class", "table");
        builder.AddMarkupContent(116, "<thead><tr><th scope=\"col\"></th><th scope=\"col\" class=\"num\">Variante scelta</th><th scope=\"col\" class=\"num\">Comprare e tenere</th></tr></thead>\r\n                ");
        builder.OpenElement(117, "tbody");

        // ResultRow uses eight sequence numbers from its start value, here 118 to 125. That is why
        // the RowGap after it takes 126 and the next row starts at 127. A new row has to keep this
        // stride of nine.
        ResultRow(builder, 118, "Risultato netto",
            LabText.Money(chosen.NetResult, currency, true), LabText.Money(hold.NetResult, currency, true));
        builder.AddMarkupContent(126, RowGap);
        ResultRow(builder, 127, "Rendimento totale",
            LabText.Percent(chosen.TotalReturn, 1, true), LabText.Percent(hold.TotalReturn, 1, true));
        builder.AddMarkupContent(135, RowGap);
        ResultRow(builder, 136, "Rendimento annuo",
            LabText.Percent(chosen.AnnualReturn, 1, true), LabText.Percent(hold.AnnualReturn, 1, true));
        builder.AddMarkupContent(144, RowGap);
        ResultRow(builder, 145, "Volatilità annua",
            LabText.Percent(chosen.Volatility, 1, false), LabText.Percent(hold.Volatility, 1, false));
        builder.AddMarkupContent(153, RowGap);
        ResultRow(builder, 154, "Sharpe annuo",
            LabText.Number(chosen.Sharpe, 2), LabText.Number(hold.Sharpe, 2));
        builder.AddMarkupContent(162, RowGap);
        ResultRow(builder, 163, "Calo massimo",
            LabText.Percent(chosen.MaxDrawdown, 1, false), LabText.Percent(hold.MaxDrawdown, 1, false));
        builder.AddMarkupContent(171, RowGap);
        // Trade statistics have no benchmark counterpart, so the buy-and-hold cell is a dash. The
        // trade count is passed as an int and rendered by AddContent.
        ResultRow(builder, 172, "Operazioni chiuse", chosen.Trades, "—");
        builder.AddMarkupContent(180, RowGap);
        // With zero trades the win rate is shown as a dash instead of a percentage of nothing.
        ResultRow(builder, 181, "Operazioni in guadagno",
            chosen.Trades == 0 ? "—" : LabText.Percent(chosen.WinRate, 0, false), "—");
        builder.AddMarkupContent(189, RowGap);
        // A non-null profit factor is printed with two decimals. When it is null but trades exist,
        // the text reads "nessuna perdita". When there are no trades at all, a dash is shown.
        var profitFactor = chosen.ProfitFactor is { } factor
            ? LabText.Number(factor, 2)
            : chosen.Trades > 0 ? "nessuna perdita" : "—";
        ResultRow(builder, 190, "Rapporto guadagni/perdite", profitFactor, "—");
        builder.AddMarkupContent(198, RowGap);

        // Built inline instead of with ResultRow because its first cell holds two amounts, average
        // win and average loss, separated by a slash. Its numbers 199 to 208 follow the same
        // stride.
        builder.OpenElement(199, "tr");
        builder.AddMarkupContent(200, "<th scope=\"row\">Guadagno e perdita medi</th>");
        builder.OpenElement(201, "td");
        builder.AddAttribute(202, "class", "num");
        builder.AddContent(203, LabText.Money(chosen.AverageWin, currency, true));
        builder.AddContent(204, " / ");
        builder.AddContent(205, LabText.Money(chosen.AverageLoss, currency, true));
        builder.CloseElement();
        Cell(builder, 206, "num", "—");
        builder.CloseElement();
        builder.AddMarkupContent(209, RowGap);

        ResultRow(builder, 210, "Commissioni",
            LabText.Money(chosen.Fees, currency, false), LabText.Money(hold.Fees, currency, false));
        builder.AddMarkupContent(218, RowGap);
        ResultRow(builder, 219, "Tempo investito, in media",
            LabText.Percent(chosen.Exposure, 0, false), LabText.Percent(hold.Exposure, 0, false));

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(227, "\r\n        ");
        // The chart gets the converted _curve and the report currency. The two labels and two
        // column names tell the strategy series apart from the buy-and-hold series.
        builder.OpenComponent<EquityChart>(228);
        builder.AddComponentParameter(229, "Points", _curve);
        builder.AddComponentParameter(230, "Currency", currency);
        builder.AddComponentParameter(231, "Native", true);
        builder.AddComponentParameter(232, "Label", "Patrimonio della variante scelta e di comprare e tenere");
        builder.AddComponentParameter(233, "EquityLabel", "Variante scelta");
        builder.AddComponentParameter(234, "BenchmarkLabel", "Comprare e tenere gli stessi strumenti");
        builder.AddComponentParameter(235, "EquityColumn", "Variante scelta");
        builder.AddComponentParameter(236, "BenchmarkColumn", "Comprare e tenere");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// One row per year in the chosen variant's metrics, with that year's result and return next to
    /// the benchmark return for the same year.
    /// </summary>
    private static void RenderYears(RenderTreeBuilder builder, BacktestReport report)
    {
        var currency = report.Currency;
        builder.OpenElement(237, "section");
        builder.AddAttribute(238, "class", "panel");
        builder.AddAttribute(239, "aria-labelledby", "anni");
        builder.AddMarkupContent(240, "<h2 id=\"anni\">Risultato per anno</h2>\r\n        ");
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "table-wrap");
        builder.OpenElement(243, "table");
        builder.AddAttribute(244, "class", "table");
        builder.AddMarkupContent(245, "<thead><tr><th scope=\"col\">Anno</th><th scope=\"col\" class=\"num\">Risultato</th><th scope=\"col\" class=\"num\">Rendimento</th><th scope=\"col\" class=\"num\">Comprare e tenere</th></tr></thead>\r\n                ");
        builder.OpenElement(246, "tbody");
        foreach (var year in report.Metrics.Years)
        {
            // The benchmark year is matched by year number, not by position. When the benchmark
            // has no entry for that year, the last column shows a dash.
            var hold = report.Benchmark.Years.FirstOrDefault(x => x.Year == year.Year);
            builder.OpenElement(247, "tr");
            builder.OpenElement(248, "td");
            builder.AddContent(249, year.Year);
            builder.CloseElement();
            Cell(builder, 250, "num", LabText.Money(year.Result, currency, true));
            Cell(builder, 253, "num", LabText.Percent(year.Return, 1, true));
            Cell(builder, 256, "num", hold is null ? "—" : LabText.Percent(hold.Return, 1, true));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One row per cost scenario from the report, in the report's order, showing the chosen
    /// variant's outcome under scaled fees and slippage.
    /// </summary>
    private static void RenderCosts(RenderTreeBuilder builder, BacktestReport report)
    {
        var currency = report.Currency;
        builder.OpenElement(259, "section");
        builder.AddAttribute(260, "class", "panel");
        builder.AddAttribute(261, "aria-labelledby", "costi");
        builder.AddMarkupContent(262, "<h2 id=\"costi\">Sensibilità ai costi</h2>\r\n        ");
        builder.AddMarkupContent(263, "<p>Commissioni e scostamento moltiplicati: una strategia che muore con i costi doppi non passa.</p>\r\n        ");
        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "table-wrap");
        builder.OpenElement(266, "table");
        builder.AddAttribute(267, "class", "table");
        builder.AddMarkupContent(268, "<thead><tr><th scope=\"col\">Costi</th><th scope=\"col\" class=\"num\">Risultato netto</th><th scope=\"col\" class=\"num\">Rendimento</th><th scope=\"col\" class=\"num\">Sharpe</th><th scope=\"col\" class=\"num\">Calo massimo</th><th scope=\"col\" class=\"num\">Commissioni</th></tr></thead>\r\n                ");
        builder.OpenElement(269, "tbody");
        foreach (var costs in report.Costs)
        {
            builder.OpenElement(270, "tr");
            builder.OpenElement(271, "td");
            // A multiplier of exactly 1 is labelled "realistici". Any other value is shown as "×"
            // followed by the multiplier with zero decimals, so a multiplier of 2 reads "× 2".
            builder.AddContent(272, costs.Multiplier == 1m ? "realistici" : "× " + Format.Number(costs.Multiplier, 0, false));
            builder.CloseElement();
            Cell(builder, 273, "num", LabText.Money(costs.NetResult, currency, true));
            Cell(builder, 276, "num", LabText.Percent(costs.TotalReturn, 1, true));
            Cell(builder, 279, "num", LabText.Number(costs.Sharpe, 2));
            Cell(builder, 282, "num", LabText.Percent(costs.MaxDrawdown, 1, false));
            Cell(builder, 285, "num", LabText.Money(costs.Fees, currency, false));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders four validation subsections from the report: deflated Sharpe, probability of
    /// overfitting, walk-forward windows and combinatorial purged k-fold, followed by the
    /// look-ahead re-run.
    /// </summary>
    private static void RenderValidations(RenderTreeBuilder builder, BacktestReport report)
    {
        builder.OpenElement(288, "section");
        builder.AddAttribute(289, "class", "panel");
        builder.AddAttribute(290, "aria-labelledby", "convalide");
        builder.AddMarkupContent(291, "<h2 id=\"convalide\">Convalide</h2>\r\n        ");
        builder.AddMarkupContent(292, "<h3>Sharpe corretto per il numero di prove</h3>");
        var deflated = report.DeflatedSharpe;
        // The Sharpe values stored in the report are multiplied by this factor before display. For
        // example, with 252 periods per year the factor is about 15.87, so a per-period Sharpe of
        // 0.05 is shown as 0.79 per year. The deflated value itself is a probability and is not
        // scaled.
        var annual = Math.Sqrt(report.PeriodsPerYear);
        builder.OpenElement(293, "p");
        builder.AddContent(294, "Deflated Sharpe Ratio ");
        builder.OpenElement(295, "strong");
        builder.AddContent(296, LabText.Number(deflated.Value, 2));
        builder.CloseElement();
        builder.AddMarkupContent(297, ": la probabilità che lo Sharpe della variante scelta (");
        builder.AddContent(298, LabText.Number(deflated.Sharpe * annual, 2));
        builder.AddContent(299, " all'anno) superi quello che il migliore di ");
        builder.AddContent(300, deflated.Trials);
        builder.AddContent(301, " tentativi mostrerebbe per caso (");
        builder.AddContent(302, LabText.Number(deflated.Benchmark * annual, 2));
        builder.AddContent(303, " all'anno). Contati tutti i test di questa strategia: ");
        builder.AddContent(304, report.TrialsCounted);
        builder.AddContent(305, " varianti. Su ");
        builder.AddContent(306, deflated.Observations);
        builder.AddContent(307, " sedute, asimmetria ");
        builder.AddContent(308, LabText.Number(deflated.Skewness, 2));
        builder.AddContent(309, ", curtosi ");
        builder.AddContent(310, LabText.Number(deflated.Kurtosis, 2));
        builder.AddContent(311, ".");
        builder.CloseElement();
        builder.AddMarkupContent(312, "\r\n\r\n        ");

        builder.AddMarkupContent(313, "<h3>Probabilità di sovra-adattamento</h3>");
        // A null Overfitting result renders the fixed explanation that a single variant leaves
        // nothing to choose.
        if (report.Overfitting is { } overfitting)
        {
            builder.OpenElement(314, "p");
            builder.AddContent(315, "PBO ");
            builder.OpenElement(316, "strong");
            builder.AddContent(317, LabText.Number(overfitting.Probability, 2));
            builder.CloseElement();
            builder.AddContent(318, ": in ");
            builder.AddContent(319, Format.Number(overfitting.Combinations, 0, false));
            builder.AddMarkupContent(320, " divisioni del periodo in due metà, la quota di volte in cui la variante migliore in una metà è finita nella metà peggiore dell'altra. Con ");
            builder.AddContent(321, overfitting.Variants);
            builder.AddContent(322, " varianti e ");
            builder.AddContent(323, overfitting.Groups);
            builder.AddContent(324, " blocchi.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(325, "<p>Con una sola variante non c'è nulla da scegliere, quindi nulla da sovra-adattare: il controllo non si applica.</p>");
        }

        builder.AddMarkupContent(326, "<h3>Finestre che avanzano</h3>");
        // A null WalkForward result renders the "period too short" sentence instead of a table.
        if (report.WalkForward is { } walkForward)
        {
            builder.OpenElement(327, "p");
            builder.AddContent(328, "Ogni finestra sceglie la variante sui dati precedenti e la giudica su quelli successivi, mai visti. Rendimento fuori campione complessivo ");
            builder.OpenElement(329, "strong");
            builder.AddContent(330, LabText.Percent(walkForward.Return, 1, true));
            builder.CloseElement();
            builder.AddContent(331, ", Sharpe ");
            builder.AddContent(332, LabText.Number(walkForward.Sharpe * annual, 2));
            builder.AddContent(333, " all'anno; ");
            builder.AddContent(334, walkForward.Purge);
            builder.AddContent(335, " sedute tolte tra addestramento e prova.");
            builder.CloseElement();
            builder.AddMarkupContent(336, "\r\n            ");
            builder.OpenElement(337, "div");
            builder.AddAttribute(338, "class", "table-wrap");
            builder.OpenElement(339, "table");
            builder.AddAttribute(340, "class", "table");
            builder.AddMarkupContent(341, "<thead><tr><th scope=\"col\">Finestra</th><th scope=\"col\">Scelta su</th><th scope=\"col\">Provata su</th><th scope=\"col\">Variante</th><th scope=\"col\" class=\"num\">Rendimento</th><th scope=\"col\" class=\"num\">Sharpe</th></tr></thead>\r\n                    ");
            builder.OpenElement(342, "tbody");
            foreach (var window in walkForward.Windows)
            {
                builder.OpenElement(343, "tr");
                builder.OpenElement(344, "td");
                builder.AddContent(345, window.Window);
                builder.CloseElement();
                // The training and test ranges use the nowrap class so that a date range stays on
                // one line.
                Cell(builder, 346, "nowrap", LabText.Period(window.TrainFrom, window.TrainTo));
                Cell(builder, 349, "nowrap", LabText.Period(window.TestFrom, window.TestTo));
                builder.OpenElement(352, "td");
                builder.AddContent(353, LabText.Parameters(window.Chosen));
                builder.CloseElement();
                Cell(builder, 354, "num", LabText.Percent(window.Return, 1, true));
                Cell(builder, 357, "num", LabText.Number(window.Sharpe * annual, 2));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(360, "<p>Periodo troppo breve per le finestre.</p>");
        }

        builder.AddMarkupContent(361, "<h3>K-fold purgato combinatorio</h3>");
        // The number of complete out-of-sample paths is the count of path Sharpes stored. The mean
        // and worst path Sharpe are annualized with the same factor as above.
        if (report.Combinatorial is { } combinatorial)
        {
            builder.OpenElement(362, "p");
            builder.AddContent(363, combinatorial.Groups);
            builder.AddContent(364, " blocchi, ");
            builder.AddContent(365, combinatorial.TestGroups);
            builder.AddContent(366, " alla volta in prova: ");
            builder.AddContent(367, combinatorial.Splits);
            builder.AddContent(368, " divisioni e ");
            builder.AddContent(369, combinatorial.PathSharpes.Count);
            builder.AddContent(370, " percorsi completi fuori campione, con ");
            builder.AddContent(371, combinatorial.Purge);
            builder.AddContent(372, " sedute tolte prima di ogni blocco di prova e ");
            builder.AddContent(373, combinatorial.Embargo);
            builder.AddContent(374, " dopo. Sharpe medio dei percorsi ");
            builder.AddContent(375, LabText.Number(combinatorial.MeanSharpe * annual, 2));
            builder.AddContent(376, " all'anno, il peggiore ");
            builder.AddContent(377, LabText.Number(combinatorial.WorstSharpe * annual, 2));
            builder.AddContent(378, "; percorsi in positivo ");
            builder.AddContent(379, LabText.Percent(combinatorial.PositiveShare, 0, false));
            builder.AddContent(380, ".");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(381, "<p>Periodo troppo breve per i blocchi.</p>");
        }

        var lookAhead = report.LookAhead;
        builder.AddMarkupContent(382, "<h3>Nessuno sguardo in avanti</h3>\r\n        ");
        builder.OpenElement(383, "p");
        builder.AddMarkupContent(384, "\r\n            Il test è stato rifatto con i dati tagliati al ");
        builder.AddContent(385, string.Join(", ", lookAhead.Cutoffs.Select(x => LabText.Day(x))));
        builder.AddContent(386, ": delle ");
        builder.AddContent(387, lookAhead.Decisions);
        builder.AddMarkupContent(388, " decisioni confrontate,\r\n            ");
        // Zero changed decisions means the re-run on the truncated data matched. Any other count
        // is reported with the statement that the strategy reads data that did not exist at
        // decision time.
        builder.AddContent(389, lookAhead.Changed == 0
            ? "nessuna è cambiata."
            : $"{lookAhead.Changed} sono cambiate: la strategia guarda dati che al momento della decisione non esistevano.");
        builder.CloseElement();
        // The example list is emitted only when the report carries examples, so an empty list does
        // not leave an empty ul element.
        if (lookAhead.Examples.Count > 0)
        {
            builder.OpenElement(390, "ul");
            foreach (var example in lookAhead.Examples)
            {
                builder.OpenElement(391, "li");
                builder.OpenElement(392, "code");
                builder.AddContent(393, example);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists every grid variant with its annualized Sharpe and plateau score, marking the chosen
    /// one with a tag.
    /// </summary>
    private static void RenderVariants(RenderTreeBuilder builder, BacktestReport report)
    {
        var currency = report.Currency;
        var annual = Math.Sqrt(report.PeriodsPerYear);
        builder.OpenElement(394, "section");
        builder.AddAttribute(395, "class", "panel");
        builder.AddAttribute(396, "aria-labelledby", "griglia");
        builder.AddMarkupContent(397, "<h2 id=\"griglia\">Tutte le varianti</h2>\r\n        ");
        builder.AddMarkupContent(398, "<p>Ogni variante vale il suo Sharpe, ma non più della media della sua zona (lei e le vicine nella griglia): si preferisce una collina larga a un picco isolato.</p>\r\n        ");
        builder.OpenElement(399, "div");
        builder.AddAttribute(400, "class", "table-wrap");
        builder.OpenElement(401, "table");
        builder.AddAttribute(402, "class", "table");
        builder.AddMarkupContent(403, "<thead><tr><th scope=\"col\">Parametri</th><th scope=\"col\" class=\"num\">Sharpe annuo</th><th scope=\"col\" class=\"num\">Punteggio di zona</th><th scope=\"col\" class=\"num\">Risultato netto</th><th scope=\"col\" class=\"num\">Calo massimo</th><th scope=\"col\" class=\"num\">Operazioni</th></tr></thead>\r\n                ");
        builder.OpenElement(404, "tbody");
        foreach (var variant in report.Variants)
        {
            builder.OpenElement(405, "tr");
            builder.OpenElement(406, "td");
            builder.AddContent(407, LabText.Parameters(variant.Parameters));
            if (variant.Chosen)
                builder.AddMarkupContent(408, "<span class=\"tag\"> scelta</span>");
            builder.CloseElement();
            builder.AddMarkupContent(409, CellGap);
            Cell(builder, 410, "num", LabText.Number(variant.Sharpe * annual, 2));
            builder.AddMarkupContent(413, CellGap);
            // The plateau score is annualized with the same square-root factor as the Sharpe, so
            // the two columns can be compared directly.
            Cell(builder, 414, "num", LabText.Number(variant.PlateauScore * annual, 2));
            builder.AddMarkupContent(417, CellGap);
            Cell(builder, 418, "num", LabText.Money(variant.NetResult, currency, true));
            builder.AddMarkupContent(421, CellGap);
            Cell(builder, 422, "num", LabText.Percent(variant.MaxDrawdown, 1, false));
            builder.AddMarkupContent(425, CellGap);
            Cell(builder, 426, "num", variant.Trades);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists the report's limitations, the note counts if any exist, the data actually read per
    /// instrument, and the data fingerprint with the engine and strategy versions.
    /// </summary>
    private static void RenderLimitations(RenderTreeBuilder builder, TrialPlan plan, BacktestReport report)
    {
        builder.OpenElement(429, "section");
        builder.AddAttribute(430, "class", "panel");
        builder.AddAttribute(431, "aria-labelledby", "limiti");
        builder.AddMarkupContent(432, "<h2 id=\"limiti\">Cosa questo test non considera</h2>\r\n        ");
        builder.OpenElement(433, "ul");
        foreach (var limitation in report.Limitations)
        {
            builder.OpenElement(434, "li");
            builder.AddContent(435, limitation);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (report.Notes.Count > 0)
        {
            builder.AddMarkupContent(436, "<h3>Decisioni e ordini non eseguiti come chiesto</h3>\r\n            ");
            builder.OpenElement(437, "ul");
            // Notes are a key-to-count map shown from most to least frequent, with each key turned
            // into text by LabText.Note.
            foreach (var (note, count) in report.Notes.OrderByDescending(n => n.Value))
            {
                builder.OpenElement(438, "li");
                builder.AddContent(439, LabText.Note(note));
                builder.AddContent(440, ": ");
                builder.AddContent(441, count);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(442, "<h3>Dati usati</h3>\r\n        ");
        builder.OpenElement(443, "div");
        builder.AddAttribute(444, "class", "table-wrap");
        builder.OpenElement(445, "table");
        builder.AddAttribute(446, "class", "table");
        builder.AddMarkupContent(447, "<thead><tr><th scope=\"col\">Strumento</th><th scope=\"col\">Origine</th><th scope=\"col\">Periodo</th><th scope=\"col\" class=\"num\">Barre</th><th scope=\"col\" class=\"num\">Azioni societarie</th></tr></thead>\r\n                ");
        builder.OpenElement(448, "tbody");
        foreach (var instrument in report.Instruments)
        {
            builder.OpenElement(449, "tr");
            builder.OpenElement(450, "td");
            builder.AddContent(451, instrument.Symbol);
            builder.CloseElement();
            builder.OpenElement(452, "td");
            builder.AddContent(453, instrument.Source);
            builder.CloseElement();
            builder.OpenElement(454, "td");
            builder.AddAttribute(455, "class", "nowrap");
            builder.AddContent(456, LabText.Day(instrument.First));
            builder.AddMarkupContent(457, " – ");
            builder.AddContent(458, LabText.Day(instrument.Last));
            builder.CloseElement();
            Cell(builder, 459, "num", instrument.Bars);
            Cell(builder, 462, "num", instrument.Actions);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(465, "\r\n        ");
        builder.OpenElement(466, "p");
        builder.AddAttribute(467, "class", "hint");
        builder.AddContent(468, "Impronta dei dati ");
        // The fingerprint is shortened for display with the same 12-character rule as the plan
        // hash.
        builder.AddContent(469, Short(report.DataFingerprint));
        builder.AddContent(470, ": due test con la stessa impronta hanno letto esattamente gli stessi dati. Motore versione ");
        builder.AddContent(471, plan.Engine);
        builder.AddContent(472, ", strategia versione ");
        builder.AddContent(473, report.StrategyVersion);
        builder.AddContent(474, ".");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns before opening the section when the report lists no trades, so no empty panel is
    /// rendered. Otherwise the table sits inside a collapsed details element.
    /// </summary>
    private static void RenderTrades(RenderTreeBuilder builder, BacktestReport report)
    {
        if (report.Trades.Count == 0)
            return;

        var currency = report.Currency;
        builder.OpenElement(475, "section");
        builder.AddAttribute(476, "class", "panel");
        builder.AddAttribute(477, "aria-labelledby", "operazioni");
        builder.AddMarkupContent(478, "<h2 id=\"operazioni\">Operazioni della variante scelta</h2>\r\n            ");
        builder.OpenElement(479, "details");
        builder.OpenElement(480, "summary");
        builder.AddContent(481, "Vedi le ultime ");
        builder.AddContent(482, report.Trades.Count);
        builder.AddContent(483, " operazioni");
        builder.CloseElement();
        builder.AddMarkupContent(484, "\r\n                ");
        builder.OpenElement(485, "div");
        builder.AddAttribute(486, "class", "table-wrap");
        builder.OpenElement(487, "table");
        builder.AddAttribute(488, "class", "table");
        builder.AddMarkupContent(489, "<thead><tr><th scope=\"col\">Strumento</th><th scope=\"col\">Aperta</th><th scope=\"col\">Chiusa</th><th scope=\"col\" class=\"num\">Investito</th><th scope=\"col\" class=\"num\">Risultato</th><th scope=\"col\" class=\"num\">Commissioni</th></tr></thead>\r\n                        ");
        builder.OpenElement(490, "tbody");
        // Enumerable.Reverse walks the trade list from its last element to its first, so the table
        // shows trades in the reverse of their stored order.
        foreach (var trade in Enumerable.Reverse(report.Trades))
        {
            builder.OpenElement(491, "tr");
            builder.OpenElement(492, "td");
            builder.AddContent(493, trade.Symbol);
            builder.CloseElement();
            Cell(builder, 494, "nowrap", LabText.Day(trade.Opened));
            // A trade without a close day is still open and shows "aperta" in the closed column.
            Cell(builder, 497, "nowrap", trade.Closed is { } closed ? LabText.Day(closed) : "aperta");
            Cell(builder, 500, "num", LabText.Money(trade.Invested, currency, false));
            // A zero result counts as a gain for the CSS class, because the test is greater than
            // or equal to zero.
            Cell(builder, 503, "num " + (trade.Result >= 0m ? "gain" : "loss"), LabText.Money(trade.Result, currency, true));
            Cell(builder, 506, "num", LabText.Money(trade.Fees, currency, false));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a row with a header label and two numeric cells. It uses sequence to sequence+7: the
    /// row at +0, the label at +1, and Cell blocks at +2 and +5. The label is inserted as raw
    /// markup, so it must be markup-ready text.
    /// </summary>
    private static void ResultRow(RenderTreeBuilder builder, int sequence, string label, object? chosen, object? buyAndHold)
    {
        builder.OpenElement(sequence, "tr");
        builder.AddMarkupContent(sequence + 1, $"<th scope=\"row\">{label}</th>");
        Cell(builder, sequence + 2, "num", chosen);
        Cell(builder, sequence + 5, "num", buyAndHold);
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one td with a class and content, using sequence, sequence+1 and sequence+2. Callers
    /// step their own sequence numbers by three per call. AddContent renders the content as text,
    /// so values such as ints need no prior formatting.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, string cssClass, object? content)
    {
        builder.OpenElement(sequence, "td");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddContent(sequence + 2, content);
        builder.CloseElement();
    }
}
