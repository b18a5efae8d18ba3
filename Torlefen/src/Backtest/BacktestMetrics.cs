using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlefen.Backtest;

/// <summary>
/// A year of a backtest's life: the equity at its open and close.
/// </summary>
public sealed record YearResult(int Year, decimal Start, decimal End)
{
    /// <summary>The year's absolute change: End − Start.</summary>
    public decimal Result => End - Start;

    /// <summary>The year's return, as a fraction: End / Start − 1 (0 when Start is not positive).</summary>
    public double Return => Start > 0 ? (double)(End / Start) - 1 : 0;
}

/// <summary>
/// Classical strategy performance metrics. Each one answers a question:
/// <list type="bullet">
///   <item><em>Return/CAGR</em> — how much did it actually multiply?</item>
///   <item><em>Volatility and Sharpe</em> — at what risk?</item>
///   <item><em>Maximum drawdown</em> — the deepest you could have drowned along the way?</item>
///   <item><em>Win rate, profit factor, average win/loss</em> — trade quality.</item>
///   <item><em>Exposure</em> — what fraction of the equity was, on average, actually in the market?</item>
/// </list>
/// </summary>
/// <remarks>
/// <see cref="Sharpe"/> carries the standard <c>sqrt(periodsPerYear)</c> scaling and therefore
/// assumes i.i.d. returns; under autocorrelation it understates risk and overstates performance.
/// <see cref="MaxDrawdown"/> is measured on the recorded equity points only.
/// </remarks>
public sealed record BacktestMetrics(
    System.DateOnly? From, System.DateOnly? To,
    decimal InitialCapital, decimal FinalEquity,
    double TotalReturn, double AnnualReturn, double Volatility, double Sharpe, double DailySharpe,
    double MaxDrawdown, System.DateOnly? DrawdownPeak, System.DateOnly? DrawdownLow,
    int Trades, int Winners, double? ProfitFactor, decimal AverageWin, decimal AverageLoss,
    decimal Fees, double Exposure, IReadOnlyList<YearResult> Years)
{
    /// <summary>Net profit or loss.</summary>
    public decimal NetResult => FinalEquity - InitialCapital;
    /// <summary>Fraction (0–1) of trades in profit.</summary>
    public double WinRate => Trades > 0 ? (double)Winners / Trades : 0;

    /// <summary>
    /// <paramref name="periodsPerYear"/>: how many observations in a year? Daily = 252,
    /// weekly = 52 — used to scale <see cref="Sharpe"/> from the period rate to the annual rate
    /// using the standard sqrt relationship (it assumes uncorrelated returns).
    /// </summary>
    public static BacktestMetrics Of(BacktestRun run, int periodsPerYear)
    {
        ArgumentNullException.ThrowIfNull(run);
        var eq = run.Equity;
        var moments = Moments.Of(run.DailyReturns());
        double sqrt = Math.Sqrt(periodsPerYear);

        // A non-positive initial capital gives a total return of 0 instead of dividing by it.
        double total = run.InitialCapital > 0 ? (double)(run.FinalEquity / run.InitialCapital) - 1 : 0;
        double annual = 0;
        // Needs at least two points and a positive final equity. A zero or negative growth factor
        // cannot be raised to a fractional power.
        if (eq.Count > 1 && run.InitialCapital > 0 && run.FinalEquity > 0)
        {
            // Elapsed time in calendar years, with leap years averaged in. For example, 730 days
            // gives about 2.0 years, and a total of 0.21 then gives an annual rate of 1.21^(1/2) −
            // 1 = 0.10.
            double years = (eq[^1].Day.DayNumber - eq[0].Day.DayNumber) / 365.25;
            annual = years > 0 ? Math.Pow(1 + total, 1 / years) - 1 : 0;
        }

        var (dd, peak, low) = Drawdown(eq);

        var closed = run.Trades.Where(t => t.IsClosed).ToList();
        var winners = closed.Where(t => t.Result > 0).ToList();
        // Trades that broke even count as losers. They lower the win rate but add nothing to the
        // gross loss.
        var losers = closed.Where(t => t.Result <= 0).ToList();
        // Profit factor: gross profits ÷ |gross losses|. null = undefined (no losing trade or no trades).
        decimal grossWin = winners.Sum(t => t.Result), grossLoss = -losers.Sum(t => t.Result);
        double? pf = grossLoss > 0 ? (double)(grossWin / grossLoss) : null;

        // Exposure: the average share of the equity that was invested (fraction).
        double exposure = eq.Count > 0
            ? eq.Average(p => p.Equity > 0 ? (double)(p.Invested / p.Equity) : 0) : 0;

        return new BacktestMetrics(
            eq.Count > 0 ? eq[0].Day : null,
            eq.Count > 0 ? eq[^1].Day : null,
            run.InitialCapital, run.FinalEquity, total, annual,
            moments.StandardDeviation * sqrt, moments.Sharpe * sqrt, moments.Sharpe, dd, peak, low,
            closed.Count, winners.Count, pf,
            winners.Count > 0 ? grossWin / winners.Count : 0,
            losers.Count > 0 ? -grossLoss / losers.Count : 0,
            run.Fees, exposure, Yearly(run));
    }

    /// <summary>
    /// The worst peak-to-trough drop of the curve. Returns the drop and the days on which it
    /// occurred: Peak = when it was highest, Low = when it bottomed out. If Peak is <c>null</c>
    /// there was no drawdown (0).
    /// </summary>
    public static (double Drawdown, System.DateOnly? Peak, System.DateOnly? Low) Drawdown(IReadOnlyList<EquityPoint> equity)
    {
        ArgumentNullException.ThrowIfNull(equity);
        // Starting the peak at MinValue makes the first point the first peak, so the default
        // peakDay is always replaced.
        double worst = 0; System.DateOnly? at = null, low = null; decimal peak = decimal.MinValue; System.DateOnly peakDay = default;
        foreach (var p in equity)
        {
            if (p.Equity > peak) { peak = p.Equity; peakDay = p.Day; }
            // A peak that is zero or negative gives no meaningful ratio, and decimal division by
            // zero would throw.
            if (peak <= 0) continue;
            double d = (double)((peak - p.Equity) / peak);
            // The strict comparison keeps the earliest of several equally deep drawdowns.
            if (d > worst) { worst = d; at = peakDay; low = p.Day; }
        }
        return (worst, at, low);
    }

    /// <summary>
    /// Per-year breakdown of the equity: the initial capital is the opening balance of the first
    /// year, and each subsequent year starts from where the previous one ended.
    /// </summary>
    private static List<YearResult> Yearly(BacktestRun run)
    {
        var years = new List<YearResult>();
        // The first year opens at the initial capital, not at its first recorded point.
        decimal previousEnd = run.InitialCapital;

        foreach (var group in run.Equity.GroupBy(p => p.Day.Year).OrderBy(g => g.Key))
        {
            // Last() is the year's closing point only if Equity is in date order. GroupBy keeps
            // the source order within each group.
            decimal end = group.Last().Equity;

            years.Add(new YearResult(group.Key, previousEnd, end));
            previousEnd = end;
        }

        return years;
    }
}
