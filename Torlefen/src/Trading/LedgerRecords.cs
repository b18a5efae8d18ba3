namespace Torlefen.Trading;

/// An execution, in ledger terms: unsigned, in money.
///
/// The side is explicit and the amounts are the executor's own accounting:
/// no negative sign convention to guess at in a column of numbers.
///
/// <see cref="OrderId"/> and <see cref="ReferencePrice"/> are the provenance of
/// the fill: which order it came from, and the market price in the same
/// direction as that order at the moment it was placed.
/// <see cref="ReferencePrice"/> is what the implementation-shortfall report
/// measures against. It is a property of THIS fill and not of the whole order,
/// because an order is filled incrementally: a later partial fill happens at a
/// different moment, against a different market, and there is no single number
/// that describes all of them. Both default to `null` because a row written
/// before the column existed simply has no such recording, and the report says
/// so rather than charging the loss of the order to whole trades. Anything
/// which knows the order passes it so it is never forgotten by construction; a
/// new caller defaults to ignorance, not to a wrong number.
public sealed record LedgerFill(
    Guid AccountId,
    Guid InstrumentId,
    String Strategy,
    String ExecutionId,
    OrderSide Side,
    Decimal Quantity,
    Decimal Price,
    Decimal Fee,
    String FeeCurrency,
    DateTimeOffset ExecutedAt)
{
    public Guid? OrderId { get; init; }

    public Decimal? ReferencePrice { get; init; }

    public String? ExitReason { get; init; }
}

/// What recording one fill did to the position and the book.
///
/// `Recorded` is false if the execution was already in this ledger: a feed
/// replays, and replaying must not move money.
public sealed record FillOutcome(
    Boolean Recorded,
    Decimal Quantity,
    Decimal AveragePrice,
    Guid? TradeId,
    Boolean TradeClosed,
    Decimal? SlippageBp)
{
    public Guid? FillId { get; init; }
}

/// One book row: a position as it stands now.
public sealed record LedgerPosition(
    Guid AccountId,
    Guid InstrumentId,
    String Strategy,
    Decimal Quantity,
    Decimal AveragePrice,
    Decimal? LastPrice,
    Decimal? StopPrice,
    DateTimeOffset OpenedAt)
{
    /// Market value at the last price, or at cost while there is none.
    public Decimal Value => Quantity * (LastPrice ?? AveragePrice);

    /// Unrealized profit at the last observation.
    public Decimal Unrealized => Quantity * ((LastPrice ?? AveragePrice) - AveragePrice);

    /// The book is long-only: every position held is a long one.
    public PositionSide Side => PositionSide.Long;
}

/// Which way a position is held.
public enum PositionSide { Long }

/// One strategy book of one account: its cash in the account's base currency,
/// the value of what it holds, and the part of the cash that came from outside.
public sealed record LedgerEquity(
    Guid AccountId,
    String Strategy,
    String Currency,
    Decimal Cash,
    Decimal Invested,
    Decimal Flows)
{
    public Decimal Equity => Cash + Invested;
}

/// A fill or a movement the ledger cannot record as asked.
public sealed class LedgerException(String message) : Exception(message);

/// The kinds of movement in a currency balance.
public static class LedgerKinds
{
    /// <summary>
    /// IsFlow matches these with String ==, which is ordinal and case-sensitive. A stored kind must
    /// match exactly, so "Capital" would not count as a flow.
    /// </summary>
    public const String Capital = "capital";
    public const String Buy = "buy";
    public const String Sell = "sell";
    public const String Fee = "fee";
    /// <summary>
    /// Not a flow: IsFlow returns false here, so a dividend counts as recognition even though cash
    /// arrives, and it stays out of the flows set apart from trading.
    /// </summary>
    public const String Dividend = "dividend";
    public const String Residue = "residue";
    /// <summary>
    /// Adjustment is the only kind besides Capital that IsFlow treats as a flow. A new kind that
    /// moves money in or out from outside must be added to IsFlow too, or it is counted as
    /// recognition.
    /// </summary>
    public const String Adjustment = "adjustment";

    /// Compensating entry. Stored signed, unlike every other kind, because a
    /// reversal does not know what a compensating entry is: it only knows how
    /// to negate one. Reversing a reversal yields a positive entry again.
    public const String Reversal = "reversal";

    /// Whether money moved into or out of the account from outside its own
    /// trading: that is what flows are, and everything else is recognition.
    public static Boolean IsFlow(String kind) => kind == Capital || kind == Adjustment;
}
