namespace Torlefen.Trading;

/// <summary>Aggregate exposure of both worlds, input to plan-time risk evaluation,
/// with the total crypto held kept separately.</summary>
public sealed record RiskExposure(
    decimal SimulatedEquity,
    decimal SimulatedInvested,
    decimal RealEquity,
    decimal RealInvested,
    decimal Crypto)
{
    /// <summary>Equity of the given world: the real figures for "real",
    /// the simulated ones otherwise.</summary>
    public decimal Equity(string world) =>
        world == "real" ? RealEquity : SimulatedEquity;

    /// <summary>Invested amount of the given world: the real figures for "real",
    /// the simulated ones otherwise.</summary>
    public decimal Invested(string world) =>
        world == "real" ? RealInvested : SimulatedInvested;
}
