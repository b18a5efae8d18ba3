namespace Torlefen.Brokers;

/// <summary>
/// One current funding rate for a perpetual swap.
/// </summary>
/// <param name="InstrumentId">The instrument the rate applies to.</param>
/// <param name="Rate">The rate for the funding period ahead, as a fraction: the <c>fundingRate</c>. Positive means longs pay shorts.</param>
/// <param name="FundingTime">When funding next settles at this rate.</param>
/// <param name="Interval">How often funding settles.</param>
/// <param name="At">The exchange clock when the reading was taken.</param>
public sealed record FundingRate(
    string InstrumentId,
    double Rate,
    DateTimeOffset FundingTime,
    TimeSpan Interval,
    DateTimeOffset At);
