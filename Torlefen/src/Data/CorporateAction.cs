namespace Torlefen.Data;

/// <summary>
/// A corporate action for a symbol — a split, a dividend or a ticker change.
///
/// `ExDate` is the date the adjustment takes effect on: a split's, for one, is the day
/// it applies to, not the day it was announced. Prices before that date are
/// pre-adjustment.
/// </summary>
public sealed record CorporateAction(
    string Symbol,
    string Kind,      // split | dividend | stock_dividend | spinoff | change | merger | add | delete
    DateOnly ExDate,
    string Source,    // the source the action was fetched from
    string SourceKey) // the source's own key for the row

{
    /// <summary>
    /// A split or stock dividend counts as changing shares only when this is above zero; null, zero
    /// or negative leaves its prices unadjusted.
    /// </summary>
    public decimal? Ratio { get; init; }        // split and stock-dividend factor
    /// <summary>
    /// A cash dividend never sets ChangesShares, whatever amount this holds.
    /// </summary>
    public decimal? CashAmount { get; init; }   // dividend per share, in Currency
    public string? Currency { get; init; }
    public string? NewSymbol { get; init; }     // change, and the successor of a merger or spinoff

    /// <summary>True when this action alters the dollars-and-shares relationship of the
    /// price series.</summary>
    public bool ChangesShares => Kind is "split" or "stock_dividend" && Ratio is > 0;
}
