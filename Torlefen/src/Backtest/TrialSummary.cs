namespace Torlefen.Backtest;

/// <summary>
/// The summary of a trial: the chosen variant with its net result, total return, Sharpe,
/// maximum drawdown and trade count, the deflated Sharpe and the overfitting figure where
/// they were computed, and the Sharpe of each variant.
/// </summary>
public sealed record TrialSummary(
    string Currency,
    string Chosen,
    decimal NetResult,
    double TotalReturn,
    double Sharpe,
    double MaxDrawdown,
    int Trades,
    double? DeflatedSharpe,
    double? Overfitting,
    IReadOnlyList<double> VariantSharpes);
