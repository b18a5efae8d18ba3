using System;
using System.Collections.Generic;

namespace Torlefen.Supervision;

/// <summary>
/// The supervision guard's world model, written by the agent each loop
/// (infrastructure.md). Portable as intent, not bookkeeping: positions carry
/// the stop intent itself rather than stop-order ids, so it replays against
/// any backplane. Whether the file is fresh is judged against
/// <see cref="WrittenAt"/>.
/// </summary>
/// <param name="WrittenAt">UTC time of the last refresh.</param>
/// <param name="Installation">The installation (instance) that wrote it — allows the supervision of several instances by several guards; a guard confirms a write comes from the one it oversees.</param>
/// <param name="Accounts">Every active account, traded and not.</param>
public sealed record GuardState(
    DateTimeOffset WrittenAt,
    string Installation,
    IReadOnlyList<GuardAccount> Accounts);

/// <param name="AccountId">Folio account id.</param>
/// <param name="Name">Folio display name.</param>
/// <param name="Broker">Adapter id — "ctrader" or "interactivebrokers".</param>
/// <param name="Environment">"live" or "demo".</param>
/// <param name="FractionalStopsAreDayOnly">A cTrader demo's non-crypto stops expire at the daily break (reports/ctrader-quirks.md); live stops hold, as do guard-issued crypto stops on the demo.</param>
/// <param name="Positions">Open positions with resting stops — the spec'd book.</param>
/// <param name="Orders">Worker-placed orders pending on the venue (limit entries and the like) — their ids are exempt from the unowned-order sweep until the reconciler places the stop.</param>
public sealed record GuardAccount(
    Guid AccountId,
    string Name,
    string Broker,
    string Environment,
    bool FractionalStopsAreDayOnly,
    IReadOnlyList<GuardPosition> Positions,
    IReadOnlyList<GuardOrder> Orders);

/// <param name="InstrumentId">Folio instrument id — stops key on this, not the symbol, so they survive broker repoints.</param>
/// <param name="Symbol">The broker's symbol, e.g. "EUR/USD" or "EURUSD" (informational in the guard's output).</param>
/// <param name="Strategy">The owning strategy.</param>
/// <param name="Quantity">Units held.</param>
/// <param name="StopLevel">The level the position's resting stop is spec'd at (the operator tightens it behind the guard), or null when the position was adopted naked and its stop must be derived.</param>
/// <param name="Lot">One lot in units — account-currency amounts (the defense target, a derived stop distance) convert through it.</param>
/// <param name="IsCrypto">Whether the instrument trades 24/7 (prop iBKRCrypto, whole day); guard-issued stops on a fractional-rule account are GTC for these.</param>
/// <param name="StopKey">The order-reference key the stop's orders carry; the tag suffix after the installation stamp.</param>
/// <param name="NextStopSequence">The next free stop sequence for this instrument, where the agent tracks it (the cTrader adaptor's unstamped normalization counter); 0 where it derives ids from the venue's order view. Advanced when an intent stop was found on the venue, so a later write cannot reuse an old id.</param>
public sealed record GuardPosition(
    Guid InstrumentId,
    string Symbol,
    string Strategy,
    decimal Quantity,
    decimal? StopLevel,
    decimal Lot,
    bool IsCrypto,
    string StopKey,
    int NextStopSequence);

/// <param name="ClientOrderId">The adaptor's client order id (IBKR) / client path (cTrader) — plainly exempt from the guard's unowned-order scan.</param>
/// <param name="InstrumentId">Folio instrument id — a worker entry's follow-on stop (reconcile-stop) keys on this when no position carries the stop level; Guid.Empty for orders placed before the guard's protocol version 2, which fall back to the symbol match.</param>
/// <param name="Symbol">The placing symbol, e.g. "EUR/USD".</param>
/// <param name="Strategy">The owning strategy.</param>
/// <param name="Purpose">The folio OrderPurpose as carried by the order's reference — a Close order (a guard stop-hit closure stamped with the guard's marker) is a pending closure and exempt from the sweep, so re-placement waits for the position to disappear, exactly as the old close-marker check did.</param>
/// <param name="Quantity">Units.</param>
///   <param name="StopPrice">The order's stop price, where the type has one (stop entries and exits — the cancel-and-replace retighten in place, so a stop still awaiting promotion is matched by stop key rather than orphaned by the membrane's block), null where it has none.</param>
public sealed record GuardOrder(
    string ClientOrderId,
    Guid InstrumentId,
    string Symbol,
    string Strategy,
    Torlefen.Trading.OrderSide Side,
    Torlefen.Trading.OrderPurpose Purpose,
    decimal Quantity,
    decimal? StopPrice);
