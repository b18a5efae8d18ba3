using System;
using System.Collections.Generic;

namespace Torlefen.Backtest;

/// <summary>
/// The data a trial's backtest needs.
/// </summary>
/// <param name="Source">The LEAN data source - <c>polygon</c> or <c>ibkr</c>.</param>
/// <param name="Venue">The primary exchange.</param>
/// <param name="Symbols">The tickers to backtest.</param>
/// <param name="From">The first day to trade.</param>
/// <param name="To">The last.</param>
public sealed record TrialData(
    string Source,
    string Venue,
    IReadOnlyList<string> Symbols,
    DateOnly From,
    DateOnly To)
{
    /// <summary>
    /// The calendar days of lookback the warmup needs before <see cref="From"/>.
    /// </summary>
    public const int WarmupDays = 450;

    /// <summary>The first day the data should open on, warmup included.</summary>
    public DateOnly HistoryStart() => From.AddDays(-WarmupDays);
}
