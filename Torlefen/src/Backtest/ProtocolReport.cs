/*
 * Turns backtest results into Italian-language Markdown reports. Markdown writes the header, the
 * verdict, the data notes, a summary table with one row per run and the values kept for live
 * monitoring, then one detailed section per run through Trial, and ends with the limitations.
 * Waiting writes only a header, a pending verdict and free lines. All text goes through T, Pct,
 * Num and Money, which format with the it-IT culture (decimal comma, dot for thousands) and put a
 * Unicode minus sign before the absolute value, so −0.034 prints as "−3,4%" with Pct.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>Формирует Markdown-отчеты о бэктестах стратегий.</summary>
public static class ProtocolReport
{
    /// <summary>
    /// Every number and date in the report uses this culture: 1234.5 formatted with "#,0.00"
    /// becomes "1.234,50".
    /// </summary>
    static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>Отчет про бэктест конкретной стратегии.</summary>
    public static string Markdown(
        ProtocolOutcome outcome, string title,
        IReadOnlyList<string> dataNotes, string command)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(dataNotes);
        var qualification = outcome.Qualification;
        // An empty Runs list throws here. The title, date, strategy version, outcome file name and
        // limitations all come from this first run only, even when there are several runs.
        var first = outcome.Runs[0].Report;
        var md = new StringBuilder();

        md.Append("# Backtest di `").Append(first.Strategy).Append("` (").Append(first.StrategyName).AppendLine(")");
        md.AppendLine();
        md.Append("**Esito: ").Append(qualification.Passed ? "superato" : "non superato").Append(".** ").AppendLine(qualification.Verdict);
        md.AppendLine();
        md.AppendLine(T($"Calcolato il {first.ComputedAt:yyyy-MM-dd} con la versione {first.StrategyVersion} della strategia. Soglie, griglia dei parametri, costi e date erano fissati prima del calcolo (SPEC 12.2) e non sono stati cambiati dopo."));
        md.AppendLine();
        // The outcome file path is built from the strategy identifier, so it matches the
        // `first.Strategy` shown in the heading.
        md.Append("Per rifarlo: `").Append(command).AppendLine("`. Il file dell'esito, letto dal bot al primo avvio, è `docs/backtests/" + first.Strategy + ".outcome.json`.");
        md.AppendLine();

        md.AppendLine("## Dati");
        md.AppendLine();
        foreach (var note in dataNotes) md.Append("- ").AppendLine(note);
        md.AppendLine();

        md.AppendLine("## Riepilogo");
        md.AppendLine();
        md.AppendLine("| Prova | Variante scelta | Rendimento annuo | Calo massimo | Netto a costi doppi | DSR | PBO | Esito |");
        md.AppendLine("|---|---|---:|---:|---:|---:|---:|---|");
        foreach (var trial in outcome.Runs)
        {
            var report = trial.Report;
            // Only a cost scenario whose multiplier is exactly 2 counts; if there is none, the
            // cell shows "—", and if there are several, the first one wins.
            var doubled = report.Costs.FirstOrDefault(c => c.Multiplier == 2m);
            // Drawdown is negated before formatting, so a figure of 0.25 prints as "−25,0%". The
            // PBO cell falls back to "—" when Overfitting is null.
            md.Append("| ").Append(trial.Name).Append(" | `").Append(report.Chosen).Append("` | ")
              .Append(Pct(report.Metrics.AnnualReturn)).Append(" | ")
              .Append(Pct(-report.Metrics.MaxDrawdown)).Append(" | ")
              .Append(doubled is null ? "—" : Money(doubled.NetResult, report.Currency)).Append(" | ")
              .Append(report.DeflatedSharpe.Value.ToString("0.000", It)).Append(" | ")
              .Append(report.Overfitting?.Probability.ToString("0.000", It) ?? "—").Append(" | ")
              .Append(report.Passed ? "superata" : "non superata").AppendLine(" |");
        }
        md.AppendLine();

        md.AppendLine("## Cosa conserva il bot");
        md.AppendLine();
        // The decimal drawdown is cast to double for Pct; a value of 0.2 prints as "−20,0%".
        md.AppendLine(T($"- Calo massimo del backtest: {Pct(-(double)qualification.MaxDrawdown)}. Dal vivo, un calo oltre 1,5 volte questo riporta la strategia indietro (SPEC 12.3)."));
        // Slippage keeps at most two decimals (12.5 → "12,5"), and the round-trip cost uses two
        // decimals (0.0031 → "0,31%").
        md.AppendLine(T($"- Scostamento di prezzo previsto: {qualification.ExpectedSlippageBp.ToString("0.##", It)} punti base; costo stimato di andata e ritorno {Pct((double)qualification.RoundTripCost, 2)}."));
        // The percentile-path line is written only when the path has at least one point.
        if (qualification.ExpectedPathP5.Count > 0)
        {
            // Indices 29 and 89 are the values on day 30 and day 90, each clamped to the last
            // element. With 60 points, "after 90" shows element 59, the same value as the final
            // figure, which is labelled with the real count.
            md.AppendLine(T($"- Percorso atteso al 5° percentile (ricampionamento a blocchi dei rendimenti giornalieri): {Pct(qualification.ExpectedPathP5[Math.Min(29, qualification.ExpectedPathP5.Count - 1)])} dopo 30 giorni, {Pct(qualification.ExpectedPathP5[Math.Min(89, qualification.ExpectedPathP5.Count - 1)])} dopo 90, {Pct(qualification.ExpectedPathP5[^1])} dopo {qualification.ExpectedPathP5.Count}. Venti sedute di fila sotto questo percorso riportano la strategia indietro."));
        }
        md.AppendLine();

        // Detailed sections follow the summary, in the same order as Runs.
        foreach (var trial in outcome.Runs) Trial(md, trial);

        md.AppendLine("## Cosa il backtest non rappresenta");
        md.AppendLine();
        foreach (var limitation in first.Limitations) md.Append("- ").AppendLine(limitation);
        return md.ToString();
    }

    /// <summary>Текст отчета стратегии, которая еще ждет решения оператора.</summary>
    public static string Waiting(string strategy, string name, Qualification qualification, IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(qualification);
        ArgumentNullException.ThrowIfNull(lines);
        var md = new StringBuilder();
        md.Append("# Backtest di `").Append(strategy).Append("` (").Append(name).AppendLine(")");
        md.AppendLine();
        md.Append("**Esito: in attesa.** ").AppendLine(qualification.Verdict);
        md.AppendLine();
        // Each line is followed by an empty line, so it becomes its own Markdown paragraph.
        foreach (var line in lines) md.AppendLine(line).AppendLine();
        return md.ToString();
    }

    /// <summary>Описывает одну сравниваемую проверку.</summary>
    static void Trial(StringBuilder b, ProtocolRun run)
    {
        var report = run.Report;
        var metrics = report.Metrics;
        var benchmark = report.Benchmark;
        var periodsPerYear = report.PeriodsPerYear;
        // periodFactor annualises per-period Sharpe values from walk-forward, combinatorial paths
        // and grid variants. With 252 periods, √252 ≈ 15.87, so 0.1 prints as "1,59".
        // metrics.Sharpe, benchmark Sharpe and cost-test Sharpe are printed as they are.
        var periodFactor = Math.Sqrt(periodsPerYear);

        b.Append("## ").AppendLine(run.Name);
        b.AppendLine();
        b.AppendLine(run.Description);
        b.AppendLine();
        // Both fingerprints are cut to their first 12 characters, and a shorter string throws.
        b.AppendLine(T($"Dal {metrics.From:dd/MM/yyyy} al {metrics.To:dd/MM/yyyy}, {report.Sessions} chiusure giornaliere, capitale iniziale {Money(metrics.InitialCapital, report.Currency)}. Variante scelta: `{report.Chosen}` (la zona della griglia dove il risultato cambia meno, non la migliore). Impronta del piano `{report.PlanHash[..12]}`, dei dati `{report.DataFingerprint[..12]}`."));
        b.AppendLine();

        b.AppendLine("| | Strategia | Comprare e tenere |").AppendLine("|---|---:|---:|");
        Row(b, "Risultato netto", Money(metrics.NetResult, report.Currency), Money(benchmark.NetResult, report.Currency));
        Row(b, "Rendimento totale", Pct(metrics.TotalReturn), Pct(benchmark.TotalReturn));
        Row(b, "Rendimento annuo", Pct(metrics.AnnualReturn), Pct(benchmark.AnnualReturn));
        Row(b, "Volatilità annua", Pct(metrics.Volatility), Pct(benchmark.Volatility));
        // Only the strategy column gets the peak → trough months; the benchmark shows just the
        // percentage.
        Row(b, "Calo massimo", Pct(-metrics.MaxDrawdown) + T($" ({metrics.DrawdownPeak:MM/yyyy} → {metrics.DrawdownLow:MM/yyyy})"), Pct(-benchmark.MaxDrawdown));
        Row(b, "Sharpe annuo", Num(metrics.Sharpe), Num(benchmark.Sharpe));
        Row(b, "Operazioni chiuse", metrics.Trades.ToString(It), benchmark.Trades.ToString(It));
        Row(b, "Operazioni in guadagno", Pct(metrics.WinRate), "—");
        // A null profit factor prints as "—".
        Row(b, "Rapporto guadagni/perdite", metrics.ProfitFactor is double pf ? Num(pf) : "—", "—");
        Row(b, "Commissioni pagate", Money(metrics.Fees, report.Currency), Money(benchmark.Fees, report.Currency));
        Row(b, "Tempo investito", Pct(metrics.Exposure), Pct(benchmark.Exposure));
        b.AppendLine();

        b.AppendLine("**Per anno**");
        b.AppendLine();
        b.AppendLine("| Anno | Strategia | Comprare e tenere |").AppendLine("|---|---:|---:|");
        // ToDictionary throws if the benchmark repeats a year. Strategy years missing from the
        // benchmark show "—", and years only in the benchmark are not listed.
        var benchmarkYears = benchmark.Years.ToDictionary(y => y.Year);
        foreach (var year in metrics.Years)
            Row(b, year.Year.ToString(CultureInfo.InvariantCulture), Pct(year.Return),
                benchmarkYears.TryGetValue(year.Year, out var other) ? Pct(other.Return) : "—");
        b.AppendLine();

        b.AppendLine("**Sensibilità ai costi** (commissioni e scostamento moltiplicati insieme)");
        b.AppendLine();
        b.AppendLine("| Costi | Risultato netto | Rendimento totale | Sharpe annuo | Calo massimo | Commissioni |");
        b.AppendLine("|---|---:|---:|---:|---:|---:|");
        foreach (var test in report.Costs)
            b.AppendLine(T($"| ×{test.Multiplier:0} | {Money(test.NetResult, report.Currency)} | {Pct(test.TotalReturn)} | {Num(test.Sharpe)} | {Pct(-test.MaxDrawdown)} | {Money(test.Fees, report.Currency)} |"));
        b.AppendLine();

        b.AppendLine("**Convalide**");
        b.AppendLine();
        // Walk-forward and combinatorial lines appear only when those results exist. Their Sharpe
        // values are scaled by periodFactor like the grid below.
        if (report.WalkForward is { } wf)
            b.AppendLine(T($"- Finestre che avanzano ({wf.Windows.Count}, con {wf.Purge} giorni di stacco): rendimento fuori campione {Pct(wf.Return)}, Sharpe annuo {Num(wf.Sharpe * periodFactor)}."));
        if (report.Combinatorial is { } combinatorial)
            b.AppendLine(T($"- K-fold purgato combinatorio ({combinatorial.Groups} gruppi, {combinatorial.TestGroups} di prova, {combinatorial.Splits} divisioni): Sharpe annuo medio dei percorsi {Num(combinatorial.MeanSharpe * periodFactor)}, peggiore {Num(combinatorial.WorstSharpe * periodFactor)}, percorsi positivi {Pct(combinatorial.PositiveShare)}."));
        b.AppendLine(T($"- Deflated Sharpe Ratio {Num(report.DeflatedSharpe.Value)}, contando {report.TrialsCounted} varianti provate in tutto."));
        // When Overfitting is null, a fixed sentence replaces the PBO figures.
        b.AppendLine(report.Overfitting is { } overfitting
            ? T($"- Probabilità di sovra-adattamento (PBO) {Num(overfitting.Probability)}, su {overfitting.Combinations} combinazioni di {overfitting.Variants} varianti.")
            : "- Probabilità di sovra-adattamento: non calcolabile con una sola variante.");
        b.AppendLine(T($"- Sguardo in avanti: {report.LookAhead.Decisions} decisioni rifatte tagliando i dati in {report.LookAhead.Cutoffs.Count} punti, {report.LookAhead.Changed} cambiate."));
        b.AppendLine();

        b.AppendLine("**Soglie**");
        b.AppendLine();
        b.AppendLine("| Controllo | Valore | Soglia | Esito |").AppendLine("|---|---:|---:|---|");
        foreach (var check in report.Checks)
        {
            // A missing value shows "—". Otherwise the unit chooses the format: "percent" uses one
            // decimal, "money" converts to decimal for the currency format, "count" has no
            // decimals, and any other unit uses three decimals.
            var value = check.Value is null ? "—" : check.Unit switch
            {
                "percent" => Pct(check.Value.Value),
                "money" => Money((decimal)check.Value.Value, report.Currency),
                "count" => check.Value.Value.ToString("0", It),
                _ => check.Value.Value.ToString("0.000", It)
            };
            // Percentage thresholds have no decimals (0.15 → "15%"). Other non-money thresholds
            // keep up to two decimals, so 1.5 prints as "1,5".
            var threshold = check.Unit == "percent"
                ? Pct(check.Threshold, 0)
                : check.Unit == "money"
                    ? Money((decimal)check.Threshold, report.Currency)
                    : check.Threshold.ToString("0.##", It);
            // Passed has three states: null means the check does not apply, and false is bolded so
            // failed checks stand out in the table.
            b.AppendLine(T($"| {check.Name} | {value} | {check.Comparison} {threshold} | {(check.Passed is null ? "non si applica" : check.Passed.Value ? "superato" : "**non superato**")} |"));
        }
        b.AppendLine();

        b.AppendLine("**Varianti della griglia**");
        b.AppendLine();
        b.AppendLine("| Parametri | Sharpe annuo | Stabilità della zona | Risultato netto | Calo massimo | Operazioni |");
        b.AppendLine("|---|---:|---:|---:|---:|---:|");
        // PlateauScore is scaled by the same periodFactor as Sharpe, so the two columns share a
        // unit. The chosen variant is marked in the parameter cell.
        foreach (var variant in report.Variants)
            b.AppendLine(T($"| `{variant.Parameters}`{(variant.Chosen ? " (scelta)" : "")} | {Num(variant.Sharpe * periodFactor)} | {Num(variant.PlateauScore * periodFactor)} | {Money(variant.NetResult, report.Currency)} | {Pct(-variant.MaxDrawdown)} | {variant.Trades} |"));

        // Делим счетчики на действия корректора и системные замечания движка.
        var corrections = report.Notes
          .Where(n => n.Key.StartsWith("adjusted:", StringComparison.Ordinal))
         .ToDictionary(n => n.Key["adjusted:".Length..], n => n.Value, StringComparer.Ordinal);
        // Correction keys lose their "adjusted:" prefix, so "adjusted:x" is listed as "x". Engine
        // keys are kept whole.
        var engine = report.Notes
          .Where(n => !n.Key.StartsWith("adjusted:", StringComparison.Ordinal))
           .ToDictionary(n => n.Key, n => n.Value, StringComparer.Ordinal);

        // Writes one titled count table. An empty dictionary gives only "Nessuno." with no
        // explanation or table. Rows are sorted by count, highest first, then by key in ordinal
        // order, so {b:3, a:3, c:5} lists c, a, b.
        void Counts(string title, string what, IReadOnlyDictionary<string, int> counts)
        {
            b.AppendLine();
            b.AppendLine(title);
            b.AppendLine();
            if (counts.Count == 0) { b.AppendLine("Nessuno."); return; }
            b.AppendLine(what);
            b.AppendLine();
            b.AppendLine("| Motivo | Volte |").AppendLine("|---|---:|");
            foreach (var (reason, count) in counts.OrderByDescending(n => n.Value).ThenBy(n => n.Key, StringComparer.Ordinal))
                b.AppendLine(T($"| `{reason}` | {count} |"));
        }
        // Corrections are written before engine notes, each under its own heading.
        Counts("**Interventi di correttivi e rischio sulla variante scelta**",
            "Quante volte, per strumento e giorno, un correttivo o una regola di rischio ha cambiato ciò che la strategia chiedeva.", corrections);
        Counts("**Note del motore di prova**",
            "Ordini non eseguiti come chiesto: sotto il minimo, residui lasciati dopo un'uscita, liquidità.", engine);
        b.AppendLine();

        b.AppendLine("**Strumenti**");
        b.AppendLine();
        b.AppendLine("| Coppia | Prima barra | Ultima barra | Barre |").AppendLine("|---|---|---|---:|");
        // First and Last are nullable, and a null date prints as an empty cell in the interpolated
        // row.
        foreach (var i in report.Instruments)
            b.AppendLine(T($"| {i.Symbol} | {i.First:yyyy-MM-dd} | {i.Last:yyyy-MM-dd} | {i.Bars} |"));
        b.AppendLine();
    }

    /// <summary>Добавляет строку таблицы отчета.</summary>
    static void Row(StringBuilder b, string label, string strategy, string benchmark)
        => b.Append("| ").Append(label).Append(" | ").Append(strategy).Append(" | ").Append(benchmark).AppendLine(" |");

    /// <summary>Форматирует процент.</summary>
    static string Pct(double fraction, int decimals = 1)
        => (fraction < 0 ? "−" : "") + Math.Abs(fraction * 100).ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), It) + "%";

    /// <summary>Формирует число отчета.</summary>
    static string Num(double value) => (value < 0 ? "−" : "") + Math.Abs(value).ToString("0.00", It);

    /// <summary>Формирует денежное значение.</summary>
    static string Money(decimal value, string currency)
        => (value < 0 ? "−" : "") + Math.Abs(value).ToString("#,0.00", It) + " " + (currency == "EUR" ? "€" : currency);

    /// <summary>Формирует строку в культуре отчета.</summary>
    static string T(FormattableString text) => text.ToString(It);
}

/// <summary>Точка кривой капитала стратегии и эталона на определенный день.</summary>
public sealed record ReportPoint(DateOnly Day, decimal Equity, decimal Benchmark);

/// <summary>Инструмент, который использовался в бэктесте и попал в отчет.</summary>
public sealed record ReportInstrument(
    string Symbol, string Venue,
    DateOnly? First, DateOnly? Last,
    int Bars, int Actions, string Source);
