using Torlefen.Core;
using Torlefen.Trading;

namespace Torlefen.Supervision;

/// <summary>
/// The repair of an emergency stop, separated out so that it can be tested.
///
/// Three things happen, and they have to happen in this order:
/// first everything of ours that was still waiting is withdrawn,
/// then the fills since the stop are read, and
/// only then are the stops put back.
///
/// The second step is what decides how much each stop still has to cover: what is still
/// held keeps a stop, what has gone has already left the exchange.
/// </summary>
public static class GuardRepair
{
    /// <summary>
    /// How far past a position's next stop sequence the repair starts numbering its stops.
    /// </summary>
    public const int SequenceGap = 500;

    public static async Task<RepairOutcome> RunAsync(
        GuardState state, GuardAccount account, IBrokerAccount broker, IClock clock, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(broker);
        ArgumentNullException.ThrowIfNull(clock);

        var done = new List<string>();
        var placed = new List<PlacedStop>();
        var ok = true;

        // 1. Withdraw everything that is ours and still open, unless it is one of our stops.
        var ours = (await broker.GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false))
            .Where(o => ClientOrderIds.IsOurs(o.ClientOrderId, state.Installation)).ToList();
        // Only entries and exits are withdrawn; stops stay open so that step 3 counts them as
        // cover.
        var waiting = ours.Where(o => ClientOrderIds.Parse(o.ClientOrderId)?.Purpose is OrderPurpose.Entry or OrderPurpose.Exit)
            .Select(o => (o.ClientOrderId, o.Symbol, o.Side)).ToList();

        // What the guard has on record and the broker did not list as open: asked for one by
        // one, and withdrawn too if the broker still has it open.
        foreach (var g in account.Orders.Where(o =>
            o.Purpose is OrderPurpose.Entry or OrderPurpose.Exit
            && waiting.All(w => w.ClientOrderId != o.ClientOrderId)))
        {
            // The broker's open list can miss an order the guard knows of, so each one is asked
            // for by id and cancelled only if still open.
            var known = await broker.GetOrderAsync(g.ClientOrderId, g.Symbol, cancellationToken).ConfigureAwait(false);
            if (known is { IsOpen: true }) waiting.Add((known.ClientOrderId, known.Symbol, known.Side));
        }

        foreach (var (id, symbol, side) in waiting)
        {
            await broker.CancelOrderAsync(id, symbol, cancellationToken).ConfigureAwait(false);
            done.Add($"Ho annullato {(side == OrderSide.Buy ? "l'acquisto" : "la vendita")} di {Shown(symbol)} rimast{(side == OrderSide.Buy ? "o" : "a")} in attesa.");
        }

        // 2. What happened since, once the withdrawals are through: our fills after the state
        //    was written, and the positions the broker holds now.
        var fills = (await broker.GetFillsAsync(state.WrittenAt, cancellationToken).ConfigureAwait(false))
            .Where(f => f.ExecutedAt > state.WrittenAt && ClientOrderIds.IsOurs(f.ClientOrderId, state.Installation))
            .ToList();
        // Read only after the cancellations, so nothing withdrawn can still fill unseen.
        var positions = await broker.GetPositionsAsync(cancellationToken).ConfigureAwait(false);

        // 3. A stop per position at the level the strategy last targeted, for what is still
        //    held and not already covered by an open stop of ours. Grouped by instrument: the
        //    broker reports what it holds per symbol, so that is shared out between our
        //    strategies in turn. Only then.
        var orders = (await broker.GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false))
            .Where(o => o.IsOpen && o.Side == OrderSide.Sell &&
                        ClientOrderIds.Parse(o.ClientOrderId) is { Purpose: OrderPurpose.Stop } p &&
                        p.Installation == state.Installation)
            .ToList();

        // Positions without a stop level are skipped, so StopLevel has a value below.
        foreach (var job in account.Positions.Where(p => p.StopLevel is not null).GroupBy(p => p.Symbol, StringComparer.Ordinal))
        {
            // what the broker holds of the instrument, across its reports.
            var have = positions.Where(p => p.Symbol == job.Key).Sum(p => p.Quantity);
            foreach (var p in job.OrderBy(p => p.Strategy, StringComparer.Ordinal))
            {
                var code = ClientOrderIds.StrategyCodes.GetValueOrDefault(p.Strategy);

                // what the strategy held plus what it bought and sold since, never below zero
                // and never more than the broker still has left to share out.
                var served = Math.Min(Math.Max(0m, p.Quantity + fills
                    .Where(f => f.Symbol == p.Symbol && ClientOrderIds.Parse(f.ClientOrderId)?.Strategy == p.Strategy)
                    .Sum(f => f.Side == OrderSide.Buy ? f.Quantity : -f.Quantity)), have);
                // Strategies take their share in ordinal order, so the last ones get what is left.
                // Example: broker holds 10, A works out 7 and B 6; A gets 7, B only 3.
                have -= served;

                var rungs = orders.Where(o => o.Symbol == p.Symbol && code is not null &&
                    ClientOrderIds.Parse(o.ClientOrderId)?.Strategy == p.Strategy).Sum(o => o.Remaining);
                // Example: served 7.5, open stops 3, lot 1 gives 4; over-covered positions come
                // out negative.
                var uncovered = OrderRules.RoundDown(served - rungs, p.Lot);
                // A strategy with no code still used up its share of the holding above, but gets
                // no stop because no id can be built for it. A result of zero or below means the
                // open stops already cover the holding.
                if (uncovered <= 0 || code is null) continue;

                // past the sequences the guard has used, kept inside the range an id can hold.
                var sequence = Math.Min(p.NextStopSequence + SequenceGap, ClientOrderIds.MaxSequence - 2);
                foreach (var (quantity, tif) in Shapes(p, uncovered, account.FractionalStopsAreDayOnly))
                {
                    // Shapes gives at most two entries, so starting at MaxSequence - 2 keeps every
                    // sequence at or below MaxSequence - 1.
                    var id = ClientOrderIds.Build(state.Installation, account.Environment, p.Strategy, OrderPurpose.Stop, p.StopKey, sequence++);
                    var request = new OrderRequest(id, p.Symbol, OrderSide.Sell, OrderKind.Stop, quantity, tif) { StopPrice = p.StopLevel };
                    try
                    {
                        var made = await broker.SubmitOrderAsync(request, cancellationToken).ConfigureAwait(false);
                        placed.Add(new(account.AccountId, p.InstrumentId, p.Symbol, p.Strategy, id, made.BrokerOrderId, quantity, p.StopLevel!.Value, tif));
                        done.Add($"Ho rimesso lo stop di {Shown(p.Symbol)} a {Format.Price(p.StopLevel!.Value)} per {Format.Quantity(quantity)}.");
                    }
                    catch (OrderRejectedException e)
                    {
                        // A rejection marks the outcome as failed but does not stop the remaining
                        // shapes and positions.
                        ok = false;
                        done.Add($"{account.Name} ha rifiutato lo stop di {Shown(p.Symbol)} ({e.Code}): la posizione resta senza stop finché il motore non riparte.");
                    }
                }
            }
        }

        // Only reached when nothing was cancelled and no stop was attempted.
        if (done.Count == 0) done.Add($"Su {account.Name} non c'era nulla da annullare e ogni posizione aveva il suo stop.");
        return new RepairOutcome(done, placed, ok);
    }

    /// <summary>
    /// How an uncovered quantity goes back on the exchange. Where fractional stops can only be
    /// day orders, the whole shares rest good-till-cancelled and the fraction goes as a day
    /// order; elsewhere, and for crypto, it is a single good-till-cancelled stop.
    /// </summary>
    public static IReadOnlyList<(decimal Quantity, TimeInForce TimeInForce)> Shapes(
        GuardPosition position, decimal quantity, bool fractionalDayOnly)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Crypto, or a broker accepting fractional GTC stops, gets a single order.
        if (!fractionalDayOnly || position.IsCrypto) return [(quantity, TimeInForce.Gtc)];

        var (whole, change) = OrderRules.SplitWhole(quantity);
        var shapes = new List<(decimal, TimeInForce)>();
        // A zero quantity yields an empty list, and so no order.
        if (whole > 0) shapes.Add((whole, TimeInForce.Gtc));
        if (change > 0) shapes.Add((change, TimeInForce.Day));
        return shapes;
    }

    private static string Shown(string symbol) => DiaryText.Shown(symbol);
}
