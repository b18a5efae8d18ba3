namespace Torlefen.Risk;

/// <summary>
/// A stand-alone crack scenario: every crypto position moves by Crypto,
/// every stock by Stocks, the euro by Dollar (PROJECT.md, risk reporting).
/// </summary>
public sealed record Scenario(string Label, decimal Crypto, decimal Stocks, decimal Dollar);

/// <summary>
/// The scenario-relevant part of one position — euro value and crypto membership
/// carry the euro standard (PROJECT.md, FX), with ValueAtStopEur the value under
/// its own stop, null where there is no stop.
/// </summary>
public sealed record ScenarioPosition(bool IsCrypto, decimal ValueEur, decimal? ValueAtStopEur);

/// <summary>
/// One scenario's effect: the positions on their own lines, without and with
/// their stops. Shares are fractions of the portfolio's euro value;
/// <see cref="SameWithStops"/> holds where point 2 applies — every stop sits
/// above the crack coefficient times the current value — and the headline then
/// leads, the stopped figure as its own line (PROJECT.md, risk reporting).
/// </summary>
public sealed record ScenarioResult(Scenario Scenario,
    decimal WithoutStops, decimal WithoutStopsShare,
    decimal? WithStops, bool SameWithStops);
