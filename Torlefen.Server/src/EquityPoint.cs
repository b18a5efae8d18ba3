namespace Torlefen.Server;

/// <summary>
/// One point of an equity curve as the charts draw it: the moment, its day in the user's zone,
/// the equity, the benchmark at the same moment, the money moved in or out so far and the
/// time-weighted return index. Public because <c>EquityChart</c> takes a list of them.
/// </summary>
public sealed record EquityPoint(
    DateTimeOffset At, DateOnly Day, decimal Equity, decimal? Benchmark, decimal Flows, decimal? Twr = null);
