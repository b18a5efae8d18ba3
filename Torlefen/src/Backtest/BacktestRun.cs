namespace Torlefen.Backtest;

/// <summary>
/// Everything a backtest produced.
/// </summary>
public sealed record BacktestRun(
    string Currency,
    decimal InitialCapital,
    IReadOnlyList<EquityPoint> Equity,
    IReadOnlyList<BacktestFill> Fills,
    IReadOnlyList<BacktestTrade> Trades,
    IReadOnlyList<DecisionRecord> Decisions,
    IReadOnlyList<BacktestNote> Notes)
{
    /// <summary>Equity on the last day of the run.</summary>
    public decimal FinalEquity => Equity.Count > 0 ? Equity[^1].Equity : InitialCapital;

    /// <summary>FinalEquity - InitialCapital.</summary>
    public decimal NetResult => FinalEquity - InitialCapital;

    /// <summary>Everything paid in brokerage over the run.</summary>
    public decimal Fees => Fills.Sum(f => f.Fee);

    /// <summary>
    /// Cash the run's longs received from dividends.
    /// </summary>
    public decimal Dividends { get; init; }

    /// <summary>
    /// The value the run's delisted longs were still carried at when they were
    /// written off.
    /// </summary>
    public decimal WrittenOff { get; init; }

    /// <summary>Daily returns of the equity curve, day over day.</summary>
    public double[] DailyReturns()
    {
        // One return per adjacent pair of points; zero or one point gives an empty array, never a
        // negative length.
        var r = new double[Math.Max(Equity.Count - 1, 0)];
        for (var i = 1; i < Equity.Count; i++)
        {
            var prev = Equity[i - 1].Equity;
            // Dividing in decimal before the cast keeps precision, so 100 then 105 gives exactly
            // 0.05. A zero or negative previous equity records 0 instead of dividing by zero.
            r[i - 1] = prev > 0 ? (double)(Equity[i].Equity / prev) - 1d : 0d;
        }
        return r;
    }
}
