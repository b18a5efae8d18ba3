using Torlefen.Trading;

namespace Torlefen.Supervision;

/// <summary>
/// A protective stop that is still standing on the broker.
/// </summary>
/// <param name="AccountId">The account.</param>
/// <param name="InstrumentId">The instrument.</param>
/// <param name="Symbol">The symbol.</param>
/// <param name="Strategy">The strategy that placed it.</param>
/// <param name="ClientOrderId">The client order id.</param>
/// <param name="BrokerOrderId">The broker order id.</param>
/// <param name="Quantity">The quantity.</param>
/// <param name="StopPrice">The stop price.</param>
/// <param name="TimeInForce">The time in force.</param>
public sealed record PlacedStop(Guid AccountId,
    Guid InstrumentId,
    string Symbol,
    string Strategy,
    string ClientOrderId,
    string BrokerOrderId,
    decimal Quantity,
    decimal StopPrice,
    TimeInForce TimeInForce);
