/*
 * Runs the whole life of one account's orders against a broker, with a database as the durable
 * record and a ledger as the source of held positions. A decision enters through SubmitAsync as a
 * working execution row. Later TickAsync passes reconcile open orders, pull fills into the ledger,
 * pick each execution's next step in AdvanceAsync and send it in SendStepAsync, then re-place
 * broker stops from the ledger. Every public entry that touches orders or stops holds a single
 * semaphore, so passes, stream updates, adoptions and splits run one at a time. Order rows are
 * always written before the broker sees them, and every status change passes through MoveAsync,
 * which also logs it as an order event.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Supervision;

namespace Torlefen.Trading;

/// <summary>
/// Places, tracks and supervises every order on one account. A purchase or a sale works in steps: limits at the near
/// side of the book first, then a limit a tolerance past the reference price; a protective sale goes at the market.
/// Stops stay at the broker for the whole of a position. One manager per account.
/// </summary>
public sealed class OrderManager : IDisposable
{
    /// <summary>
    /// Admits one holder at a time. The Core methods assume the caller already holds it: they never
    /// wait on it themselves, so calling a public gated method from inside a gated one would block
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Database _db;
    private readonly IClock _clock;
    private readonly Ledger _ledger;
    private readonly IBrokerAccount _broker;
    private readonly AccountContext _account;
    private readonly string _installation;
    private readonly Func<Guid, CancellationToken, Task<Instrument>> _instruments;
    private readonly Func<string, CancellationToken, Task<Quote?>> _quotes;
    /// <summary>
    /// Built in the constructor from the clock and the count 6. TickAsync takes one permit from it
    /// per non-protective send, and a send that finds no permit simply waits for a later pass.
    /// </summary>
    private readonly SendPacer _pacer;

    /// <summary>Instruments whose last look found no price, by <see cref="HaltedAsync"/>.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, bool> _unpriced = new();

    /// <summary>The SQL of an order.</summary>
    private const string OrderSelect = "SELECT id, execution_id, instrument_id, strategy, client_order_id, side, order_type, purpose, quantity, limit_price, stop_price, status, filled_quantity, average_fill_price, reference_price, step, time_in_force, post_only, created_at, reason FROM orders";

    /// <summary>A remaining quantity at or below this counts as filled.</summary>
    private const decimal ResidueLimit = 1e-12m;

    /// <summary>Time given to each step of the method.</summary>
    public TimeSpan StepTime { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Steps priced at the near side of the book before the limit crosses it.</summary>
    public int PassiveSteps { get; init; } = 3;

    /// <summary>
    /// Restarts of a sale that still has not filled before the user is told; the sale continues either way.
    /// </summary>
    public int SellRestartsBeforeAlert { get; init; } = 5;

    /// <summary>
    /// Every dependency but the installation code is checked for null. The broker adapter must
    /// report the same environment as the account, so an order built for one environment cannot be
    /// sent through an adapter for another.
    /// </summary>
    public OrderManager(Database db, IClock clock, Ledger ledger, IBrokerAccount broker, AccountContext account,
        string installationCode, Func<Guid, CancellationToken, Task<Instrument>> instruments,
        Func<string, CancellationToken, Task<Quote?>> quotes)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _installation = installationCode;
        _instruments = instruments ?? throw new ArgumentNullException(nameof(instruments));
        _quotes = quotes ?? throw new ArgumentNullException(nameof(quotes));
        _pacer = new SendPacer(clock, 6);
        // Compared as plain strings. The manager elsewhere treats exactly "live" as the
        // environment that needs a live permit.
        if (broker.Environment != account.Environment)
        {
            throw new ArgumentException("The broker adapter is for another environment.", nameof(broker));
        }
    }

    /// <summary>A second, fresh price read that confirms a stop breach before it is acted on.</summary>
    public Func<string, CancellationToken, Task<Quote?>>? ConfirmPrice { get; init; }

    /// <summary>Whether the market of this instrument is open now; a closed market leaves a stop check unknown.</summary>
    public Func<Instrument, CancellationToken, Task<bool>>? MarketOpen { get; init; }

    /// <summary>A split of this instrument not yet settled, if any; asked when a price falls far below a stop.</summary>
    public Func<Instrument, CancellationToken, Task<CorporateAction?>>? PendingSplit { get; init; }

    /// <summary>Called after fills were recorded in a pass.</summary>
    public Func<CancellationToken, Task>? AfterFills { get; init; }

    /// <summary>Called after a step of an exit sale was sent.</summary>
    public Func<CancellationToken, Task>? AfterSale { get; init; }

    /// <summary>The last precise decision before a price and a progressive step ID are fixed.</summary>
    public Func<TradeIntent, AccountContext, CancellationToken, Task<GateResult>>? Gate { get; init; }

    /// <summary>Checked before every purchase order on a live account: name, installation and safety switches.</summary>
    public Func<TradeIntent, AccountContext, CancellationToken, Task<string?>>? LivePermit { get; init; }

    /// <summary>Price check at the last second before a purchase reaches the broker; the reason when it must not.</summary>
    public Func<decimal, Quote, string?>? PurchasePriceCheck { get; init; }

    /// <summary>The account this manager acts for.</summary>
    public AccountContext Account => _account;

    /// <summary>The broker this account trades through.</summary>
    public IBrokerAccount Broker => _broker;

    /// <summary>The pacing of sends, exposed for the dashboard.</summary>
    public SendPacer Pacer => _pacer;

    /// <summary>
    /// Records a decision as a working execution, after the prudence, live and gate checks. The order is recorded
    /// before the broker is asked about it, so a reboot cannot lose it. Returns the refusal when one of the checks says no.
    /// </summary>
    public async Task<(Guid? ExecutionId, string? Refusal)> SubmitAsync(TradeIntent intent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Zero and negative quantities are refused as data with a reason, not thrown, so a caller
        // can show the refusal.
        if (intent.Quantity <= 0m)
        {
            return (null, "zero_quantity");
        }

        // Only the lookup's side effect matters here. A strategy missing from the code table
        // throws instead of refusing, because every client order ID built later for it would
        // otherwise fail.
        _ = ClientOrderIds.StrategyCodes.TryGetValue(intent.Strategy, out var code)
            ? code
            : throw new ArgumentException($"Strategy '{intent.Strategy}' has no order code.", nameof(intent));
        // Only entries are stopped by prudent mode. Exits and protective sales still go through,
        // so an account can always reduce what it holds.
        if (intent.Purpose == OrderPurpose.Entry && await IsPrudentAsync(cancellationToken).ConfigureAwait(false))
        {
            return (null, "account_prudent");
        }

        // Protective sales skip the live permit (see LiveRefusalAsync) and also the gate below, so
        // a stop breach is never blocked by a check meant for new risk.
        var liveRefusal = await LiveRefusalAsync(intent, cancellationToken).ConfigureAwait(false);
        if (liveRefusal is not null)
        {
            return (null, liveRefusal);
        }

        // The gate may refuse or shrink the quantity, but a larger answer is ignored. Asking for
        // 10 and getting 12 back leaves 10, while getting 4 back turns the intent into 4.
        if (Gate is not null && intent.Purpose != OrderPurpose.Protective)
        {
            var decision = await Gate(intent, _account, cancellationToken).ConfigureAwait(false);
            if (decision.Refusal is not null)
            {
                return (null, decision.Refusal);
            }

            // A gate that shrinks the quantity to zero or below gets the same refusal as an empty
            // intent, without any row being written.
            if (decision.Quantity < intent.Quantity)
            {
                intent = intent with { Quantity = decision.Quantity };
                if (intent.Quantity <= 0m)
                {
                    return (null, "zero_quantity");
                }
            }
        }

        // Id and timestamp come from the injected clock, so tests with a fixed clock get
        // repeatable rows.
        var id = Ids.NewId(_clock);
        var now = _clock.UtcNow;
        // The execution starts with filled 0 and sequence 0, and no order row yet. Step -1 means
        // the next step is 0, the first passive one. With StartAggressive, step is PassiveSteps -
        // 1 (2 by default), so the first order sent is step 3, the crossing limit. The order key
        // is derived from the planned order's ID, else the decision ID, so every client order ID of
        // this execution shares it and two orders of one decision do not.
        await _db.WriteAsync(s => s.ExecuteAsync(
            """
            INSERT INTO executions (id, account_id, instrument_id, strategy, side, purpose, quantity, filled, order_key, sequence, step, stop_level, status, started_at, created_at, updated_at) VALUES (@id, @a, @i, @s, @side, @p, @q, 0, @k, 0, @step, @stop, @st, @now, @now, @now)
            """, cancellationToken,
            ("id", id), ("a", _account.AccountId), ("i", intent.InstrumentId), ("s", intent.Strategy), ("side", Wire.Text(intent.Side)),
            ("p", Wire.Text(intent.Purpose)), ("q", intent.Quantity), ("k", ClientOrderIds.Key(intent.PlannedId ?? intent.DecisionId)),
            ("step", intent.StartAggressive ? PassiveSteps - 1 : -1), ("stop", intent.StopLevel), ("st", "working"), ("now", now)),
            cancellationToken).ConfigureAwait(false);
        // The execution is only recorded here. Nothing reaches the broker until a later TickAsync
        // picks it up.
        return (id, null);
    }

    /// <summary>
    /// Submits a planned order as it is released, sized on what is held now: an exit of everything sells the whole
    /// position, any other sale no more than is held. A stop given as a distance is placed that far below the price now.
    /// Returns the execution, or the reason no order was recorded.
    /// </summary>
    public async Task<(Guid? ExecutionId, string? Outcome)> SubmitResolvedAsync(OrderContract contract, LedgerPosition? position,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(contract);
        var quantity = contract.Quantity;
        if (contract.Side == OrderSide.Sell)
        {
            var held = position?.Quantity ?? 0m;
            quantity = contract.ExitAll ? held : Math.Min(quantity, held);
            if (quantity <= 0m)
            {
                return (null, LiveReasons.NothingHeld);
            }
        }

        var stop = contract.StopLevel;
        if (stop is null && contract.Side == OrderSide.Buy && contract.StopOffset is > 0m and var offset)
        {
            var quote = await _quotes(contract.Instrument.Symbol, cancellationToken).ConfigureAwait(false);
            var level = (quote?.Mid ?? contract.Reference) - offset;
            stop = level > 0m ? OrderRules.StopPrice(level, OrderRules.TickOf(contract.Instrument.Spec, level)) : null;
        }

        return await SubmitAsync(new TradeIntent(contract.Instrument.Id, contract.Strategy, contract.Side, quantity,
            contract.Purpose, contract.DecisionId) { StopLevel = stop, PlannedId = contract.Id }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Whether trading in an instrument of this account can be suspended: shares can, crypto pairs are not.</summary>
    public bool Haltable(Guid instrumentId) => _broker.Venue == "alpaca";

    /// <summary>
    /// Whether trading in the instrument is suspended now, as the venue reports it; also notes whether it has a
    /// price yet, which <see cref="NeedsQuote"/> gives back.
    /// </summary>
    public async Task<bool> HaltedAsync(Guid instrumentId, CancellationToken cancellationToken)
    {
        var instrument = await _instruments(instrumentId, cancellationToken).ConfigureAwait(false);
        _unpriced[instrumentId] = await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false) is null;
        return !instrument.IsLive;
    }

    /// <summary>True while the last look at a suspendable instrument found no price to buy at yet.</summary>
    public bool NeedsQuote(Guid instrumentId) => _unpriced.TryGetValue(instrumentId, out var none) && none;

    /// <summary>
    /// One pass over this account: checks orders at the broker, pulls fills and sends the next step of each working
    /// execution, protective and running ones ahead of the send pace; then aligns the stops. A failing execution does
    /// not stop the others; the first failure is rethrown after the pass.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        // The gate is held for the whole pass, so stream updates and adoptions queue behind it and
        // never see a half-applied state.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Broker order states and fills are brought in before any decision, so AdvanceAsync
            // works on fresh filled quantities and never resends what already filled.
            await RefreshOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
            await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
            // Holds the first failure of the pass. Later failures are dropped, while cancellation
            // is never caught and ends the pass at once.
            Exception? failure = null;
            var plans = new List<(ExecRow Exec, int Priority)>();
            // Read in started_at, id order. AdvanceAsync may finish executions along the way, and
            // those drop out of the plan.
            var working = await WorkingAsync(cancellationToken).ConfigureAwait(false);
            foreach (var exec in working)
            {
                try
                {
                    // A null priority means the execution needs nothing sent now, because it is
                    // waiting, has finished or was just reconciled.
                    if (await AdvanceAsync(exec, cancellationToken).ConfigureAwait(false) is { } priority)
                    {
                        plans.Add((exec, priority));
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failure ??= ex;
                }
            }

            // Protective first, then orders that were already moving: a position we still hold must not wait for the send pace.
            foreach (var (exec, priority) in plans.OrderBy(p => p.Priority).ThenBy(p => p.Exec.StartedAt))
            {
                // Only priority 0, the protective sale, skips the pacer, and because of the
                // short-circuit it takes no permit either. A sale or a running order at priority 1
                // still needs a permit, so it is simply served earlier than new purchases.
                if (priority <= 0 || _pacer.TryTake())
                {
                    try
                    {
                        await SendStepAsync(exec, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        failure ??= ex;
                    }
                }
            }

            // Fills are pulled again because the sends just made may already have filled, and the
            // stops below must see the new positions.
            await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
            await AlignStopsCoreAsync(cancellationToken).ConfigureAwait(false);
            // The rethrow comes after stop alignment, so one broken execution never leaves
            // positions without stops. ExceptionDispatchInfo keeps the original stack trace.
            if (failure is not null)
            {
                ExceptionDispatchInfo.Throw(failure);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies one report from the broker's live stream. A report for an order this manager does not know is ignored.
    /// </summary>
    public async Task HandleUpdateAsync(OrderUpdate update, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reports are matched by client order ID within this account. A report for another
            // account or for other software changes nothing here.
            var known = await OrderByClientIdAsync(update.Order.ClientOrderId, cancellationToken).ConfigureAwait(false);
            if (known is not null)
            {
                await ApplyRemoteAsync(known, update.Order, "stream", cancellationToken).ConfigureAwait(false);
            }

            // Fills are pulled whenever the report carries one, even for an unknown order, because
            // SyncFillsCoreAsync itself decides which fills belong to this installation.
            if (update.Fill is not null)
            {
                await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pulls executions this broker reported after the last one this installation saw. Fills from other software on the
    /// same broker account are skipped.
    /// </summary>
    public async Task<int> SyncFillsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>This installation's identification in order IDs.</summary>
    public string InstallationCode => _installation;

    /// <summary>The instrument of an order, through the feed's lookup.</summary>
    public Task<Instrument> FindInstrumentAsync(Guid instrumentId, CancellationToken cancellationToken)
        => _instruments(instrumentId, cancellationToken);

    /// <summary>Looks at what the broker says about every order this manager believes is in the market, without waiting for the next pass.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RefreshOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
            await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Takes an open order found on the broker.</summary>
    /// <returns>True when the order is known here; one already final here is cancelled at the broker.</returns>
    public async Task<bool> AdoptOpenOrderAsync(BrokerOrder remote, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(remote);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns false for an order this account never recorded, so the caller can decide
            // what to do with foreign orders.
            if (await OrderByClientIdAsync(remote.ClientOrderId, cancellationToken).ConfigureAwait(false) is not { } mine)
            {
                return false;
            }

            // An order already closed here but still open at the broker is an order this manager
            // no longer works, so it is cancelled rather than adopted.
            if (OrderStates.IsFinal(mine.Status))
            {
                await _broker.CancelOrderAsync(remote.ClientOrderId, remote.Symbol, cancellationToken).ConfigureAwait(false);
                return true;
            }

            // A known, open order has its broker state recorded with the note "reconciliation" in
            // its event.
            await ApplyRemoteAsync(mine, remote, "reconciliation", cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Instrument IDs still being traded, for reconciliation among others.</summary>
    public Task<IReadOnlyList<Guid>> WorkingInstrumentsAsync(CancellationToken cancellationToken)
        => _db.ReadAsync(async s => (IReadOnlyList<Guid>)(await s.QueryAsync(
                "SELECT DISTINCT instrument_id FROM executions WHERE account_id = @a AND status = @w", r => r.Id("instrument_id"),
                ("a", _account.AccountId), ("w", "working")).ConfigureAwait(false)).ToList(), cancellationToken);

    /// <summary>Orders in the market: client order ID, instrument and purpose.</summary>
    public Task<IReadOnlyList<(string ClientOrderId, Guid InstrumentId, OrderPurpose Purpose)>> OpenOrdersAsync(
        CancellationToken cancellationToken)
        => _db.ReadAsync(async s => (IReadOnlyList<(string, Guid, OrderPurpose)>)(await s.QueryAsync(
            $"{OrderSelect} WHERE account_id = @a AND status IN ('submitted', 'partially_filled')",
            ReadOrder, ("a", _account.AccountId)).ConfigureAwait(false))
            .Select(o => (o.ClientOrderId, o.InstrumentId, o.Purpose)).ToList(), cancellationToken);

    /// <summary>Cancels working executions; protective sales are not cancelled. Returns the IDs of the executions it cancelled.</summary>
    public async Task<IReadOnlyList<Guid>> CancelWorkingAsync(string reason, Func<string, bool>? strategy = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var canceled = new List<Guid>();
            var working = await WorkingAsync(cancellationToken).ConfigureAwait(false);
            foreach (var exec in working)
            {
                // Protective sales survive any cancel request, so a passed stop keeps being sold.
                // The optional predicate narrows the cancel to matching strategy names.
                if (exec.Purpose == OrderPurpose.Protective || (strategy is not null && !strategy(exec.Strategy)))
                {
                    continue;
                }

                // An unknown instrument throws. The loop then stops, and executions not yet
                // reached stay working, while the finally still releases the gate.
                var instrument = await _instruments(exec.InstrumentId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Unknown instrument {exec.InstrumentId}");
                // Only the last order can be live, since every step waits for the previous order
                // to be final.
                var last = (await ExecutionOrdersAsync(exec.Id, cancellationToken).ConfigureAwait(false)).LastOrDefault();
                if (last is not null && !OrderStates.IsFinal(last.Status))
                {
                    await CancelAndReadAsync(last, instrument, reason, cancellationToken).ConfigureAwait(false);
                }

                // Cancelling can reveal a fill: read fills before the execution becomes final.
                await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
                // The execution is marked canceled even when the broker has not yet confirmed the
                // cancel of its last order. FinishAsync then re-aligns the position's stops.
                await FinishAsync(exec, "canceled", reason, instrument, cancellationToken).ConfigureAwait(false);
                canceled.Add(exec.Id);
            }

            return canceled;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null to allow the order, otherwise a refusal reason. A live account with no permit
    /// check configured refuses every non-protective order with "live_not_confirmed".
    /// </summary>
    private async Task<string?> LiveRefusalAsync(TradeIntent intent, CancellationToken cancellationToken)
    {
        if (_account.Environment != "live" || intent.Purpose == OrderPurpose.Protective)
        {
            return null;
        }

        // The permit callback's own reason is returned unchanged, and null from it allows the
        // order.
        return LivePermit is null ? "live_not_confirmed" : await LivePermit(intent, _account, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when this account no longer takes new positions.</summary>
    public Task<bool> IsPrudentAsync(CancellationToken cancellationToken)
        => _db.ReadAsync(async s => await s.FirstOrDefaultAsync(
                "SELECT mode FROM account_status WHERE account_id = @a", r => r.Text("mode"),
                ("a", _account.AccountId)).ConfigureAwait(false) == "prudent", cancellationToken);

    /// <summary>The next thing one execution needs, or null when it needs nothing now.</summary>
    /// <returns>How soon to send it: 0 for a protective sale, 1 for a sale or an order already under way, 2 for a new purchase.</returns>
    private async Task<int?> AdvanceAsync(ExecRow exec, CancellationToken cancellationToken)
    {
        // Returning a priority means "send the next step in this pass". Returning null means wait,
        // or that this call already finished or reconciled the execution.
        var instrument = await _instruments(exec.InstrumentId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Unknown instrument {exec.InstrumentId}");
        var orders = await ExecutionOrdersAsync(exec.Id, cancellationToken).ConfigureAwait(false);
        var lastOrder = orders.LastOrDefault();
        // A non-final last order means the execution is still in the market. In that case only a
        // lost send, a touched stop or an expired step can change anything.
        if (lastOrder is not null && !OrderStates.IsFinal(lastOrder.Status))
        {
            // Created means the row was written but no broker answer was stored, for example after
            // a retryable send error or a crash between record and send.
            if (lastOrder.Status == OrderStatus.Created)
            {
                // The answer to the send may have been lost: the broker is asked before the order is sent again.
                var found = await _broker.GetOrderAsync(lastOrder.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
                if (found is null)
                {
                    // The broker does not know the order, so the same row is sent again with the
                    // same client order ID. SendStepAsync sends it unchanged. Protective rows get
                    // 0, which lets them bypass the pacer.
                    return exec.Purpose != OrderPurpose.Protective ? 1 : 0;
                }

                await ApplyRemoteAsync(lastOrder, found, "found after a lost answer", cancellationToken).ConfigureAwait(false);
                return null;
            }

            // Only a purchase with a stop level is watched this way. If the bid reaches the level
            // while buying, for example bid 94.9 against stop 95, the purchase is cancelled
            // instead of buying into a position already stopped out.
            if (exec.Side == OrderSide.Buy && exec.StopLevel is { } stopLevel
                && await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false) is { } bidQuote
                && bidQuote.Bid <= stopLevel)
            {
                await CancelAndReadAsync(lastOrder, instrument, "stop level touched during the purchase", cancellationToken).ConfigureAwait(false);
                await FinishAsync(exec, "canceled", "stop_touched", instrument, cancellationToken).ConfigureAwait(false);
                return null;
            }

            // A market order is never repriced. A limit waits until its step has run for StepTime,
            // measured from step_started_at. With no step start recorded, it waits.
            if (lastOrder.Kind == OrderKind.Market
                || !(exec.StepStartedAt is { } startedAt && _clock.UtcNow - startedAt >= StepTime))
            {
                return null;
            }

            // The step is over, so the order is cancelled and reread. The cancel may reveal a
            // fill, which the re-query below picks up.
            await CancelAndReadAsync(lastOrder, instrument, "step time over", cancellationToken).ConfigureAwait(false);
            orders = await ExecutionOrdersAsync(exec.Id, cancellationToken).ConfigureAwait(false);
            // Moving on while the cancel is pending could leave two orders of one execution in the
            // market at once.
            if (orders.LastOrDefault() is not { } latest || !OrderStates.IsFinal(latest.Status))
            {
                // The cancel is not confirmed yet: the next pass looks again.
                return null;
            }
        }

        // Collects the run of rejections at the end of the order list, newest first, leaving out
        // the two post-only codes, which are normal outcomes of a passive step. One non-rejected
        // order ends the run.
        var refusals = orders.AsEnumerable().Reverse()
            .TakeWhile(o => o.Status == OrderStatus.Rejected && o.Reason is not ("okx_51006" or "post_only_would_take")).ToList();
        // Only sales pause after rejections, because a rejected purchase is finished in SendAsync
        // instead. With two rejections in a row, the next send waits two minutes after the newest
        // one (see RefusalPause).
        if (exec.Side == OrderSide.Sell && refusals.Count > 0
            && _clock.UtcNow - refusals[0].CreatedAt < RefusalPause(refusals.Count))
        {
            return null;
        }

        // Filled is summed over every order of the execution. Remaining is what still has to
        // trade, so a step never re-buys or re-sells a quantity already done.
        var filled = orders.Sum(o => o.Filled);
        var remaining = exec.Quantity - filled;
        if (exec.Side == OrderSide.Sell)
        {
            // A sale never sells more than the ledger holds.
            var held = (await _ledger.PositionAsync(_account.AccountId, exec.InstrumentId, exec.Strategy, cancellationToken).ConfigureAwait(false))?.Quantity ?? 0m;
            remaining = Math.Min(remaining, held);
        }

        var quote = await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // Without a quote the stored reference is used, and without either the price is 0, which
        // turns off the minimum-size test below.
        var price = quote?.Mid ?? exec.Reference.GetValueOrDefault();
        // Rounding here only tests whether the rest is still tradable. It always rounds as a
        // market order, whatever kind the next step will use.
        var rounded = OrderRules.Round(instrument.Spec, exec.Side, OrderKind.Market, remaining, price, null, null);
        // The execution is done when the rest is at most ResidueLimit, or when the broker's
        // minimums make it untradable at a known price. In the second case the leftover is a
        // residue (see WriteOffResidueAsync).
        if (remaining <= ResidueLimit
            || (price > 0m && rounded.Rejection is "below_min_size" or "below_min_notional" or "zero_quantity"))
        {
            await FinishAsync(exec, "done", remaining <= ResidueLimit ? "filled" : "rest_below_minimum", instrument, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // Steps count from 0, so with PassiveSteps 3 a purchase gets steps 0, 1 and 2 at the near
        // side and step 3 as the crossing limit. Asking for step 4 ends it as not filled.
        var step = exec.Step + 1;
        // Sales have no step limit and keep going past the crossing step until they fill.
        if (exec.Purpose != OrderPurpose.Protective && step > PassiveSteps && exec.Side == OrderSide.Buy)
        {
            await FinishAsync(exec, "canceled", "not_filled", instrument, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // Without a quote no price can be set. A purchase that never sent an order is dropped,
        // while a sale or a purchase already under way waits for a later pass.
        if (quote is null)
        {
            // Sequence 0 means no order was ever sent for this execution.
            if (exec.Side == OrderSide.Buy && exec.Sequence == 0)
            {
                await FinishAsync(exec, "canceled", "no_price", instrument, cancellationToken).ConfigureAwait(false);
            }

            return null;
        }

        // The first order of a sale may only go out once the position's broker stops are
        // cancelled, so the sale and a stop cannot both sell the same shares. If a stop is still
        // open, the sale waits for a later pass.
        if (exec.Side == OrderSide.Sell && exec.Sequence == 0 && !await ClearStopsCoreAsync(exec.InstrumentId, exec.Strategy, instrument, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // A broker that blocks opposite sides needs every stop on the symbol cleared before a first purchase.
        if (exec.Side == OrderSide.Buy && exec.Sequence == 0 && _broker.Capabilities.OppositeSideBlocked
            && !await ClearSymbolStopsCoreAsync(exec.InstrumentId, instrument, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // Protective gives 0. A sale, or any execution that already sent a step (Step of 0 or
        // more), gives 1. A purchase not yet started gives 2. TickAsync sends in this order and
        // only 0 bypasses the pacer.
        return exec.Purpose == OrderPurpose.Protective ? 0 : exec.Side == OrderSide.Sell || exec.Step >= 0
                        ? 1
                        : 2;
    }

    /// <summary>Works out the next step from a fresh quote, records the order with the execution's new state, then sends it.</summary>
    private async Task SendStepAsync(ExecRow exec, CancellationToken cancellationToken)
    {
        // Called only for plans from AdvanceAsync in the same pass, so the instrument lookup has
        // just succeeded there.
        var instrument = await _instruments(exec.InstrumentId, cancellationToken).ConfigureAwait(false)!;
        var orders = await ExecutionOrdersAsync(exec.Id, cancellationToken).ConfigureAwait(false);
        // The highest step is last, because execution orders are read ordered by step and then
        // creation time.
        var last = orders.LastOrDefault();
        // An order recorded but not yet sent goes out as it is.
        if (last is not null && last.Status == OrderStatus.Created)
        {
            // The row keeps its client order ID, so a broker that did get the first send sees the
            // same ID again.
            await SendAsync(exec, last, instrument!, cancellationToken).ConfigureAwait(false);
            return;
        }

        var quote = await _quotes(instrument!.Symbol, cancellationToken).ConfigureAwait(false);
        if (quote is null)
        {
            return;
        }

        // The reference stays fixed at the first step's mid for the whole execution, and the
        // tolerance at the instrument's base tolerance, unless stored values already exist.
        var step = exec.Step + 1;
        // A stored reference from an earlier step wins. The fresh mid is used only when none is
        // stored yet.
        var reference = exec.Reference ?? quote.Mid;
        var tolerance = exec.Tolerance ?? BaseTolerance(instrument);
        // With PassiveSteps 3, sale steps 4 and later reprice on every restart. At mid 50 and base
        // tolerance 0.003, the limit becomes 50 × (1 − 0.006) = 49.70.
        if (exec.Side == OrderSide.Sell && step > PassiveSteps)
        {
            // Past the passive steps, a sale prices on the fresh mid with twice the base tolerance.
            reference = quote.Mid;
            tolerance = BaseTolerance(instrument) * 2m;
        }

        var filled = orders.Sum(o => o.Filled);
        var remaining = exec.Quantity - filled;
        if (exec.Side == OrderSide.Sell)
        {
            var held = (await _ledger.PositionAsync(_account.AccountId, exec.InstrumentId, exec.Strategy, cancellationToken).ConfigureAwait(false))?.Quantity ?? 0m;
            remaining = Math.Min(remaining, held);
        }

        // Limit stays null only for the market order of a protective sale.
        decimal? limit = null;
        var postOnly = false;
        // The one venue named here gets day orders. Every other venue gets orders that rest until
        // cancelled.
        var tif = instrument.Venue == "alpaca" ? TimeInForce.Day : TimeInForce.Gtc;
        OrderKind kind;
        // A protective sale always goes at the market, so it never reaches the step-based limits
        // below.
        if (exec.Purpose == OrderPurpose.Protective)
        {
            kind = OrderKind.Market;
        }
        else if (step < PassiveSteps)
        {
            // Passive steps rest at the near side of the book, the bid for a purchase and the ask
            // for a sale, and are post-only where the broker supports it.
            kind = OrderKind.Limit;
            limit = exec.Side == OrderSide.Buy ? quote.Bid : quote.Ask;
            postOnly = _broker.Capabilities.PostOnly;
        }
        else
        {
            // The crossing step pays up to the tolerance from the reference price.
            kind = OrderKind.Limit;
            // With reference 100 and tolerance 0.003, a purchase is limited at 100.30 and a sale
            // at 99.70.
            limit = exec.Side == OrderSide.Buy ? reference * (1m + tolerance) : reference * (1m - tolerance);
        }

        // Rounding fits the quantity to the instrument's lots and the limit to its ticks. The
        // rounded values are what get recorded and sent.
        var rounded = OrderRules.Round(instrument.Spec, exec.Side, kind, remaining, quote.Mid, limit, null);
        // An order the broker's rules would refuse is not sent. A purchase is canceled and a sale
        // is done, and either way the rule's rejection becomes the reason.
        if (!rounded.IsValid)
        {
            await FinishAsync(exec, exec.Side == OrderSide.Buy ? "canceled" : "done", rounded.Rejection!, instrument, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The live permit is asked again at every step, since switches may change while an
        // execution works. The decision ID is empty because this intent is rebuilt from the
        // execution row.
        var liveRefusal = await LiveRefusalAsync(new TradeIntent(exec.InstrumentId, exec.Strategy, exec.Side, remaining, exec.Purpose, Guid.Empty), cancellationToken)
            .ConfigureAwait(false);
        if (liveRefusal is not null)
        {
            await FinishAsync(exec, "canceled", liveRefusal, instrument, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only purchases with a limit price are checked. A non-null answer from the callback stops
        // the step.
        if (exec.Side == OrderSide.Buy && rounded.LimitPrice is { } priceAtSend
            && PurchasePriceCheck?.Invoke(priceAtSend, quote) is { } priceRefusal)
        {
            // The refusal is recorded as the execution's reason.
            await FinishAsync(exec, "canceled", priceRefusal, instrument, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Each sent order takes the next sequence, so the client order ID changes from step to
        // step but keeps the execution's key.
        var sequence = exec.Sequence + 1;
        // Because the ID comes from stored key and sequence, a resend after a crash rebuilds no
        // new ID. It reuses the Created row instead.
        var clientId = ClientOrderIds.Build(_installation, _account.Environment, exec.Strategy, exec.Purpose,
            exec.Key, sequence);
        var now = _clock.UtcNow;
        var row = new OrderRow(Ids.NewId(_clock), exec.Id, exec.InstrumentId, exec.Strategy, clientId, exec.Side, kind,
            exec.Purpose, rounded.Quantity, rounded.LimitPrice, null, OrderStatus.Created, 0m, null, reference, step,
            tif, postOnly, now);
        // The order row and the execution's new step state are written in one database call before
        // the broker is contacted. A crash after this leaves a Created row, which AdvanceAsync
        // checks at the broker before sending again.
        await _db.WriteAsync(async s =>
        {
            await InsertOrderAsync(s, row, cancellationToken).ConfigureAwait(false);
            await s.ExecuteAsync(
                "UPDATE executions SET sequence = @q, step = @step, reference_price = @r, tolerance = @t, step_started_at = @now, updated_at = @now WHERE id = @id",
                cancellationToken,
                ("q", sequence), ("step", step), ("r", reference), ("t", tolerance), ("now", now), ("id", exec.Id)).ConfigureAwait(false);
            // The user is told once, when a sale reaches step PassiveSteps + 1 +
            // SellRestartsBeforeAlert (3 + 1 + 5 = 9 with the defaults) and has not been alerted
            // before. The sale keeps running afterwards.
            if (exec.Side == OrderSide.Sell && step == PassiveSteps + 1 + SellRestartsBeforeAlert
                && exec.AlertedAt is null)
            {
                await s.ExecuteAsync("UPDATE executions SET alerted_at = @now WHERE id = @id", cancellationToken,
                    ("now", now), ("id", exec.Id)).ConfigureAwait(false);
                await Diary.NotifyAsync(s, _clock, "sell_not_filled",
                    $"Non riesco a vendere {instrument.Symbol} da cinque minuti su {_account.Name}: continuo a provare ogni minuto con un prezzo aggiornato.", cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
        // Sending after the write keeps the database ahead of the broker. Any broker answer
        // updates a row that already exists.
        await SendAsync(exec, row, instrument, cancellationToken).ConfigureAwait(false);
        // Called only for exit sales, after the send, whatever the broker answered.
        if (exec.Side == OrderSide.Sell && exec.Purpose == OrderPurpose.Exit && AfterSale is not null)
        {
            await AfterSale(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Sends one order already recorded, and stores what the broker says.</summary>
    private async Task SendAsync(ExecRow exec, OrderRow row, Instrument instrument,
        CancellationToken cancellationToken)
    {
        // The request carries the recorded, rounded values, never freshly computed ones.
        var request = new OrderRequest(row.ClientOrderId, instrument.Symbol, row.Side, row.Kind, row.Quantity,
            row.TimeInForce)
        {
            LimitPrice = row.Limit,
            StopPrice = row.Stop,
            PostOnly = row.PostOnly
        };
        // Only rejections and retryable broker errors are handled here. Any other exception
        // reaches TickAsync, which records it as the pass failure.
        try
        {
            var remote = await _broker.SubmitOrderAsync(request, cancellationToken).ConfigureAwait(false);
            await _db.WriteAsync(s => s.ExecuteAsync("UPDATE orders SET broker_order_id = @b, submitted_at = @now WHERE id = @id", cancellationToken,
                ("b", remote.BrokerOrderId), ("now", _clock.UtcNow), ("id", row.Id)), cancellationToken).ConfigureAwait(false);
            await ApplyRemoteAsync(row, remote, "sent", cancellationToken).ConfigureAwait(false);
        }
        catch (OrderRejectedException ex)
        {
            // A rejection is recorded as the order's final state, with the broker's code as its
            // reason.
            await MoveAsync(row, OrderStatus.Rejected, 0m, null, ex.Code, cancellationToken).ConfigureAwait(false);
            await _db.WriteAsync(s => Diary.WriteAsync(s, _clock, "Ordini", "order_rejected",
                $"{_account.Name} ha rifiutato un ordine su {instrument.Symbol} ({ex.Code}).",
                new { row.ClientOrderId, ex.Code }, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // A post-only refusal only moves the purchase on to its next step.
            if (exec.Side == OrderSide.Buy && ex.Code is not ("okx_51006" or "post_only_would_take"))
            {
                // A rejected purchase ends. A rejected sale stays working, and AdvanceAsync spaces
                // its next attempt with RefusalPause.
                await FinishAsync(exec, "canceled", "rejected_" + ex.Code, instrument, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (BrokerException ex) when (ex.Retryable)
        {
            // The answer did not arrive: the row stays ahead of the broker and the next pass looks instead of sending twice.
            await _db.WriteAsync(s => s.ExecuteAsync("UPDATE orders SET reason = @r, updated_at = @now WHERE id = @id", cancellationToken,
                ("r", "send_unconfirmed"), ("now", _clock.UtcNow), ("id", row.Id)), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Asks the broker to cancel one order and stores the answer; a cancel may land after a fill.</summary>
    private async Task CancelAndReadAsync(OrderRow row, Instrument instrument, string why, CancellationToken cancellationToken)
    {
        // The answer of the cancel itself is not used. The broker is read afterwards, because the
        // order may have filled before the cancel landed.
        await _broker.CancelOrderAsync(row.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // When the broker no longer returns the order, the row keeps its state, and the caller
        // sees that it is still not final.
        var remote = await _broker.GetOrderAsync(row.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
        if (remote is not null)
        {
            await ApplyRemoteAsync(row, remote, why, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks an execution final with a status of "done" or "canceled" and a reason code, then
    /// tidies the position. It sets the stop level in the ledger after a purchase, writes off an
    /// unsellable residue after a sale, and re-aligns the broker stops.
    /// </summary>
    private async Task FinishAsync(ExecRow exec, string status, string reason, Instrument instrument, CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;
        await _db.WriteAsync(s => s.ExecuteAsync(
            "UPDATE executions SET status = @s, reason = @r, finished_at = @now, updated_at = @now WHERE id = @id", cancellationToken,
            ("s", status), ("r", reason), ("now", now), ("id", exec.Id)), cancellationToken).ConfigureAwait(false);
        // The stop level is set only when the ledger holds a position afterwards. A purchase that
        // bought nothing leaves no stop to set.
        if (exec.Side == OrderSide.Buy && exec.StopLevel is { } level
            && (await _ledger.PositionAsync(_account.AccountId, exec.InstrumentId, exec.Strategy, cancellationToken).ConfigureAwait(false)) is not null)
        {
            // A purchase that left a position sets its stop in the ledger.
            await _ledger.SetStopAsync(_account.AccountId, exec.InstrumentId, exec.Strategy, level,
                cancellationToken).ConfigureAwait(false);
        }

        // Only exit and protective sales write off residue.
        if (exec.Side == OrderSide.Sell && exec.Purpose is OrderPurpose.Exit or OrderPurpose.Protective)
        {
            // A sale may leave a residue the broker cannot sell; it is written off.
            await WriteOffResidueAsync(exec.InstrumentId, exec.Strategy, instrument, cancellationToken).ConfigureAwait(false);
        }

        // The broker's stops follow the position as it now stands.
        await AlignPositionAsync(exec.InstrumentId, exec.Strategy, instrument, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes off a position left below the broker's tradable minimum after a sale, at the bid or the last known price.</summary>
    private async Task WriteOffResidueAsync(Guid instrumentId, string strategy, Instrument instrument, CancellationToken cancellationToken)
    {
        // Nothing is written off when the ledger holds nothing, or holds a negative quantity.
        var position = await _ledger.PositionAsync(_account.AccountId, instrumentId, strategy, cancellationToken).ConfigureAwait(false);
        if (position is null || position.Quantity <= 0m)
        {
            return;
        }

        var quote = await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // The bid is used first, then the position's last price, then its average price.
        var mark = quote?.Bid ?? position.LastPrice ?? position.AveragePrice;
        // OrderRules decides unsellability from the spec, the quantity and this mark. A quantity
        // that can still be sold is left for a later sale.
        if (!OrderRules.IsUnsellable(instrument.Spec, position.Quantity, mark))
        {
            return;
        }

        // The ledger removes the residue at the mark, with reason "below_minimum".
        await _ledger.WriteOffResidueAsync(_account.AccountId, instrumentId, strategy, mark, "below_minimum",
            cancellationToken).ConfigureAwait(false);
        // Stops of a position that no longer exists in the ledger must not stay at the broker.
        await CancelStopsOfAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false);
        await _db.WriteAsync(s => Diary.WriteAsync(s, _clock, "Ordini", "residue_written_off",
            $"Su {_account.Name} restano {Format.Quantity(position.Quantity)} {instrument.Symbol}, sotto il minimo vendibile: li tolgo dal registro al valore di mercato e li mostro a parte.",
            null, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pulls executions this broker reported after the last one this installation saw.</summary>
    private async Task<int> SyncFillsCoreAsync(CancellationToken cancellationToken)
    {
        // The broker is asked from ten minutes before the newest fill whose execution ID does not
        // match the prefix pattern in the query. Before any such fill exists, it is asked from ten
        // minutes before the account's first order, or before now when there are no orders.
        var since = await _db.ReadAsync(async s =>
        {
            var executed = await s.QueryAsync(
                "SELECT executed_at FROM fills WHERE account_id = @a AND execution_id NOT LIKE 'ANU%'", r => r.Moment("executed_at"),
                ("a", _account.AccountId)).ConfigureAwait(false);
            // MinValue marks "no fill yet" and is never used as a start time itself.
            var last = executed.DefaultIfEmpty(DateTimeOffset.MinValue).Max();
            var first = (await s.QueryAsync("SELECT created_at FROM orders WHERE account_id = @a", r => r.Moment("created_at"),
                ("a", _account.AccountId)).ConfigureAwait(false)).DefaultIfEmpty(_clock.UtcNow).Min();
            // The ten-minute overlap re-fetches recent fills on purpose. The ledger's Recorded
            // flag below keeps a re-fetched fill from being booked or announced twice.
            return last == DateTimeOffset.MinValue ? first.AddMinutes(-10) : last.AddMinutes(-10);
        }, cancellationToken).ConfigureAwait(false);
        // Fills come back for the whole broker account, which may include other software's orders.
        var fills = await _broker.GetFillsAsync(since, cancellationToken).ConfigureAwait(false);
        var recorded = 0;
        // Fills are booked oldest first, so positions build up in the order the broker executed
        // them.
        foreach (var fill in fills.OrderBy(f => f.ExecutedAt))
        {
            // Fills of other software on the same broker account are not booked here.
            if (!ClientOrderIds.IsOurs(fill.ClientOrderId, _installation))
            {
                continue;
            }

            // A fill whose client ID looks like ours but matches no order of this account is
            // skipped.
            var row = await OrderByClientIdAsync(fill.ClientOrderId, cancellationToken).ConfigureAwait(false);
            if (row is null)
            {
                continue;
            }

            FillOutcome outcome;
            try
            {
                // A stop fill carries the stop price as its reference and every other fill the
                // order's reference price, so slippage is measured against the price the order
                // aimed for. Stop and protective fills are tagged "stop", all others "exit".
                outcome = await _ledger.RecordFillAsync(new LedgerFill(_account.AccountId, row.InstrumentId, row.Strategy,
                    fill.ExecutionId, fill.Side, fill.Quantity, fill.Price, fill.Fee, fill.FeeCurrency, fill.ExecutedAt)
                {
                    OrderId = row.Id, ReferencePrice = row.Purpose == OrderPurpose.Stop ? row.Stop : row.Reference,
                    ExitReason = row.Purpose is OrderPurpose.Stop or OrderPurpose.Protective ? "stop" : "exit"
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (LedgerException ex)
            {
                // A fill the ledger refuses does not stop the others. It is reported to the user
                // and left for reconciliation.
                await _db.WriteAsync(s => Diary.NotifyAsync(s, _clock, "ledger_refused_fill",
                    $"Un'esecuzione su {_account.Name} non torna con il mio registro: la controllo nella riconciliazione. ({ex.Message})",
                    cancellationToken), cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Not recorded means the ledger already had it or declined it. Either way there is no
            // diary entry, notification or count.
            if (!outcome.Recorded)
            {
                continue;
            }

            // The count drives AfterFills and the return value.
            recorded++;
            var instrument = await _instruments(row.InstrumentId, cancellationToken).ConfigureAwait(false);
            await _db.WriteAsync(async s =>
            {
                ClosedTrade? closed = null;
                // Closed-trade details are only read when the ledger reports the trade closed and
                // gives its ID.
                if (outcome.TradeClosed && outcome.TradeId is { } tradeId)
                {
                    var info = await s.FirstOrDefaultAsync(
                        "SELECT realized, opened_at, closed_at FROM trades WHERE id = @id",
                        r => (Realized: r.Money("realized"), Opened: r.Moment("opened_at"), Closed: r.MomentOrNull("closed_at")),
                        ("id", tradeId)).ConfigureAwait(false);
                    if (info.Closed is { } closedAt)
                    {
                        // Holding days are the difference of UTC calendar days. Opened on one day
                        // and closed two calendar days later gives 2, and the same day gives 0.
                        closed = new ClosedTrade(info.Realized, DateOnly.FromDateTime(closedAt.UtcDateTime).DayNumber - DateOnly.FromDateTime(info.Opened.UtcDateTime).DayNumber);
                    }
                }

                // Only a sale from a stop or protective order carries the stop reason text.
                var reasonCode = fill.Side == OrderSide.Sell
                                 && row.Purpose is OrderPurpose.Stop or OrderPurpose.Protective
                                     ? ReasonCatalog.Text("stop") : null;
                var text = DiaryText.Fill(fill.Side, fill.Quantity, instrument?.Symbol ?? "?",
                    instrument?.IsCrypto ?? false, fill.Price, _account.Currency, reasonCode, closed);
                await Diary.WriteAsync(s, _clock, "Ordini", "fill", text, new
                {
                    fill.ExecutionId, row.ClientOrderId, outcome.SlippageBp, outcome.TradeId, Account = _account.Name
                }, cancellationToken).ConfigureAwait(false);
                await Torlefen.Notifications.NotificationSender.EnqueueAsync(s, _clock, "fill",
                    _account.Name + ": " + text, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Only fills of broker stop orders with a positive quantity from the ledger start a
            // protective market sale for that quantity.
            if (row.Purpose == OrderPurpose.Stop && outcome.Quantity > 0m && instrument is not null)
            {
                // A stop that filled in part leaves shares to sell at the market.
                await ProtectiveSaleAsync(row.InstrumentId, row.Strategy, outcome.Quantity,
                    "stop_partly_triggered", cancellationToken).ConfigureAwait(false);
            }
        }

        // Runs at most once per sync, and only when something was booked.
        if (recorded > 0 && AfterFills is not null)
        {
            await AfterFills(cancellationToken).ConfigureAwait(false);
        }

        return recorded;
    }

    /// <summary>
    /// Asks the broker about every order recorded as submitted or partially filled and applies the
    /// answer. Created rows are left to AdvanceAsync and alignment, which handle lost sends.
    /// </summary>
    private async Task RefreshOpenOrdersAsync(CancellationToken cancellationToken)
    {
        // Stop orders are included too, since they are recorded with the same statuses.
        var open = await _db.ReadAsync(s => s.QueryAsync(
            $"{OrderSelect} WHERE account_id = @a AND status IN ('submitted', 'partially_filled')", ReadOrder,
            ("a", _account.AccountId)), cancellationToken).ConfigureAwait(false);
        foreach (var row in open)
        {
            if (await _instruments(row.InstrumentId, cancellationToken).ConfigureAwait(false) is not { } instrument)
            {
                continue;
            }

            var remote = await _broker.GetOrderAsync(row.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
            if (remote is null)
            {
                // A working order the broker does not know after two hours is marked gone rather than left alive forever.
                if (_clock.UtcNow - row.CreatedAt > TimeSpan.FromHours(2))
                {
                    // Past two hours an unknown order is closed as canceled, keeping its filled
                    // quantity and average price. Before then it is left alone, in case the broker
                    // is still catching up.
                    await MoveAsync(row, OrderStatus.Canceled, row.Filled, row.AveragePrice, "unknown_to_broker", cancellationToken)
                        .ConfigureAwait(false);
                }

                continue;
            }

            await ApplyRemoteAsync(row, remote, "query", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Records what the broker says about an order, one legal state move at a time.</summary>
    private async Task ApplyRemoteAsync(OrderRow row, BrokerOrder remote, string note, CancellationToken cancellationToken)
    {
        // The broker's status is taken as is. MoveAsync decides whether the move is legal.
        var status = remote.Status;
        if (row.Status == OrderStatus.Created && status is OrderStatus.PartiallyFilled or OrderStatus.Filled
            or OrderStatus.Canceled or OrderStatus.Expired)
        {
            // The broker has the order: it is recorded as submitted before the rest.
            await MoveAsync(row, OrderStatus.Submitted, 0m, null, note, cancellationToken).ConfigureAwait(false);
            row = row with { Status = OrderStatus.Submitted };
        }

        // Only an unchanged status with an unchanged filled quantity skips the write. A new
        // partial fill under the same status is still recorded.
        if (status == row.Status && remote.FilledQuantity == row.Filled)
        {
            return;
        }

        // The broker's own reason wins over the caller's note.
        await MoveAsync(row, status, remote.FilledQuantity, remote.AverageFillPrice, remote.Reason ?? note, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The single path by which an order's status changes, and it always writes an event row
    /// alongside. A move that OrderStates does not allow is dropped silently. A same-status move
    /// always passes, so fill updates are never lost.
    /// </summary>
    private async Task MoveAsync(OrderRow row, OrderStatus to, decimal filled, decimal? average, string? note,
        CancellationToken cancellationToken)
    {
        // For example, a late report cannot move a final order back to Submitted.
        if (to != row.Status && !OrderStates.CanMove(row.Status, to))
        {
            return;
        }

        // The filled quantity never goes down. A stale report of 2 after 5 was recorded keeps 5.
        filled = Math.Max(filled, row.Filled);
        var now = _clock.UtcNow;
        await _db.WriteAsync(async s =>
        {
            await s.ExecuteAsync(
                "UPDATE orders SET status = @st, filled_quantity = @f, average_fill_price = @p, reason = @r, updated_at = @now, closed_at = @c WHERE id = @id",
                cancellationToken,
                ("st", Wire.Text(to)), ("f", filled), ("p", average ?? row.AveragePrice), ("r", note), ("now", now),
                ("c", OrderStates.IsFinal(to) ? (object)now : null), ("id", row.Id)).ConfigureAwait(false);
            // Each move adds an order_events row with from and to states, so an order's history
            // can be traced.
            await s.ExecuteAsync(
                "INSERT INTO order_events (id, order_id, from_status, to_status, filled_quantity, note, occurred_at, created_at) VALUES (@id, @o, @f, @t, @q, @n, @now, @now)",
                cancellationToken,
                ("id", Ids.NewId(_clock)), ("o", row.Id), ("f", Wire.Text(row.Status)), ("t", Wire.Text(to)),
                ("q", filled), ("n", note), ("now", now)).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the step tolerance as a fraction: 0.003 for anything that is not crypto, 0.005 for
    /// the three base currencies listed, 0.008 for other crypto.
    /// </summary>
    private static decimal BaseTolerance(Instrument instrument)
    {
        if (!instrument.IsCrypto)
        {
            return 0.003m;
        }

        // Without a base currency in the spec, it is read from the symbol before its first '-' or
        // '/'. "SOL-USD" gives "SOL" and so 0.005, while "XRP/EUR" gives "XRP" and so 0.008.
        var baseCurrency = instrument.Spec.BaseCurrency ?? instrument.Symbol.Split('-', '/')[0];
        return baseCurrency is "BTC" or "ETH" or "SOL" ? 0.005m : 0.008m;
    }

    /// <summary>Between a rejection and the next send of the same execution: a pause that grows with each rejection.</summary>
    internal static TimeSpan RefusalPause(int refusals)
        => TimeSpan.FromMinutes(Math.Min(15, 1 << Math.Clamp(refusals - 1, 0, 4)));

    /// <summary>
    /// Disposes only the semaphore, so no gated method can be used afterwards.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>Builds the account state the guard reads: positions with their stops, and active orders.</summary>
    /// <returns>The account snapshot.</returns>
    public async Task<GuardAccount> GuardAccountAsync(CancellationToken cancellationToken)
    {
        // Reads without the gate. Positions with nothing held, or whose instrument is unknown, are
        // left out.
        var positions = new List<GuardPosition>();
        foreach (var position in await _ledger.PositionsAsync(_account.AccountId, cancellationToken).ConfigureAwait(false))
        {
            // The instrument is resolved first, because its spec gives the tick and lot.
            if (position.Quantity <= 0m || await _instruments(position.InstrumentId, cancellationToken).ConfigureAwait(false) is not { } instrument)
            {
                continue;
            }

            // The stop level is rounded with the instrument's tick, as AlignPositionAsync does, so
            // the guard compares the same level the broker would get.
            var level = position.StopPrice is { } stop ? OrderRules.StopPrice(stop, OrderRules.TickOf(instrument.Spec, stop)) : (decimal?)null;
            var key = ClientOrderIds.Key(StopKey(position.InstrumentId, position.Strategy));
            // The guard receives the key and next free sequence, so a stop it places uses the same
            // ID scheme as this manager and can be adopted later.
            var sequence = await NextStopSequenceAsync(position.InstrumentId, position.Strategy, key, cancellationToken).ConfigureAwait(false);
            positions.Add(new GuardPosition(position.InstrumentId, instrument.Symbol, position.Strategy, position.Quantity,
                level, OrderRules.LotOf(instrument.Spec), instrument.IsCrypto, key, sequence));
        }

        var orders = new List<GuardOrder>();
        // Created orders count here as active, unlike in RefreshOpenOrdersAsync, since a lost send
        // may still be at the broker.
        var active = await _db.ReadAsync(s => s.QueryAsync(
            $"{OrderSelect} WHERE account_id = @a AND status IN ('created', 'submitted', 'partially_filled')", ReadOrder,
            ("a", _account.AccountId)), cancellationToken).ConfigureAwait(false);
        foreach (var row in active)
        {
            // An unknown instrument gives an empty symbol rather than dropping the order.
            var symbol = (await _instruments(row.InstrumentId, cancellationToken).ConfigureAwait(false))?.Symbol ?? "";
            orders.Add(new GuardOrder(row.ClientOrderId, row.InstrumentId, symbol, row.Strategy, row.Side, row.Purpose,
                row.Quantity, row.Stop));
        }

        // FractionalStopsAreDayOnly tells the guard that fractional stops expire with the day.
        return new GuardAccount(_account.AccountId, _account.Name, _account.Broker, _account.Environment,
            _broker.Capabilities.FractionalStopsAreDayOnly, positions, orders);
    }

    /// <summary>Takes a stop the supervision placed, so it is supervised and not placed again.</summary>
    public async Task<bool> AdoptStopAsync(PlacedStop placed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placed);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A client ID already recorded is not adopted twice, and false tells the caller so.
            if (await OrderByClientIdAsync(placed.ClientOrderId, cancellationToken).ConfigureAwait(false) is not null)
            {
                return false;
            }

            // The row is built as a stop sale with no execution and no limit. The stop price also
            // serves as its reference.
            var row = new OrderRow(Ids.NewId(_clock), null, placed.InstrumentId, placed.Strategy, placed.ClientOrderId,
                OrderSide.Sell, OrderKind.Stop, OrderPurpose.Stop, placed.Quantity, null, placed.StopPrice,
                OrderStatus.Created, 0m, null, placed.StopPrice, null, placed.TimeInForce, false, _clock.UtcNow);
            await _db.WriteAsync(async s =>
            {
                await InsertOrderAsync(s, row, cancellationToken).ConfigureAwait(false);
                await s.ExecuteAsync(
                    "UPDATE orders SET broker_order_id = @b, submitted_at = @now, reason = 'placed by the guard' WHERE id = @id",
                    cancellationToken,
                    ("b", placed.BrokerOrderId), ("now", _clock.UtcNow), ("id", row.Id)).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Without a broker answer the row stays Created. AlignPositionAsync later asks the
            // broker again before it would send the stop.
            var remote = await _broker.GetOrderAsync(placed.ClientOrderId, placed.Symbol, cancellationToken).ConfigureAwait(false);
            if (remote is not null)
            {
                // The stop may already have filled: its state and fills are read at once.
                await ApplyRemoteAsync(row, remote, "placed by the guard", cancellationToken).ConfigureAwait(false);
                await SyncFillsCoreAsync(cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The stops that should be at the broker for a held quantity of one instrument.</summary>
    public IReadOnlyList<(decimal Quantity, TimeInForce TimeInForce)> DesiredStops(Instrument instrument, decimal held)
    {
        // The held quantity is first rounded down to the instrument's lot, so a stop never sells
        // more than the broker can take.
        ArgumentNullException.ThrowIfNull(instrument);
        // A holding smaller than one lot rounds to 0, so no stop is wanted.
        var total = OrderRules.RoundDown(held, OrderRules.LotOf(instrument.Spec));
        if (total <= 0m)
        {
            return [];
        }

        // Crypto, and brokers whose fractional stops are not day-only, get one stop for the whole
        // holding that rests until cancelled.
        if (!_broker.Capabilities.FractionalStopsAreDayOnly || instrument.IsCrypto)
        {
            return [(total, TimeInForce.Gtc)];
        }

        // Fractional stops only live for the day: the whole shares rest until canceled, the fraction for the day.
        var (whole, fraction) = OrderRules.SplitWhole(total);
        // At most two stops result. If the rounded total is whole, only the GTC stop is placed,
        // and if it is below one share, only the Day stop.
        var orders = new List<(decimal, TimeInForce)>();
        if (whole > 0m)
        {
            orders.Add((whole, TimeInForce.Gtc));
        }

        if (fraction > 0m)
        {
            orders.Add((fraction, TimeInForce.Day));
        }

        return orders;
    }

    /// <summary>Brings every stop the broker holds in line with the ledger.</summary>
    public async Task AlignStopsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AlignStopsCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Checks whether an instrument's bid is at or below a stop level, confirmed on a second price read.</summary>
    /// <returns>Clear when the bid is above the level; Breached when it is not and the market is open; Wait after a
    /// split was settled; Unknown without a usable price or with the market closed.</returns>
    public Task<StopCheck> CheckStopAsync(Instrument instrument, decimal level, CancellationToken cancellationToken)
        => CheckStopAsync(instrument, level, false, cancellationToken);

    /// <summary>The stop check; gateHeld tells whether the caller already holds the gate.</summary>
    private async Task<StopCheck> CheckStopAsync(Instrument instrument, decimal level, bool gateHeld, CancellationToken cancellationToken)
    {
        // Returns one of four answers; only Breached leads callers to sell.
        ArgumentNullException.ThrowIfNull(instrument);
        var quote = await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // A quote older than 60 seconds by the manager's clock, or with a bid of zero or less,
        // never decides a stop.
        if (quote is null || _clock.UtcNow - quote.At > TimeSpan.FromSeconds(60) || quote.Bid <= 0m)
        {
            return StopCheck.Unknown;
        }

        // The level is breached at equality: a bid of exactly the level is not Clear.
        if (quote.Bid > level)
        {
            return StopCheck.Clear;
        }

        // Without a confirming source the first quote is reused, so the second read confirms
        // nothing.
        var confirmed = ConfirmPrice is null ? quote : await ConfirmPrice(instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // A failed or empty confirming read leaves the state unknown rather than clear.
        if (confirmed is null || confirmed.Bid <= 0m)
        {
            return StopCheck.Unknown;
        }

        if (confirmed.Bid > level)
        {
            return StopCheck.Clear;
        }

        // A fall far below the stop may be a split not yet settled.
        if (confirmed.Bid < level * 0.7m && PendingSplit is not null
            && await PendingSplit(instrument, cancellationToken).ConfigureAwait(false) is { } split)
        {
            await (gateHeld ? ApplySplitCoreAsync(instrument, split, cancellationToken) : ApplySplitAsync(instrument, split, cancellationToken)).ConfigureAwait(false);
            return StopCheck.Wait;
        }

        // A closed market is an unknown state, not a trigger.
        return MarketOpen is not null && !await MarketOpen(instrument, cancellationToken).ConfigureAwait(false) ? StopCheck.Unknown : StopCheck.Breached;
    }

    /// <summary>Settles a stock split in the ledger and at the broker's stops.</summary>
    public async Task ApplySplitAsync(Instrument instrument, CorporateAction split, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ApplySplitCoreAsync(instrument, split, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The split settlement, already inside the gate.</summary>
    private async Task ApplySplitCoreAsync(Instrument instrument, CorporateAction split, CancellationToken cancellationToken)
    {
        // Actions that leave share counts unchanged do nothing.
        if (!split.ChangesShares)
        {
            return;
        }

        // The ex-date is taken as midnight UTC of that day.
        var exDate = new DateTimeOffset(split.ExDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        // The ratio must be present for a share-changing action. The ledger's returned quantity
        // decides whether anything was converted.
        var seeded = await _ledger.ApplySplitAsync(_account.AccountId, instrument.Id, split.SourceKey, split.Ratio!.Value,
            exDate, cancellationToken).ConfigureAwait(false);
        // Nothing converted (null or zero or less) means no position of this account was affected,
        // or it was already settled, so stops stay as they are.
        if (seeded is not > 0m)
        {
            return;
        }

        // Only the paper broker models positions at the broker; a real one already shows the converted account.
        if (_broker is PaperBroker paper)
        {
            await paper.ApplySplitAsync(instrument.Symbol, split.Ratio!.Value, seeded.Value,
                exDate, cancellationToken).ConfigureAwait(false);
        }

        // Stops of every strategy holding the instrument are cancelled. Their levels and
        // quantities belong to the old share count, and the next alignment places new ones from
        // the ledger.
        foreach (var position in (await _ledger.PositionsAsync(_account.AccountId, cancellationToken).ConfigureAwait(false))
            .Where(p => p.InstrumentId == instrument.Id))
        {
            await CancelStopsOfAsync(instrument.Id, position.Strategy, instrument, cancellationToken).ConfigureAwait(false);
        }

        await _db.WriteAsync(s => Diary.WriteAsync(s, _clock, "Ordini", "split_applied",
            $"Frazionamento di {instrument.Symbol} ({Format.Quantity(split.Ratio!.Value)} per 1): ho aggiornato quantità, prezzi medi e stop.", null,
            cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the positions plus every pair that still has an open stop order, so stops left behind
    /// by a closed position are also cancelled.
    /// </summary>
    private async Task AlignStopsCoreAsync(CancellationToken cancellationToken)
    {
        var positions = await _ledger.PositionsAsync(_account.AccountId, cancellationToken).ConfigureAwait(false);
        var stopped = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT DISTINCT instrument_id, strategy FROM orders WHERE account_id = @a AND purpose = 'stop' AND status IN ('created', 'submitted', 'partially_filled')",
            r => (InstrumentId: r.Id("instrument_id"), Strategy: r.Text("strategy")), ("a", _account.AccountId)), cancellationToken).ConfigureAwait(false);
        // Union removes duplicates, so each pair is aligned once.
        var pairs = positions.Select(p => (p.InstrumentId, p.Strategy)).Union(stopped).ToList();
        foreach (var (instrumentId, strategy) in pairs)
        {
            if (await _instruments(instrumentId, cancellationToken).ConfigureAwait(false) is not { } instrument)
            {
                continue;
            }

            await AlignPositionAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Makes the broker's stops for one position match the ledger: stops of a closed or stopless
    /// position are cancelled, a passed level becomes a market sale, and a mismatch in level or
    /// sizes replaces every stop.
    /// </summary>
    private async Task AlignPositionAsync(Guid instrumentId, string strategy, Instrument instrument, CancellationToken cancellationToken)
    {
        // Pending executions of this position hold the shares; alignment moves the stops only once they have finished.
        var soldElsewhere = "SELECT COUNT(*) FROM executions WHERE account_id = @a AND instrument_id = @i AND status = @w AND (strategy = @s" +
            (_broker.Capabilities.OppositeSideBlocked ? " OR side = @buy)" : ")");
        // On a broker that blocks opposite sides, any working purchase of the instrument also
        // holds off alignment, whatever its strategy.
        var outbound = await _db.ReadAsync(s => s.CountAsync(soldElsewhere, ("a", _account.AccountId),
            ("i", instrumentId), ("s", strategy), ("w", "working"), ("buy", Wire.Text(OrderSide.Buy)))
            , cancellationToken).ConfigureAwait(false);
        // Any working execution of the pair holds off alignment, so a new stop never competes with
        // a sale or a purchase in progress. FinishAsync aligns again when the execution ends.
        if (outbound > 0)
        {
            return;
        }

        // The position's state is read once and used for the comparison and any stops placed
        // below.
        var position = await _ledger.PositionAsync(_account.AccountId, instrumentId, strategy, cancellationToken).ConfigureAwait(false);
        var existing = await OpenStopsAsync(instrumentId, strategy, cancellationToken).ConfigureAwait(false);
        // A stop the broker accepted after a lost answer is adopted whole, not replaced.
        foreach (var unconfirmed in existing.Where(o => o.Status == OrderStatus.Created).ToList())
        {
            if (await _broker.GetOrderAsync(unconfirmed.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false) is not { } remote)
            {
                await SendStopAsync(unconfirmed, instrument, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await ApplyRemoteAsync(unconfirmed, remote, "found after a lost answer", cancellationToken).ConfigureAwait(false);
            }
        }

        // Reread because the loop above may have sent, adopted or closed stops.
        existing = await OpenStopsAsync(instrumentId, strategy, cancellationToken).ConfigureAwait(false);
        // No position, nothing held, or no stop price in the ledger means no stop should be at the
        // broker.
        if (position is null || position.Quantity <= 0m || position.StopPrice is not { } stopPrice)
        {
            await CancelStopsOfAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The ledger level is rounded to the instrument's tick before it is compared with the
        // stops already placed.
        var level = OrderRules.StopPrice(stopPrice, OrderRules.TickOf(instrument.Spec, stopPrice));
        // Desired sizes come from the held quantity, split by DesiredStops into whole and
        // fractional parts where the broker needs it.
        var desired = DesiredStops(instrument, position.Quantity);
        // Each open stop counts with what is left of it, so a stop partly filled for 2 of 10
        // compares as 8.
        var wanted = existing.Select(o => (o.Quantity - o.Filled, o.TimeInForce)).OrderBy(x => x.Item1).ToList();
        // Nothing changes when every open stop is at the level and the remaining sizes with their
        // time in force match the desired ones as sets. With no stops and nothing desired, this is
        // also true.
        if (existing.All(o => o.Stop == level) && wanted.SequenceEqual(desired.OrderBy(x => x.Quantity)))
        {
            return;
        }

        // A level the price has already passed is sold at the market instead of being placed again.
        switch (await CheckStopAsync(instrument, position.StopPrice!.Value, true, cancellationToken).ConfigureAwait(false))
        {
            // The sale goes out only once the old stops are cancelled. If one is still open,
            // nothing is sold in this pass.
            case StopCheck.Breached:
                if (await ClearStopsCoreAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false))
                {
                    await ProtectiveSaleAsync(instrumentId, strategy, position.Quantity,
                        "stop_already_passed", cancellationToken).ConfigureAwait(false);
                }

                return;
            case StopCheck.Wait:
                return;  // a split was settled; the next pass looks again
        }

        // The old stops go before the new ones are placed.
        if (!await ClearStopsCoreAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false))
        {
            // A stop still open at the broker blocks new placement, so two sets of stops never
            // sell the same shares.
            return;
        }

        // The key depends only on account, instrument and strategy, so every stop ever placed for
        // a position shares it, and sequences keep counting across re-placements.
        var key = ClientOrderIds.Key(StopKey(instrumentId, strategy));
        // Taken once and then incremented per stop, so a whole and a fractional stop placed
        // together get consecutive numbers.
        var sequence = await NextStopSequenceAsync(instrumentId, strategy, key, cancellationToken).ConfigureAwait(false);
        foreach (var (quantity, tif) in desired)
        {
            // Only this local counter increases, so the two stops of one placement never share a
            // client ID.
            var clientId = ClientOrderIds.Build(_installation, _account.Environment, strategy, OrderPurpose.Stop, key, sequence++);
            var row = new OrderRow(Ids.NewId(_clock), null, instrumentId, strategy, clientId, OrderSide.Sell,
                OrderKind.Stop, OrderPurpose.Stop, quantity, null, level, OrderStatus.Created, 0m, null, level, null, tif,
                false, _clock.UtcNow);
            // Each stop row is recorded before it is sent.
            await _db.WriteAsync(s => InsertOrderAsync(s, row, cancellationToken), cancellationToken).ConfigureAwait(false);
            await SendStopAsync(row, instrument, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Places one broker-side stop sale.</summary>
    private async Task SendStopAsync(OrderRow row, Instrument instrument, CancellationToken cancellationToken)
    {
        // Always a sell stop for the recorded quantity and time in force, with no limit.
        var request = new OrderRequest(row.ClientOrderId, instrument.Symbol, OrderSide.Sell, OrderKind.Stop, row.Quantity,
            row.TimeInForce)
        {
            StopPrice = row.Stop
        };
        try
        {
            var remote = await _broker.SubmitOrderAsync(request, cancellationToken).ConfigureAwait(false);
            await _db.WriteAsync(s => s.ExecuteAsync("UPDATE orders SET broker_order_id = @b, submitted_at = @now WHERE id = @id", cancellationToken,
                ("b", remote.BrokerOrderId), ("now", _clock.UtcNow), ("id", row.Id)), cancellationToken).ConfigureAwait(false);
            await ApplyRemoteAsync(row, remote, "stop placed", cancellationToken).ConfigureAwait(false);
        }
        catch (OrderRejectedException ex)
        {
            // A rejected stop is closed, and the user is told. Because no open stop is then left,
            // the next alignment places it again.
            await MoveAsync(row, OrderStatus.Rejected, 0m, null, ex.Code, cancellationToken).ConfigureAwait(false);
            await _db.WriteAsync(s => Diary.NotifyAsync(s, _clock, "stop_rejected",
                $"{_account.Name} ha rifiutato lo stop di {instrument.Symbol} ({ex.Code}): sorveglio io il livello e riprovo al prossimo controllo.",
                cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (BrokerException ex) when (ex.Retryable)
        {
            // The row stays Created, and the next alignment asks the broker about it before
            // sending again.
            await _db.WriteAsync(s => s.ExecuteAsync("UPDATE orders SET reason = 'send_unconfirmed' WHERE id = @id", cancellationToken,
                ("id", row.Id)), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Cancels every stop of an instrument whatever the strategy; true when none is left.</summary>
    private async Task<bool> ClearSymbolStopsCoreAsync(Guid instrumentId, Instrument instrument, CancellationToken cancellationToken)
    {
        // Every strategy with an open stop on the instrument is cleared, not only the one buying.
        var strategies = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT DISTINCT strategy FROM orders WHERE account_id = @a AND instrument_id = @i AND purpose = 'stop' AND status IN ('created', 'submitted', 'partially_filled')",
            r => r.Text("strategy"), ("a", _account.AccountId), ("i", instrumentId)), cancellationToken).ConfigureAwait(false);
        // One strategy left with an open stop makes the whole result false, while the others are
        // still tried.
        var cleared = true;
        foreach (var strategy in strategies)
        {
            cleared &= await ClearStopsCoreAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false);
        }

        return cleared;
    }

    /// <summary>Cancels a position's stops; true when none is left open.</summary>
    private async Task<bool> ClearStopsCoreAsync(Guid instrumentId, string strategy, Instrument instrument, CancellationToken cancellationToken)
    {
        // Broker answers update rows as they come. The recount then shows what is still open.
        await CancelStopsOfAsync(instrumentId, strategy, instrument, cancellationToken).ConfigureAwait(false);
        return (await OpenStopsAsync(instrumentId, strategy, cancellationToken).ConfigureAwait(false)).Count == 0;
    }

    /// <summary>
    /// Asks the broker to cancel every open stop of the pair, then records each order's state from
    /// the broker.
    /// </summary>
    private async Task CancelStopsOfAsync(Guid instrumentId, string strategy, Instrument instrument, CancellationToken cancellationToken)
    {
        var open = await OpenStopsAsync(instrumentId, strategy, cancellationToken).ConfigureAwait(false);
        foreach (var stop in open)
        {
            await _broker.CancelOrderAsync(stop.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
            var remote = await _broker.GetOrderAsync(stop.ClientOrderId, instrument.Symbol, cancellationToken).ConfigureAwait(false);
            // A Created stop the broker does not know never reached it, so it is closed locally. A
            // submitted stop the broker no longer returns is left as it is.
            if (remote is null && stop.Status == OrderStatus.Created)
            {
                await MoveAsync(stop, OrderStatus.Canceled, 0m, null, "never reached the broker", cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (remote is not null)
            {
                await ApplyRemoteAsync(stop, remote, "stop canceled", cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Sells a position at the market when a stop has been passed, unless a sale of it is already working.</summary>
    private async Task ProtectiveSaleAsync(Guid instrumentId, string strategy, decimal quantity, string reason,
        CancellationToken cancellationToken)
    {
        // Any working sale of the pair counts, of any purpose, so one passed stop never starts two
        // sales.
        var selling = "SELECT COUNT(*) FROM executions WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND status = @w AND side = 'sell'";
        var covered = await _db.ReadAsync(s => s.CountAsync(selling, ("a", _account.AccountId), ("i", instrumentId),
            ("s", strategy), ("w", "working")), cancellationToken).ConfigureAwait(false);
        // The quantity of that sale is not compared with the quantity asked here.
        if (covered > 0)
        {
            return;
        }

        // Goes through SubmitAsync as a protective sale with a fresh decision ID, so prudence, the
        // live permit and the gate are all skipped. The next pass sends it at the market ahead of
        // the pacer.
        await SubmitAsync(new TradeIntent(instrumentId, strategy, OrderSide.Sell, quantity, OrderPurpose.Protective,
            Ids.NewId(_clock)), cancellationToken).ConfigureAwait(false);
        var instrument = await _instruments(instrumentId, cancellationToken).ConfigureAwait(false);
        await _db.WriteAsync(s => Diary.NotifyAsync(s, _clock, reason,
            $"Lo stop di {instrument?.Symbol} su {_account.Name} è superato: vendo subito a mercato {Format.Quantity(quantity)}.", cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Created stops count as open, so a stop whose send answer was lost still blocks a new one.
    /// </summary>
    private Task<List<OrderRow>> OpenStopsAsync(Guid instrumentId, string strategy, CancellationToken cancellationToken)
        => _db.ReadAsync(s => s.QueryAsync(
            $"{OrderSelect} WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND purpose = 'stop' AND status IN ('created', 'submitted', 'partially_filled')",
            ReadOrder, ("a", _account.AccountId), ("i", instrumentId), ("s", strategy)), cancellationToken);

    /// <summary>
    /// Returns the highest sequence among this pair's stop client IDs that parse and carry this
    /// key, plus one. It returns 1 when none exists. Stops of any status count, so numbers are
    /// never reused.
    /// </summary>
    private async Task<int> NextStopSequenceAsync(Guid instrumentId, string strategy, string key, CancellationToken cancellationToken)
    {
        var ids = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT client_order_id FROM orders WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND purpose = 'stop'",
            r => r.Text("client_order_id"), ("a", _account.AccountId), ("i", instrumentId), ("s", strategy)), cancellationToken).ConfigureAwait(false);
        // IDs from other schemes parse to null and are ignored.
        return ids
            .Select(ClientOrderIds.Parse)
            .Where(p => p is not null && p.Key == key)
            .Select(p => p!.Sequence)
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    /// <summary>
    /// A deterministic 16-byte prefix of a SHA-256 hash of account, instrument and strategy, turned
    /// into a Guid. The same position always gets the same key.
    /// </summary>
    private Guid StopKey(Guid instrumentId, string strategy)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(_account.AccountId.ToString("N") + instrumentId.ToString("N") + strategy)).AsSpan(0, 16));

    /// <summary>The working executions of this account, oldest first.</summary>
    private Task<List<ExecRow>> WorkingAsync(CancellationToken cancellationToken)
        => _db.ReadAsync(s => s.QueryAsync(
            "SELECT id, instrument_id, strategy, side, purpose, quantity, order_key, sequence, step, reference_price, tolerance, stop_level, started_at, step_started_at, alerted_at FROM executions WHERE account_id = @a AND status = @w ORDER BY started_at, id",
            r => new ExecRow(r.Id("id"), r.Id("instrument_id"), r.Text("strategy"), Wire.Side(r.Text("side")),
                Wire.Purpose(r.Text("purpose")), r.Money("quantity"), r.Text("order_key"), (int)r.Number("sequence"),
                (int)r.Number("step"), r.MoneyOrNull("reference_price"), r.MoneyOrNull("tolerance"), r.MoneyOrNull("stop_level"),
                r.Moment("started_at"), r.MomentOrNull("step_started_at"), r.MomentOrNull("alerted_at")),
            ("a", _account.AccountId), ("w", "working")), cancellationToken);

    /// <summary>All the orders of one execution.</summary>
    private Task<List<OrderRow>> ExecutionOrdersAsync(Guid execution, CancellationToken cancellationToken)
        => _db.ReadAsync(s => s.QueryAsync($"{OrderSelect} WHERE execution_id = @e ORDER BY step, created_at", ReadOrder,
            ("e", execution)), cancellationToken);

    /// <summary>One order of this account by its client order ID.</summary>
    private Task<OrderRow?> OrderByClientIdAsync(string clientId, CancellationToken cancellationToken)
        => _db.ReadAsync(s => s.FirstOrDefaultAsync($"{OrderSelect} WHERE client_order_id = @c AND account_id = @a",
            ReadOrder, ("c", clientId), ("a", _account.AccountId)), cancellationToken);

    /// <summary>
    /// Inserts the order row and its first event, "created", stamped at the row's creation time.
    /// Callers run it inside their own write so both rows go together.
    /// </summary>
    private async Task<int> InsertOrderAsync(DbSession s, OrderRow row, CancellationToken cancellationToken)
    {
        var inserted = await InsertOrderRowAsync(s, row, cancellationToken).ConfigureAwait(false);
        // The first event has no from_status, since the order had no state before.
        await s.ExecuteAsync(
            "INSERT INTO order_events (id, order_id, to_status, filled_quantity, note, occurred_at, created_at) VALUES (@id, @o, 'created', 0, 'created', @now, @now)",
            cancellationToken,
            ("id", Ids.NewId(_clock)), ("o", row.Id), ("now", row.CreatedAt)).ConfigureAwait(false);
        return inserted;
    }

    /// <summary>
    /// New rows always start as created with nothing filled, whatever the passed row says, and with
    /// an execution ID only for execution orders.
    /// </summary>
    private Task<int> InsertOrderRowAsync(DbSession s, OrderRow row, CancellationToken cancellationToken)
        => s.ExecuteAsync(
        "INSERT INTO orders (id, account_id, instrument_id, strategy, client_order_id, side, order_type, quantity, limit_price, stop_price, status, created_at, updated_at, purpose, time_in_force, post_only, reference_price, filled_quantity, step, execution_id) VALUES (@id, @a, @i, @s, @c, @side, @k, @q, @l, @st, 'created', @now, @now, @p, @tif, @po, @r, 0, @step, @e)",
        cancellationToken,
        ("id", row.Id), ("a", _account.AccountId), ("i", row.InstrumentId), ("s", row.Strategy), ("c", row.ClientOrderId),
        ("side", Wire.Text(row.Side)), ("k", Wire.Text(row.Kind)), ("q", row.Quantity), ("l", row.Limit), ("st", row.Stop),
        ("now", row.CreatedAt), ("p", Wire.Text(row.Purpose)), ("tif", Wire.Text(row.TimeInForce)), ("po", row.PostOnly),
        ("r", row.Reference), ("step", row.Step), ("e", row.ExecutionId));

    /// <summary>
    /// Maps a stored order row into an OrderRow, filling defaults for columns that may be null.
    /// </summary>
    private static OrderRow ReadOrder(DbRow r)
    {
        var id = r.Id("id");
        var execution = r.IdOrNull("execution_id");
        var instrument = r.Id("instrument_id");
        var strategy = r.Text("strategy");
        var clientOrderId = r.Text("client_order_id");
        var side = Wire.Side(r.Text("side"));
        var kind = Wire.Kind(r.Text("order_type"));
        var purposeText = r.TextOrNull("purpose");
        // A row with no purpose reads as an entry.
        var purpose = purposeText is null ? OrderPurpose.Entry : Wire.Purpose(purposeText);
        var quantity = r.Money("quantity");
        var limit = r.MoneyOrNull("limit_price");
        var stop = r.MoneyOrNull("stop_price");
        var status = Wire.Status(r.Text("status"));
        // A null filled quantity reads as 0, so sums over orders never meet a null.
        var filled = r.MoneyOrNull("filled_quantity") ?? 0m;
        var average = r.MoneyOrNull("average_fill_price");
        var reference = r.MoneyOrNull("reference_price");
        // A null step stays null. Stop orders have no step.
        var step = r.IsNull("step") ? (int?)null : (int)r.Number("step");
        var timeInForceText = r.TextOrNull("time_in_force");
        return new OrderRow(id, execution, instrument, strategy, clientOrderId, side, kind, purpose, quantity, limit, stop, status,
            filled, average, reference, step,
            timeInForceText is null ? TimeInForce.Day : Wire.Tif(timeInForceText),
            !r.IsNull("post_only") && r.Bool("post_only"), r.Moment("created_at"), r.TextOrNull("reason"));
    }

    /// <summary>An execution as stored, with its working facts.</summary>
    private sealed record ExecRow(Guid Id, Guid InstrumentId, string Strategy, OrderSide Side,
        OrderPurpose Purpose, decimal Quantity, string Key, int Sequence, int Step, decimal? Reference,
        decimal? Tolerance, decimal? StopLevel, DateTimeOffset StartedAt, DateTimeOffset? StepStartedAt,
        DateTimeOffset? AlertedAt);

    /// <summary>An order as stored.</summary>
    private sealed record OrderRow(Guid Id, Guid? ExecutionId, Guid InstrumentId, string Strategy,
        string ClientOrderId, OrderSide Side, OrderKind Kind, OrderPurpose Purpose, decimal Quantity,
        decimal? Limit, decimal? Stop, OrderStatus Status, decimal Filled, decimal? AveragePrice,
        decimal? Reference, int? Step, TimeInForce TimeInForce, bool PostOnly, DateTimeOffset CreatedAt,
        string? Reason = null);
}
