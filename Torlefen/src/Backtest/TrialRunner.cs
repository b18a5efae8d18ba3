/*
 * Runs one complete backtest trial in memory and returns both a full report and a short summary.
 * It filters the dataset's sessions to the plan's window, expands the parameter grid and simulates
 * every combination once through one shared pipeline. It then picks a combination from their
 * Sharpe ratios via plateau selection. Only the chosen combination is re-simulated at other cost
 * multipliers and in the look-ahead check, while walk-forward, combinatorial and overfitting
 * validation use the daily returns of all variants. Deflation pools Sharpes of prior trials with
 * this trial's. Pass/fail checks, a thinned equity curve and the Limitations text are packed into
 * the BacktestReport.
 */
using System.Diagnostics;
using System.Globalization;
using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// Esegue un tentativo dall'inizio alla fine e produce la relazione: una simulazione per ogni
/// combinazione della griglia, la convalida multipla, i costi raddoppiati, il confronto con il
/// semplice acquisto e la prova di sguardo nel futuro.
/// <para>
/// Non conosce il database né il filesystem: <c>BacktestDataset</c> è già in memoria e il
/// risultato è un <c>BacktestReport</c>.
/// </para>
/// </summary>
public static class TrialRunner
{
    /// <summary>La curva della relazione conta al massimo questi punti: sul grafico restano fluidi, e il report resta piccolo anche con una serie lunga.</summary>
    public const int MaxCurvePoints = 500;

    /// <summary>Le ultime operazioni della relazione, non l'intero storico.</summary>
    public const int MaxTrades = 300;

    /// <summary>
    /// Esegue il tentativo: <b>una</b> simulazione per combinazione della griglia, scelta
    /// dell'area stabile alla convalida multipla, poi costi raddoppiati e tripli, deflazione,
    /// test anti sguardo in avanti e confronto con il semplice acquisto — tutto sulla
    /// combinazione scelta.
    /// </summary>
    public static (BacktestReport Report, TrialSummary Summary) Run(Guid trialId, TrialPlan plan, string planHash, IStrategyFamily family, BacktestDataset data, PriorTrials prior, DateTimeOffset now, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Arguments are checked before any simulation starts, so a null argument fails without
        // doing any work; trialId and planHash are not checked.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(family);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(prior);

        // Times the whole trial up to building the report; the elapsed seconds are stored in the
        // report.
        var stopwatch = Stopwatch.StartNew();

        // Both ends of the plan's window are inclusive; these sessions feed only the 30-session
        // minimum and the session count in the report.
        var sessions = data.Sessions.Where(d => d >= plan.Data.From && d <= plan.Data.To).ToArray();
        if (sessions.Length < 30)
        {
            throw new InvalidOperationException($"Dati insufficienti: {sessions.Length} sedute, ne servono almeno 30.");
        }

        // An empty grid stops the trial before any engine run.
        var variants = ParameterGrid.Of(family, plan.Grid);
        if (variants.Count == 0)
        {
            throw new InvalidOperationException("Nessuna combinazione valida nella griglia dei parametri.");
        }

        // Capital and the plan's date window; the same options also drive the buy-and-hold
        // benchmark, which bypasses the pipeline.
        var options = new BacktestOptions
        {
            InitialCapital = plan.InitialCapital,
            From = plan.Data.From,
            To = plan.Data.To
        };

        // Il regime e i limiti di rischio sono del motore, non della strategia.
        var pipeline = StrategyPipeline.For(family.Id, data, options, plan.ReferenceShare);
        // runs, returns, sharpes and scores share the variant's index, so chosenIndex addresses
        // the same combination in every array.
        var runs = new BacktestRun[variants.Count];
        for (var index = 0; index < variants.Count; index++)
        {
            // Checked before each variant, so cancelling between variants throws
            // OperationCanceledException and no partial report is produced.
            cancellationToken.ThrowIfCancellationRequested();
            // Counting is 1-based, for example "variante 1 di 12" for the first of twelve
            // variants.
            progress?.Invoke($"variante {index + 1} di {variants.Count}");
            runs[index] = BacktestEngine.Run(family.Create(variants[index].Parameters), data, pipeline);
        }

        var returns = runs.Select(r => r.DailyReturns()).ToArray();
        var sharpes = returns.Select(r => Moments.Of(r).Sharpe).ToArray();
        var scores = Validation.PlateauScores(variants, sharpes);

        // The choice uses the same Sharpe array as the scores; metrics are computed once here and
        // reused for the 1× cost row.
        var chosenIndex = Validation.ChoosePlateau(variants, sharpes);
        var chosen = variants[chosenIndex];
        var run = runs[chosenIndex];
        var metrics = Metrics(run, data);

        progress?.Invoke("costi doppi e tripli, comprare e tenere");

        // Costi moltiplicati sulla combinazione scelta.
        var costs = new List<ReportCosts>();
        // Duplicates are dropped and the order is ascending, so [3, 1, 2, 2] yields rows for 1, 2
        // and 3. Multiplier 1 reuses the base run, and the other multipliers re-simulate with a
        // pipeline copy whose Costs are replaced. If 1 is absent from the plan, there is no
        // base-cost row.
        foreach (var multiplier in plan.CostMultipliers.Distinct().Order())
        {
            var atCost = multiplier == 1m
                ? run
                : BacktestEngine.Run(family.Create(chosen.Parameters), data, pipeline with { Costs = new CostModel(multiplier) });
            var atCostMetrics = multiplier == 1m ? metrics : Metrics(atCost, data);
            costs.Add(new ReportCosts(multiplier, atCost.NetResult, atCostMetrics.TotalReturn, atCostMetrics.Sharpe, atCostMetrics.MaxDrawdown, atCost.Fees));
        }

        // Comprare e tenere: una quota uguale di titoli, stesse date e stesso capitale.
        var benchmark = BacktestEngine.Run(new BuyAndHold(data.Tradable.Count()), data, options);
        var benchmarkMetrics = Metrics(benchmark, data);

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Invoke("convalide");

        // I rendimenti della combinazione scelta corrispondono alle sedute dopo la prima nella sua curva.
        var days = run.Equity.Select(p => p.Day).ToArray();

        var validation = plan.Validation;

        // Window indexes point into the return series, where return i belongs to equity day i+1.
        // Start indexes are therefore shifted by one; for example, TrainFrom 0 maps to days[1].
        // End indexes are used as they are, and every index is clamped into the days array. A null
        // result leaves the walk-forward section null.
        var walk = Validation.WalkForward(variants, returns, validation.WalkForwardWindows);
        var walkReport = walk is null ? null : new ReportWalkForward(
            walk.Windows.Select(w => new ReportWindow(
                w.Window,
                days[Math.Clamp(w.TrainFrom + 1, 0, days.Length - 1)],
                days[Math.Clamp(w.TrainTo, 0, days.Length - 1)],
                days[Math.Clamp(w.TestFrom + 1, 0, days.Length - 1)],
                days[Math.Clamp(w.TestTo, 0, days.Length - 1)],
                variants[w.Chosen].ToString(),
                w.TestReturn,
                w.TestSharpe)).ToList(),
            walk.Purge, walk.Return, walk.Sharpe);

        var combinatorial = Validation.Combinatorial(variants, returns, validation.CombinatorialGroups, validation.CombinatorialTestGroups);
        var combinatorialReport = combinatorial is null ? null : new ReportCombinatorial(
            combinatorial.Groups, combinatorial.TestGroups, combinatorial.Splits, combinatorial.Purge, combinatorial.Embargo,
            combinatorial.PathSharpes, combinatorial.MeanSharpe, combinatorial.WorstSharpe, combinatorial.PositiveShare);

        // A null result makes both the report section and the overfitting check's Passed null, and
        // a null Passed does not fail the overall verdict.
        var overfitting = Validation.Overfitting(returns, validation.OverfittingGroups);
        var overfittingReport = overfitting is null ? null : new ReportOverfitting(overfitting.Groups, overfitting.Combinations, overfitting.Variants, overfitting.Probability);

        // Deflazione: le varianti di tutti i tentativi precedenti più quelle di questo.
        var number = prior.Variants + variants.Count;
        // The trial count adds prior and current variants; for example, 40 prior plus 12 here
        // gives 52. The pooled Sharpes' standard deviation is squared to give the variance that
        // Deflated takes.
        var deflationSharpes = prior.Sharpes.Concat(sharpes).ToArray();
        var deflationMoments = Moments.Of(deflationSharpes);
        var deflated = SharpeTests.Deflated(returns[chosenIndex], number, deflationMoments.StandardDeviation * deflationMoments.StandardDeviation);

        // Il motore incrementale non deve cambiare nemmeno un ordine quando il tetto arretra.
        progress?.Invoke("test anti sguardo in avanti");
        // The factory ignores its argument and builds a fresh strategy from the chosen parameters
        // on each call.
        var lookAhead = LookAheadCheck.Run(_ => family.Create(chosen.Parameters), data, pipeline, validation.LookAheadCuts);
        // The full mismatch count is kept, but only the first five are formatted as "date: full /
        // cut".
        var lookAheadReport = new ReportLookAhead(
            lookAhead.Cutoffs,
            lookAhead.Decisions,
            lookAhead.Mismatches.Count,
            [.. lookAhead.Mismatches.Take(5).Select(m => $"{m.Day:yyyy-MM-dd}: {m.Full} / {m.Cut}")]);

        var thresholds = plan.Thresholds;
        var costsAtDouble = costs.FirstOrDefault(c => c.Multiplier == 2m);
        // If the plan has no 2× multiplier, the double-costs value is null and its Passed is
        // false, so the overall verdict fails. This differs from a missing overfitting result,
        // whose Passed stays null.
        var checks = new[]
        {
            new ReportCheck("double_costs", "Risultato netto con costi doppi", costsAtDouble?.NetResult is { } v ? (double)v : null, ">", (double)thresholds.MinNetAtDoubleCosts, "money", costsAtDouble is not null && costsAtDouble.NetResult > thresholds.MinNetAtDoubleCosts),
            new ReportCheck("deflated_sharpe", "Deflated Sharpe Ratio", deflated.Value, "≥", thresholds.MinDeflatedSharpe, "ratio", deflated.Value >= thresholds.MinDeflatedSharpe),
            new ReportCheck("overfitting", "Probabilità di sovra-adattamento (PBO)", overfitting?.Probability, "≤", thresholds.MaxOverfitting, "ratio", overfitting is null ? null : overfitting.Probability <= thresholds.MaxOverfitting),
            new ReportCheck("drawdown", "Calo massimo", metrics.MaxDrawdown, "≤", thresholds.MaxDrawdown, "percent", metrics.MaxDrawdown <= thresholds.MaxDrawdown),
            new ReportCheck("look_ahead", "Decisioni cambiate aggiungendo dati successivi", lookAhead.Mismatches.Count, "=", 0, "count", lookAhead.Passed)
        };

        // Benchmark equity keyed by day; ToDictionary throws if a day repeats.
        var benchmarkByDay = benchmark.Equity.ToDictionary(p => p.Day, p => p.Equity);

        // Thins the curve to at most about MaxCurvePoints. For example, 1,260 points give step
        // ceil(2.52) = 3, so indexes 0, 3, … 1257 are kept and the last point, 1259, is forced in,
        // for 421 points. Curves up to 500 points keep step 1. Days missing from the benchmark
        // fall back to the initial capital.
        var step = Math.Max(1, (int)Math.Ceiling(run.Equity.Count / (double)MaxCurvePoints));
        var points = run.Equity.Where((_, i) => i % step == 0 || i == run.Equity.Count - 1)
            .Select(p => new ReportPoint(p.Day, p.Equity, benchmarkByDay.GetValueOrDefault(p.Day, plan.InitialCapital))).ToList();

        // The overall verdict counts a null Passed as not failing. Each variant row recomputes
        // metrics only to get its drawdown, trades are cut to the last MaxTrades, and notes are
        // counted per reason with ordinal keys.
        var report = new BacktestReport(
            trialId,
            family.Id,
            family.Name,
            family.Version,
            planHash,
            data.Fingerprint(),
            data.Currency,
            data.PeriodsPerYear,
            sessions.Length,
            data.Instruments.Select(i => new ReportInstrument(i.Symbol, i.Spec.Venue, i.Bars.Count == 0 ? null : i.Bars[0].Day, i.Bars.Count == 0 ? null : i.Bars[^1].Day, i.Bars.Count, i.Actions.Count, i.Source)).ToArray(),
            chosen.ToString(),
            metrics,
            benchmarkMetrics,
            costs,
            variants.Select((v, i) => new ReportVariant(v.ToString(), sharpes[i], scores[i], runs[i].NetResult, Metrics(runs[i], data).MaxDrawdown, runs[i].Trades.Count(tr => tr.IsClosed), i == chosenIndex)).ToArray(),
            walkReport,
            combinatorialReport,
            overfittingReport,
            deflated,
            number,
            lookAheadReport,
            checks,
            checks.All(c => c.Passed != false),
            Limitations(plan, family, data),
            points,
            run.Trades.TakeLast(MaxTrades).ToArray(),
            run.Notes.GroupBy(n => n.Reason).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal),
            now,
            stopwatch.Elapsed.TotalSeconds);

        // Carries the Sharpe of every variant, the same values this trial added to the deflation
        // pool.
        var summary = new TrialSummary(data.Currency, chosen.ToString(), run.NetResult, metrics.TotalReturn, metrics.Sharpe, metrics.MaxDrawdown, metrics.Trades, deflated.Value, overfitting?.Probability, sharpes);

        return (report, summary);
    }

    /// <summary>
    /// Annualises with the dataset's periods per year, so every metric in one report shares that
    /// scale.
    /// </summary>
    private static BacktestMetrics Metrics(BacktestRun run, BacktestDataset data)
        => BacktestMetrics.Of(run, data.PeriodsPerYear);

    /// <summary>I limiti onesti del tentativo, scritti anche nel report.</summary>
    public static IReadOnlyList<string> Limitations(TrialPlan plan, IStrategyFamily family, BacktestDataset data)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(family);
        ArgumentNullException.ThrowIfNull(data);

        var limitations = new List<string>
        {
            "I correttivi senza una storia ricostruibile (notizie, calendario economico, trimestrali, modello) non ricevono dati e non intervengono.",
            "Le decisioni si prendono sulla chiusura e si eseguono all'apertura della seduta dopo, con lo scostamento stimato: nessun inseguimento con ordini limite.",
            "Sharpe e volatilità sono calcolati senza tasso privo di rischio."
        };

        // Base families get the live-like pipeline note; every other family gets the
        // example-strategy note instead.
        if (StrategyPipeline.IsBase(family.Id))
        {
            // The share comes from the plan, then the family default, then 1, which means the
            // whole bot.
            var share = plan.ReferenceShare ?? StrategyPipeline.DefaultShare(family.Id) ?? 1m;
            // Formatted with the Italian culture and "0.#", so 0.25 prints as 25% and 0.125 prints
            // as 12,5%.
            limitations.Add(string.Create(CultureInfo.GetCultureInfo("it-IT"), $"Limiti di rischio e regime crypto applicati come dal vivo. La strategia è il {share * 100m:0.#}% del bot: il resto conta come liquidità ferma. Ogni chiusura vale come un giorno; se scatta l'interruttore, supponiamo che tu riparta dopo sette giorni. Età dei prezzi, prezzo dell'ordine e orologio esistono solo dal vivo."));
        }
        else
        {
            limitations.Add("Strategia d'esempio: correttivi e limiti di rischio non si applicano, ogni intenzione passa così com'è.");
        }

        // Research data on binance_eur gets the currency-conversion note, other research venues
        // get the shorter note, and non-research sources get neither.
        if (plan.Data.Source == "research" && plan.Data.Venue == "binance_eur")
        {
            limitations.Add("Prezzi dello storico Binance in USDT convertiti in euro con il cambio BCE del giorno, contando un USDT come un dollaro: è un'approssimazione delle coppie in euro di OKX. Su questo storico lo spread non si può misurare: l'universo sono le monete con più scambi, passo di prezzo e quantità minima sono stime, i costi sono quelli di OKX.");
        }
        else if (plan.Data.Source == "research")
        {
            limitations.Add("Prezzi dello storico Binance in USDT: passo di prezzo e quantità minima sono stime, i costi sono quelli di OKX.");
        }

        // Flags the case when any equity instrument has no corporate actions recorded in its data.
        if (data.Instruments.Any(i => i.Spec.AssetClass == "equity" && i.Actions.Count == 0))
        {
            limitations.Add("Per alcuni titoli non risultano frazionamenti né dividendi nel periodo: se ce ne sono stati, mancano dal database.");
        }

        if (family.Id == "sma_cross")
        {
            limitations.Add("L'incrocio di medie è una strategia d'esempio per provare il laboratorio, non una delle strategie di base.");
        }

        return limitations;
    }
}
