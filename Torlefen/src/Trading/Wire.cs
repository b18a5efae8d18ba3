using System.Globalization;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// The storage spelling of order enums. Stored as text on purpose: a bad value reads
/// as an unknown word instead of silently becoming another value.
/// </summary>
public static class Wire
{
    /// <summary>The storage spelling of a state.</summary>
    public static string Text(OrderStatus status) => status switch
    {
        OrderStatus.Created => "created",
        OrderStatus.Submitted => "submitted",
        OrderStatus.PartiallyFilled => "partially_filled",
        OrderStatus.Filled => "filled",
        OrderStatus.Canceled => "canceled",
        OrderStatus.Rejected => "rejected",
        OrderStatus.Expired => "expired",
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>The state a stored spelling names; an unknown word is an error.</summary>
    public static OrderStatus Status(string text) => text switch
    {
        "created" => OrderStatus.Created,
        "submitted" => OrderStatus.Submitted,
        "partially_filled" => OrderStatus.PartiallyFilled,
        "filled" => OrderStatus.Filled,
        "canceled" => OrderStatus.Canceled,
        "rejected" => OrderStatus.Rejected,
        "expired" => OrderStatus.Expired,
        _ => throw new FormatException($"Unknown order status: {text}"),
    };

    /// <summary>The storage spelling of a side.</summary>
    public static string Text(OrderSide side) => side == OrderSide.Buy ? "buy" : "sell";

    /// <summary>The side a stored spelling names; an unknown word is an error.</summary>
    public static OrderSide Side(string text) => text switch
    {
        "buy" => OrderSide.Buy,
        "sell" => OrderSide.Sell,
        _ => throw new FormatException($"Unknown order side: {text}"),
    };

    /// <summary>The storage spelling of an order kind.</summary>
    public static string Text(OrderKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The kind a stored spelling names; an unknown word is an error.</summary>
    public static OrderKind Kind(string text) =>
        Enum.Parse<OrderKind>(text, ignoreCase: true);

    /// <summary>The storage spelling of a time in force.</summary>
    public static string Text(TimeInForce tif) => tif.ToString().ToLowerInvariant();

    /// <summary>The time in force a stored spelling names; an unknown word is an error.</summary>
    public static TimeInForce Tif(string text) =>
        Enum.Parse<TimeInForce>(text, ignoreCase: true);

    /// <summary>The storage spelling of a purpose.</summary>
    public static string Text(OrderPurpose purpose) => purpose.ToString().ToLowerInvariant();

    /// <summary>The purpose a stored spelling names; an unknown word is an error.</summary>
    public static OrderPurpose Purpose(string text) =>
        Enum.Parse<OrderPurpose>(text, ignoreCase: true);

    /// <summary>A number as sent on the wire: canonical, no exponent surprises.</summary>
    public static string Number(decimal value) =>
        DbValues.Normalize(value).ToString(CultureInfo.InvariantCulture);
}
