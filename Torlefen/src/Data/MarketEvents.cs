using System.Text.Json.Serialization;

namespace Torlefen.Data;

/// <summary>
/// Base market event emitted by streaming feeds.
/// </summary>
/// <param name="Symbol">Canonical instrument identifier.</param>
/// <param name="At">Exchange or feed timestamp.</param>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(TradeEvent), "trade")]
[JsonDerivedType(typeof(QuoteEvent), "quote")]
[JsonDerivedType(typeof(BarEvent), "bar")]
public abstract record MarketEvent(string Symbol, DateTimeOffset At);

/// <summary>
/// Trade print from the exchange tape.
/// </summary>
public sealed record TradeEvent(string Symbol, DateTimeOffset At, decimal Price, decimal Size)
    : MarketEvent(Symbol, At);

/// <summary>
/// Firm quote / order book top-of-book change.
/// </summary>
public sealed record QuoteEvent(Quote Quote) : MarketEvent(Quote.Symbol, Quote.At);

/// <summary>
/// Rolled OHLC slice for downstream analysis.
/// </summary>
public sealed record BarEvent(string Symbol, Bar Bar, bool Closed) : MarketEvent(Symbol, Bar.OpensAt);
