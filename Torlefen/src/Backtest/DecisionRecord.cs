using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// One day's decision, for inspection.
/// <see cref="Proposed"/> is what the strategy asked for on that day;
/// <see cref="Final"/> is what the backtest actually applied after its checks.
/// </summary>
public sealed record DecisionRecord(
    DateOnly Day,
    IReadOnlyList<Intent> Proposed,
    IReadOnlyList<Intent> Final);
