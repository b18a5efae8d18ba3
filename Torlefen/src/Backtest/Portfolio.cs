/*
 * Immutable records describing a backtest: portfolio cash with holdings keyed by symbol, daily
 * equity points, simulated fills and round-trip trades.
 */
using Torlefen.Strategies;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// Portfolio state during a backtest run.
public sealed record PortfolioState(decimal Cash, IReadOnlyDictionary<string, Holding> Holdings)
{
    /// <summary>
    /// Builds a state with the given cash and an empty holdings dictionary.
    /// </summary>
    public static PortfolioState OnlyCash(decimal cash) => new(cash, new Dictionary<string, Holding>());
}

/// One day's equity point.
public sealed record EquityPoint(DateOnly Day, decimal Equity, decimal Cash, decimal Invested);

/// One simulated fill.
public sealed record BacktestFill(
    DateOnly Day,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal Gross,
    decimal Fee,
    string Reason);

/// A round‑trip position.
public sealed record BacktestTrade(
    string Symbol,
    DateOnly Opened,
    DateOnly? Closed,
    decimal Invested,
    decimal Result,
    decimal Fees)
{
    /// <summary>
    /// A trade stays open while Closed is null.
    /// </summary>
    public bool IsClosed => Closed is not null;
}
