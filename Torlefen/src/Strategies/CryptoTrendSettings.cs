using System;
using System.Collections.Generic;

namespace Torlefen.Strategies;

/// <summary>
/// Configuration for <see cref="CryptoTrend"/>.
/// </summary>
public sealed record CryptoTrendSettings
{
    /// <summary>
    /// Each call still receives this same default list unless init replaces it.
    /// </summary>
    public IReadOnlyList<int> Periods { get; init; } =
        [5, 10, 20, 30, 60, 90, 150, 250, 360];

    public double CoinVolatility { get; init; } = 0.15;

    public double StrategyVolatility { get; init; } = 0.20;

    public double MaxStop { get; init; } = 0.15;

    public decimal MajorCap { get; init; } = 0.35m;

    public decimal OtherCap { get; init; } = 0.20m;

    /// <summary>
    /// Membership ignores case, so "btc" counts as a major. A set supplied through init keeps its
    /// own comparer instead.
    /// </summary>
    public IReadOnlySet<string> Majors { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "BTC", "ETH" };

    public int VolatilityWindow { get; init; } = 90;

    public decimal RebalanceRelative { get; init; } = 0.20m;

    public decimal RebalanceMinimum { get; init; } = 0.005m;

    public int UniverseSize { get; init; } = 10;

    /// <summary>
    /// Minimum age in days before a coin may count toward the universe.
    /// </summary>
    public int MinAgeDays { get; init; } = 400;

    /// <summary>
    /// Minimum dollar volume a coin must clear to be eligible.
    /// </summary>
    public double MinValue { get; init; } = 250_000;

    public double MaxSpreadBp { get; init; } = 20;

    /// <summary>
    /// Window in days over which dollar volume is measured against
    /// <see cref="MinValue"/>.
    /// </summary>
    public int ValueWindow { get; init; } = 30;
}
