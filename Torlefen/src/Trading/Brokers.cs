namespace Torlefen.Trading;

// What the operator asks for. Long-only, cash-account, spot (no options/futures/
// margin): these are the only order kinds a real broker (Alpaca/IBKR/Kraken) exposes. Anything
// that smuggles in derivative semantics is simply not representable here.
public sealed record OrderRequest(
    string ClientOrderId,            // idempotency key, ours, so retries never duplicate
    string Symbol,
    OrderSide Side,
    OrderKind Kind,
    decimal Quantity,
    TimeInForce TimeInForce)
{
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public bool PostOnly { get; init; }          // maker-only: rejected rather than lifted by a real broker
}

public sealed record BrokerOrder(
    string ClientOrderId,
    string BrokerOrderId,
    string Symbol,
    OrderSide Side,
    OrderKind Kind,
    decimal Quantity,
    OrderStatus Status,
    decimal FilledQuantity,
    DateTimeOffset UpdatedAt)
{
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public TimeInForce TimeInForce { get; init; }
    public decimal? AverageFillPrice { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// Clamped at zero so an overfill never gives a negative remainder: Quantity 10 with
    /// FilledQuantity 12 gives 0, with 4 gives 6.
    /// </summary>
    public decimal Remaining => Math.Max(0, Quantity - FilledQuantity);
    /// <summary>
    /// Filled, Canceled, Rejected and Expired count as closed, as does any status added later unless
    /// listed here.
    /// </summary>
    public bool IsOpen => Status is OrderStatus.Created or OrderStatus.Submitted or OrderStatus.PartiallyFilled;
}

/// <summary>
/// Fee is in FeeCurrency, so totals across fills must keep that currency.
/// </summary>
public sealed record BrokerFill(
    string ExecutionId,
    string ClientOrderId,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal Fee,
    string FeeCurrency,
    DateTimeOffset ExecutedAt);
