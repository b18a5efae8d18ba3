namespace Torlefen.Backtest;


/// One parameter setting's run -- its Sharpe, its plateau score, what it cost, and whether
/// it carried the day.
public sealed record ReportVariant
(
    string  Parameters,
    double  Sharpe,
    double  PlateauScore,
    decimal NetResult,
    double  MaxDrawdown,
    int     Trades,
    bool    Chosen
);

/// The cost-aware operating point -- the multiplier that bought it and the result, return,
/// Sharpe and drawdown it left behind.
public sealed record ReportCosts
(
    decimal Multiplier,
    decimal NetResult,
    double  TotalReturn,
    double  Sharpe,
    double  MaxDrawdown,
    decimal Fees
);
