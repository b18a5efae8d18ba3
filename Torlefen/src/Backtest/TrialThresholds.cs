namespace Torlefen.Backtest;

/// <summary>
/// The standards a trial must clear before its strategy is adopted.
/// </summary>
/// <param name="MinNetAtDoubleCosts">The floor on the net result at twice the modelled slippage and commission.</param>
/// <param name="MinDeflatedSharpe">The floor on the deflated Sharpe - above 0.5 is better than chance.</param>
/// <param name="MaxOverfitting">The ceiling on the probability of backtest overfitting; 0.5 would be no better than chance.</param>
/// <param name="MaxDrawdown">The ceiling on the drawdown.</param>
public sealed record TrialThresholds(
    decimal MinNetAtDoubleCosts,
    double MinDeflatedSharpe,
    double MaxOverfitting,
    double MaxDrawdown)
{
    /// <summary>
    /// The block's own defaults.
    /// </summary>
    public static TrialThresholds Default { get; } = new(
        MinNetAtDoubleCosts: 0m,
        MinDeflatedSharpe: 0.9,
        MaxOverfitting: 0.4,
        MaxDrawdown: 0.25);
}

/// <summary>
/// The lane's partitions.
/// </summary>
/// <param name="WalkForwardWindows">The walk-forward windows over the trial period.</param>
/// <param name="CombinatorialGroups">The combinatorial split's group count <c>G</c>.</param>
/// <param name="CombinatorialTestGroups">The groups a test set takes, giving <c>C(G,K)</c> combinations and paths.</param>
/// <param name="OverfittingGroups">The probability of backtest overfitting's group count <c>S</c>, even.</param>
/// <param name="LookAheadCuts">The bias auditor's Monte Carlo cut-point count.</param>
public sealed record TrialValidation(
    int WalkForwardWindows,
    int CombinatorialGroups,
    int CombinatorialTestGroups,
    int OverfittingGroups,
    int LookAheadCuts)
{
    /// <summary>The block's defaults - <c>C(6,2) = 15</c> paths and <c>C(16,8) = 12,870</c> combinations.</summary>
    public static TrialValidation Default { get; } = new(
        WalkForwardWindows: 4,
        CombinatorialGroups: 6,
        CombinatorialTestGroups: 2,
        OverfittingGroups: 16,
        LookAheadCuts: 6);
}
