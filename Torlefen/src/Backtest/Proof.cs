using System.Globalization;
using System.Text;
using Torlefen.Db;
using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// The written proof of the base protocol: for crypto_trend its Markdown report and the outcome
/// file the bot reads at its first start; for the equity strategies, still without history, the
/// waiting report and outcome.
/// </summary>
public static class Proof
{
    /// <summary>The equity strategies of the base set, whose protocol waits for Alpaca's history.</summary>
    private static readonly string[] Waiting = ["equity_momentum", "equity_meanrev"];

    /// <summary>Writes the files in <paramref name="outDir"/> and returns the path of crypto_trend's report.</summary>
    public static async Task<string> SaveBaseAsync(string outDir, ProtocolOutcome outcome, Database db,
        IReadOnlyList<string> dataNotes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        Directory.CreateDirectory(outDir);
        var first = outcome.Runs[0];
        // The command that gives the same study again: the same last day.
        var command = string.Create(CultureInfo.InvariantCulture, $"torlefen backtest base --to {first.Plan.Data.To:yyyy-MM-dd}");
        var path = Path.Combine(outDir, CryptoTrendProtocol.Strategy + ".md");
        await File.WriteAllTextAsync(path, ProtocolReport.Markdown(outcome, first.Report.StrategyName, dataNotes, command), cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(outDir, CryptoTrendProtocol.Strategy + ".outcome.json"),
            BacktestOutcomes.ToJson(outcome.Qualification), cancellationToken).ConfigureAwait(false);
        foreach (var strategy in Waiting)
        {
            var qualification = EquityProtocol.Waiting(strategy);
            var name = StrategyCatalog.Find(strategy)?.Name ?? strategy;
            await File.WriteAllTextAsync(Path.Combine(outDir, strategy + ".md"),
                ProtocolReport.Waiting(strategy, name, qualification, EquityProtocol.Explanation), cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(outDir, strategy + ".outcome.json"),
                BacktestOutcomes.ToJson(qualification), cancellationToken).ConfigureAwait(false);
        }
        return path;
    }

    /// <summary>The outcome in a few lines for the terminal: the verdict, then one line per study.</summary>
    public static string ToConsole(this ProtocolOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        var it = CultureInfo.GetCultureInfo("it-IT");
        var text = new StringBuilder(outcome.Qualification.Verdict);
        foreach (var run in outcome.Runs)
        {
            var report = run.Report;
            text.AppendLine().Append(string.Create(it,
                $"- {run.Name}: variante {report.Chosen}, rendimento annuo {report.Metrics.AnnualReturn * 100:0.0}%, calo massimo {report.Metrics.MaxDrawdown * 100:0.0}%, DSR {report.DeflatedSharpe.Value:0.000}"))
                .Append(report.Overfitting is { } o ? string.Create(it, $", PBO {o.Probability:0.000}") : "")
                .Append(report.Passed ? ": superata." : ": non superata.");
        }
        return text.ToString();
    }
}
