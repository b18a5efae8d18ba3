namespace Torlefen.Backtest;

/// <summary>
/// A backtest trial request: the strategy, its data source and venue, the symbols,
/// the date range, the initial capital and an optional parameter grid.
/// </summary>
public sealed record TrialRequest(
    string Strategy,
    string Source,
    string Venue,
    IReadOnlyList<string> Symbols,
    DateOnly From,
    DateOnly To,
    decimal InitialCapital,
    IReadOnlyDictionary<string, IReadOnlyList<decimal>>? Grid = null);

/// <summary>
/// A trial request rejected before the strategy runs. <see cref="Code"/> is the
/// reason code for the rejection.
/// </summary>
public sealed class TrialRequestException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Fixed at construction and read-only; the human-readable explanation travels separately as
    /// the exception's Message.
    /// </summary>
    public string Code { get; } = code;
}
