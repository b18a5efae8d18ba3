using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>What live proposed for a symbol, set against what the backtest proposed for the same day.</summary>
public sealed record IntentComparison(
    string Symbol,
    IntentAction Live,
    IntentAction Backtest,
    decimal? LiveWeight,
    decimal? BacktestWeight,
    bool Differs);

/// <summary>
/// Sets what live proposed against what the backtest proposed for the same day,
/// symbol by symbol, and marks where the two disagree on the action or on the size.
/// </summary>
public static class OneStepComparison
{
    /// <summary>
    /// Relative difference in target weight up to which two sizes of an entry or
    /// resize still count as the same.
    /// </summary>
    public const decimal SizeTolerance = 0.10m;

    /// <summary>
    /// A missing intent or a null weight means Keep. A weight of zero or below exits a held symbol
    /// and skips an unheld one.
    /// </summary>
    public static IntentAction ActionOf(Intent? intent, bool held) =>
        intent?.TargetWeight is decimal w ? (w > 0 ? (held ? IntentAction.Resize : IntentAction.Enter) : (held ? IntentAction.Exit : IntentAction.Skip))
        : IntentAction.Keep;

    /// <summary>Compares one decision per symbol on each side. A symbol neither side cared about is left out.</summary>
    public static IReadOnlyList<IntentComparison> Compare(
        IReadOnlyList<Intent> live,
        IReadOnlyList<Intent> backtest,
        IReadOnlySet<string> held)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(backtest);
        ArgumentNullException.ThrowIfNull(held);

        // When a symbol appears more than once, the last intent wins rather than throwing.
        var byLive = live.GroupBy(i => i.Symbol).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var byBack = backtest.GroupBy(i => i.Symbol).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

        // Held symbols are always compared. Others are compared only if either side would enter
        // them.
        var symbols = new SortedSet<string>(held, StringComparer.Ordinal);
        foreach (var (s, i) in byLive.Concat(byBack))
            if (ActionOf(i, held.Contains(s)) == IntentAction.Enter) symbols.Add(s);

        var comparisons = new List<IntentComparison>();
        foreach (var symbol in symbols)
        {
            var isHeld = held.Contains(symbol);
            var liveIntent = byLive.GetValueOrDefault(symbol);
            var backIntent = byBack.GetValueOrDefault(symbol);
            var liveAction = ActionOf(liveIntent, isHeld);
            var backAction = ActionOf(backIntent, isHeld);
            // Size is judged on live's action, and only when both actions already match.
            var differs = liveAction != backAction || SizeDiffers(liveIntent?.TargetWeight, backIntent?.TargetWeight, liveAction);
            comparisons.Add(new IntentComparison(symbol, liveAction, backAction, liveIntent?.TargetWeight, backIntent?.TargetWeight, differs));
        }

        return comparisons;
    }

    /// <summary>
    /// The tolerance is relative to the larger size. For 0.20 against 0.19 the gap is 0.01, within
    /// 0.02, so the same. For 0.20 against 0.17 the gap is 0.03, so it differs.
    /// </summary>
    private static bool SizeDiffers(decimal? live, decimal? back, IntentAction action) =>
        action is IntentAction.Enter or IntentAction.Resize &&
        live is { } x && back is { } y &&
        Math.Abs(x - y) > SizeTolerance * Math.Max(Math.Abs(x), Math.Abs(y));
}
