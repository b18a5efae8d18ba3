using System.Globalization;
using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>Decisions that differ between a full-data run and a truncated run.</summary>
public sealed record LookAheadMismatch(DateOnly Cutoff, DateOnly Day, string Full, string Cut);

public sealed record LookAheadResult(IReadOnlyList<DateOnly> Cutoffs, int Decisions, IReadOnlyList<LookAheadMismatch> Mismatches)
{
    public bool Passed => Mismatches.Count == 0;
}

/// <summary>
/// Does the strategy decide using anything it could not have known yet?
/// Run it over the whole history, then over the history cut off early. A decision
/// that depended on a future bar proposes something different once that bar
/// is gone - so the two proposals disagree. No disagreement, no peeking.
/// </summary>
public static class LookAheadCheck
{
    public static LookAheadResult Run(
        Func<BacktestDataset, IStrategy> create,
        BacktestDataset data,
        BacktestOptions? options = null,
        int cuts = 6)
    {
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(data);
        options ??= new BacktestOptions();

        // Cutoffs are taken from these sessions as index (Count-1)*k/(cuts+1), so never the first
        // or last one. With 100 sessions and 6 cuts that gives indexes 14 through 84. Few sessions
        // collapse duplicates, and an empty range yields no cutoffs.
        var sessions = data.Sessions
            .Where(d => (options.From is not { } f || d >= f) && (options.To is not { } t || d <= t))
            .ToList();

        // cutoffs spread across the run, never at the end (nothing to cut there)
        var cutoffs = Enumerable.Range(1, cuts)
            .Select(k => (int)(((long)(sessions.Count - 1)) * k / (cuts + 1)))
            .Where(i => i > 0)
            .Distinct()
            .Select(i => sessions[i])
            .ToList();

        // One full run serves every cutoff.
        var full = BacktestEngine.Run(create(data), data, options);
        var mismatches = new List<LookAheadMismatch>();
        var compared = 0;

        foreach (var cutoff in cutoffs)
        {
            var cut = data.Through(cutoff);
            // A fresh strategy per run, built from the cut data, so no state from the full run
            // leaks in.
            var truncated = BacktestEngine.Run(create(cut), cut, options);

            // decisions whose day survived the cut must agree
            var fullDays = full.Decisions.Where(d => d.Day <= cutoff).ToDictionary(d => d.Day);
            // Throws if the engine records two decisions for one day.
            var cutDays = truncated.Decisions.ToDictionary(d => d.Day);

            // A day decided in only one run is compared against "-" and counts as a mismatch.
            foreach (var day in fullDays.Keys.Union(cutDays.Keys).Order())
            {
                // Counts a day once per cutoff, so days before the first cutoff are counted
                // repeatedly.
                compared++;
                var a = fullDays.TryGetValue(day, out var fd) ? Describe(fd.Proposed) : "-";
                var b = cutDays.TryGetValue(day, out var cd) ? Describe(cd.Proposed) : "-";
                if (a != b) mismatches.Add(new LookAheadMismatch(cutoff, day, a, b));
            }
        }

        return new LookAheadResult(cutoffs, compared, mismatches);
    }

    /// <summary>
    /// G9 with the invariant culture keeps the strings independent of locale. Decimal digits beyond
    /// nine significant places are ignored.
    /// </summary>
    private static string Describe(IReadOnlyList<Intent> intents) => string.Join(" | ", intents.Select(i =>
        $"{i.Symbol} {((double?)i.TargetWeight)?.ToString("G9", CultureInfo.InvariantCulture) ?? "keep"} {((double?)i.Stop)?.ToString("G9", CultureInfo.InvariantCulture) ?? "-"} {((double?)i.StopOffset)?.ToString("G9", CultureInfo.InvariantCulture) ?? "-"}" +
        $"{(i.AtClose ? " close" : "")} {i.Reason}"));
}
