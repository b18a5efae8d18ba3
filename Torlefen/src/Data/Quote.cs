namespace Torlefen.Data;

/// <summary>
/// Instantaneous bid/ask snapshot for an instrument.
/// </summary>
/// <param name="Symbol">Canonical ticker or venue pair identifier.</param>
/// <param name="Bid">Best bid price.</param>
/// <param name="Ask">Best ask price.</param>
/// <param name="At">Timestamp stamped by the feed or exchange.</param>
public sealed record Quote(
    string Symbol,
    decimal Bid,
    decimal Ask,
    DateTimeOffset At)
{
    /// <summary>
    /// Optional size at the bid.
    /// </summary>
    public decimal? BidSize { get; init; }

    /// <summary>
    /// Optional size at the ask.
    /// </summary>
    public decimal? AskSize { get; init; }

    /// <summary>
    /// Simple mid-point price between bid and ask.
    /// </summary>
    public decimal Mid => (Bid + Ask) / 2m;

    /// <summary>
    /// Fractional spread expressed in basis points of mid (approximate).
    /// </summary>
    public double? SpreadBp =>
        Bid > 0m && Ask >= Bid ? (double)((Ask - Bid) / Mid * 10_000m) : null;
}
