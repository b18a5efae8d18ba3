/*
 * Simulates a strategy session by session over a daily dataset and returns the equity curve,
 * fills, trades, decisions and notes. Run puts four events per session into a priority queue
 * (corporate actions, open, intraday session, close) and hands each to the nested Simulation,
 * which owns cash, positions, pending orders and last prices. At each close the simulation values
 * the book and asks the strategy for intents, which pass through the corrective layers and then
 * the risk layer. Flat exit-on-close intents are sold at once, and the rest become pending orders
 * filled at the next session's open. DecideOnce runs only the decision step for one day from a
 * supplied state and executes nothing.
 */
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Strategies;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>Simuluje strategii na denních barech na reálné cenové úrovni (bez ex-date úprav).
/// Korektivní vrstvy a riziková vrstva se aplikují stejně jako v živé smyčce; příkazy se zaokrouhlují funkcemi
/// modulu Torlefen.Trading.OrderRules.</summary>
public static class BacktestEngine
{
    /// <summary>Verze simulátoru a vyhodnocení.</summary>
    public const string Version = "2";

    /// <summary>Simulace od výchozího stavu; volitelné From/To omezuje simulované dny. Bez přeneseného stavu
    /// začíná simulace jen s hotovostí.</summary>
    public static BacktestRun Run(IStrategy strategy, BacktestDataset data, BacktestOptions? options = null,
        PortfolioState? start = null)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(data);
        options ??= new BacktestOptions();
        // Rejects the strategy before any state is built if a scheduled decision is anchored
        // anywhere but the close. Options default to a fresh BacktestOptions.
        CheckSchedule(strategy);

        // Without a carried state, the run starts from options.InitialCapital in cash and holds
        // nothing.
        var sim = new Simulation(strategy, data, options, start ?? PortfolioState.OnlyCash(options.InitialCapital));

        // Události dne; při stejném čase rozhoduje den a pak pořadí události.
        var events = new PriorityQueue<(SessionEvent E, DateOnly Day), (DateTimeOffset At, int Day, int Order)>();
        // Only sessions inside the optional From/To bounds get events. The priority tuple compares
        // time, then day number, then the explicit order. The first three events share the open
        // timestamp, so the order value makes them run as corporate actions, then open, then
        // session, with close last at the close time.
        foreach (var day in data.Sessions.Where(d =>
                     (options.From == null || d >= options.From.Value) &&
                     (options.To == null || d <= options.To.Value)))
        {
            var (open, close) = data.SessionTimes(day);
            events.Enqueue((SessionEvent.CorporateActions, day), (open, day.DayNumber, 0));
            events.Enqueue((SessionEvent.Open, day), (open, day.DayNumber, 1));
            events.Enqueue((SessionEvent.Session, day), (open, day.DayNumber, 2));
            events.Enqueue((SessionEvent.Close, day), (close, day.DayNumber, 3));
        }

        // priority.At is kept because Close uses it as the decision time passed to the strategy.
        while (events.TryDequeue(out var e, out var priority))
        {
            switch (e.E)
            {
                case SessionEvent.CorporateActions: sim.CorporateActions(e.Day); break;
                case SessionEvent.Open: sim.Open(e.Day); break;
                case SessionEvent.Session: sim.Session(e.Day); break;
                // Only Close is left, so it takes the default branch.
                default: sim.Close(e.Day, priority.At); break;
            }
        }
        // Runs after the queue is empty, when open positions still need to become unclosed trades.
        return sim.Finish();
    }

    /// <summary>Jedno rozhodnutí pro daný den ze zadaného stavu, s daty do tohoto dne a v čase uzávěru session.</summary>
    public static DecisionRecord DecideOnce(IStrategy strategy, BacktestDataset data, PortfolioState state,
        DateOnly day, BacktestOptions? options = null, IReadOnlyList<EquityMark>? history = null)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(state);
        CheckSchedule(strategy);
        // The dataset is cut at the day, so the strategy sees no later bars. No corporate actions
        // are applied, because CorporateActions is never called here.
        var sim = new Simulation(strategy, data.Through(day), options ?? new BacktestOptions(), state);
        // No Close event runs here, so last prices come from each instrument's latest bar on or
        // before the day. This replaces the average-price seed set by the constructor.
        sim.MarkThrough(day);
        sim.SeedHistory(history ?? Array.Empty<EquityMark>());
        // Item2 of SessionTimes is the close timestamp, the same time Run would pass to Close.
        return sim.Decide(day, data.SessionTimes(day).Item2);
    }

    private static void CheckSchedule(IStrategy strategy)
    {
        // A strategy with an empty schedule passes this check.
        if (strategy.Schedule().Any(t => t.Anchor != DecisionAnchor.Close))
            throw new NotSupportedException(
                $"{strategy.Id}: the daily backtest decides only on the close of a session");
    }

    /// <summary>
    /// Mutable state of one held symbol. It is removed from the book once Quantity reaches zero or
    /// below.
    /// </summary>
    private sealed class Position
    {
        public decimal Quantity { get; set; }
        public decimal AveragePrice { get; set; }
        /// <summary>
        /// A null stop skips both the gap check at the open and the low check during the session.
        /// </summary>
        public decimal? Stop { get; set; }

        public DateOnly EnteredOn { get; init; }

        public required OpenTrade Trade { get; init; } // běžící úsek pro záznam obchodu
    }

    /// <summary>
    /// Accumulates one trade from entry to exit. Bought sums gross purchase values, CashFlow sums
    /// the cash deltas of fills and dividends, and Fees sums fee values.
    /// </summary>
    private sealed class OpenTrade
    {
        public DateOnly Opened { get; init; }
        public decimal Bought { get; set; }
        public decimal CashFlow { get; set; }
        public decimal Fees { get; set; }
    }

    /// <summary>Příkaz čekající na provedení při otevření další session.</summary>
    private sealed record Pending(string Symbol, OrderSide Side, decimal Quantity, bool Exit, decimal? Stop,
        string Reason)
    {
        /// <summary>
        /// Used only when the filled buy leaves the position without a stop. The stop is then
        /// placed this far below the execution price.
        /// </summary>
        public decimal? StopOffset { get; init; }
    }

    /// <summary>
    /// The methods depend on being called for each day in the order CorporateActions, Open,
    /// Session, Close, which Run guarantees.
    /// </summary>
    private sealed class Simulation
    {
        private readonly IStrategy _strategy;
        private readonly BacktestDataset _data;
        private readonly BacktestOptions _options;
        private readonly CostModel _costs;
        /// <summary>
        /// Starting capital as reported: cash plus the cost of carried positions. Example: cash
        /// 1000 and 10 units at 50 give 1500.
        /// </summary>
        private readonly decimal _initial;

        private decimal _cash;
        private decimal _dividends, _writtenOff;

        /// <summary>
        /// Ordinal sorted dictionaries make iteration over positions and pending orders follow
        /// symbol order, so runs repeat exactly.
        /// </summary>
        private readonly SortedDictionary<string, Position> _positions = new(StringComparer.Ordinal);
        /// <summary>
        /// At most one pending order per symbol; a later plan overwrites the earlier one.
        /// </summary>
        private readonly SortedDictionary<string, Pending> _pending = new(StringComparer.Ordinal);
        /// <summary>
        /// Last known price per symbol, used for valuation, position sizing and exit-on-close
        /// sells.
        /// </summary>
        private readonly Dictionary<string, decimal> _lastClose = new(StringComparer.Ordinal);
        /// <summary>
        /// Last day whose corporate actions were applied for each symbol, so each action is applied
        /// once.
        /// </summary>
        private readonly Dictionary<string, DateOnly> _actionsDoneThrough = new(StringComparer.Ordinal);

        private readonly List<EquityPoint> _equity = new();
        private readonly List<EquityMark> _history = new();
        private readonly List<BacktestFill> _fills = new();
        private readonly List<BacktestTrade> _trades = new();
        private readonly List<DecisionRecord> _decisions = new();
        private readonly List<BacktestNote> _notes = new();

        public Simulation(IStrategy strategy, BacktestDataset data, BacktestOptions options, PortfolioState start)
        {
            _strategy = strategy;
            _data = data;
            _options = options;
            _costs = options.Costs;
            _cash = start.Cash;

            // First simulated session; it is default when no session lies in range.
            var from = data.Sessions.FirstOrDefault(d => options.From == null || d >= options.From.Value);
            foreach (var (symbol, holding) in start.Holdings.Where(h => h.Value.Quantity > 0))
            {
                var trade = new OpenTrade
                {
                    Opened = holding.EnteredOn,
                    Bought = DbValues.Money(holding.Quantity * holding.AveragePrice),
                    // Přenesená pozice se v tomto běhu nekupovala; tok peněz začíná její pořizovací hodnotou.
                    CashFlow = -DbValues.Money(holding.Quantity * holding.AveragePrice)
                };
                _positions[symbol] = new Position
                {
                    Quantity = holding.Quantity,
                    AveragePrice = holding.AveragePrice,
                    Stop = holding.Stop,
                    EnteredOn = holding.EnteredOn,
                    Trade = trade
                };
                // A carried position is valued at its average price until a bar gives it a close.
                _lastClose[symbol] = holding.AveragePrice;
            }

            _initial = start.Cash + _positions.Values.Sum(p => p.Trade.Bought);

            foreach (var instrument in data.Instruments)
                _actionsDoneThrough[instrument.Symbol] = from == default ? DateOnly.MinValue : from.AddDays(-1);
        }

        /// <summary>
        /// Appended marks come before the ones Close adds, so the strategy sees them as earlier
        /// history.
        /// </summary>
        public void SeedHistory(IReadOnlyList<EquityMark> history) => _history.AddRange(history);

        public void MarkThrough(DateOnly day)
        {
            foreach (var instrument in _data.Instruments)
            {
                var n = instrument.CountThrough(day);
                // n counts bars on or before the day, so n - 1 indexes the latest of them.
                if (n > 0) _lastClose[instrument.Symbol] = Price(instrument.Bars[n - 1].Close);
            }
        }

        // ---- ex-date akce: dělení a dividendy se uplatní na pozice a příkazy v den ex-date ------------
        public void CorporateActions(DateOnly day)
        {
            foreach (var instrument in _data.Instruments)
            {
                var from = _actionsDoneThrough[instrument.Symbol];
                // Uses the window (done-through, day], so actions whose ex-date falls on a
                // non-session day apply at the next session.
                foreach (var action in instrument.Actions.Where(a => a.ExDate > from && a.ExDate <= day))
                    Apply(instrument, action);
                _actionsDoneThrough[instrument.Symbol] = day;
            }
        }

        private void Apply(BacktestInstrument instrument, CorporateAction action)
        {
            var symbol = instrument.Symbol;
            // A share-changing action rescales every stored quantity and price level for the
            // symbol: the position, its stop, the pending order and the last close. Units and
            // prices stay consistent with the unadjusted bars that follow. Such an action credits
            // no cash.
            if (action.ChangesShares)
            {
                if (_positions.TryGetValue(symbol, out var position))
                {
                    position.Quantity = Adjustments.ConvertQuantity(position.Quantity, action);
                    position.AveragePrice = DbValues.Money(Adjustments.ConvertLevel(position.AveragePrice, action));
                    position.Stop = position.Stop == null
                        ? null
                        : DbValues.Money(Adjustments.ConvertLevel(position.Stop.Value, action));
                }
                // The pending quantity is converted too, so an order planned before the ex-date
                // still targets the same exposure.
                if (_pending.TryGetValue(symbol, out var order))
                    _pending[symbol] = order with
                    {
                        Quantity = Adjustments.ConvertQuantity(order.Quantity, action),
                        Stop = order.Stop == null ? null : DbValues.Money(Adjustments.ConvertLevel(order.Stop.Value, action))
                    };
                if (_lastClose.TryGetValue(symbol, out var close))
                    _lastClose[symbol] = DbValues.Money(Adjustments.ConvertLevel(close, action));
                return;
            }

            // Hotovostní dividenda se připíše jen v měně datasetu nebo bez uvedené měny.
            else if (action.Kind == "cash_dividend" && action.CashAmount is > 0
                     && _positions.TryGetValue(symbol, out var holder)
                     && (action.Currency == null || action.Currency == _data.Currency))
            {
                // Example: 100 units times 0.35 credits 35 to cash, to the dividend total and to
                // the trade's cash flow.
                var amount = DbValues.Money(holder.Quantity * action.CashAmount!.Value);
                _cash += amount;
                _dividends += amount;
                holder.Trade.CashFlow += amount;
            }
        }

        // ---- otevření session: stop při mezeře a provedení čekajících příkazů za otevírací cenu -----------
        public void Open(DateOnly day)
        {
            // The positions are copied to a list because Sell may remove entries while the loop
            // runs.
            foreach (var (symbol, position) in _positions.ToList())
            {
                var bar = Bar(symbol, day);
                if (bar == null) continue;
                // Gap stop: if the open is at or below the stop, the whole position sells at the
                // open, not at the stop. Example: stop 95 and open 90 sell at basis 90. The
                // symbol's pending order is then dropped.
                if (position.Stop is { } stop && Price(bar.Open) <= stop)
                {
                    Sell(day, symbol, position.Quantity, Price(bar.Open), "stop_gap", exit: true);
                    _pending.Remove(symbol);
                }
            }

            // Orders without a bar today stay pending for a later session. Ordering by a bool puts
            // sells first, so their proceeds are in cash before buys are sized.
            foreach (var order in _pending.Values.Where(o => Bar(o.Symbol, day) != null).OrderBy(o => o.Side == OrderSide.Buy).ToList())
            {
                // Removed before execution, so a buy or sell that fails is not retried.
                _pending.Remove(order.Symbol);
                var basis = Price(Bar(order.Symbol, day)!.Open);
                if (order.Side == OrderSide.Sell)
                {
                    // The position may already be gone after a gap stop. An exit sells all current
                    // units, and a partial sell is capped at what is held.
                    if (_positions.TryGetValue(order.Symbol, out var position))
                        Sell(day, order.Symbol, order.Exit ? position.Quantity : Math.Min(order.Quantity, position.Quantity),
                            basis, order.Reason, order.Exit);
                }
                else
                    Buy(day, order, basis);
            }
        }

        // ---- průběh session: stop na intraday minimum
        public void Session(DateOnly day)
        {
            // Positions bought at today's open are checked here as well.
            foreach (var (symbol, position) in _positions.ToList())
            {
                var bar = Bar(symbol, day);
                if (bar == null) continue;
                if (position.Stop is { } stop && Price(bar.Low) <= stop)
                {
                    // Fills at the lower of stop and open. Example: stop 95, open 100 and low 93
                    // fill at 95.
                    Sell(day, symbol, position.Quantity, Math.Min(stop, Price(bar.Open)), "stop", exit: true);
                    _pending.Remove(symbol);
                }
            }
        }

        // ---- uzávěr session: ocenění, rozhodnutí, následně exit-on-close ---------------------------
        public void Close(DateOnly day, DateTimeOffset at)
        {
            // Marking comes first, so equity, history and the strategy all use today's closes.
            MarkOn(day);
            var invested = Invested();
            _equity.Add(new EquityPoint(day, _cash + invested, _cash, invested));
            _history.Add(new EquityMark(day, _cash + invested, invested));

            var decision = Decide(day, at);
            _decisions.Add(decision);
            // Every adjustment step a layer recorded on a final intent becomes a note.
            foreach (var intent in decision.Final)
                foreach (var step in intent.Adjustments)
                    _notes.Add(new BacktestNote(day, intent.Symbol, "adjusted:" + step));

            // exit-on-close: uzavření v kurzu posledního čerstvého údaje dne
            foreach (var intent in decision.Final.Where(i => i.AtClose && i.TargetWeight == 0))
            {
                // Sold at today's last price before planning; the symbol's pending order is
                // cancelled. Without a position or a price, nothing happens.
                if (_positions.TryGetValue(intent.Symbol, out var position) && _lastClose.TryGetValue(intent.Symbol, out var px))
                {
                    Sell(day, intent.Symbol, position.Quantity, px, intent.Reason, exit: true);
                    _pending.Remove(intent.Symbol);
                }
            }

            // Everything except flat exit-on-close intents goes to planning, including at-close
            // intents with a nonzero weight.
            Plan(day, decision.Final.Where(i => !i.AtClose || i.TargetWeight != 0).ToList());
        }

        // ---- rozhodnutí dne -------------

        public DecisionRecord Decide(DateOnly day, DateTimeOffset at)
        {
            // Only symbols with at least one bar through the day are offered to the universe.
            var tradable = _data.Tradable.Where(i => i.CountThrough(day) > 0).Select(i => i.Symbol).ToList();
            var universe = _strategy.Universe(new UniverseContext(day, tradable)
            {
                Bars = s => _data[s]?.SeriesThrough(day) ?? BarSeries.Empty,
                Spec = s => _data[s]?.Spec
            });
            var equity = _cash + Invested();
            var portfolio = new PortfolioView(
                _cash,
                equity,
                _positions.ToDictionary(kv => kv.Key,
                    kv => new Holding(kv.Value.Quantity, kv.Value.AveragePrice, kv.Value.Stop, kv.Value.EnteredOn),
                    StringComparer.Ordinal));
            // With a positive ReferenceShare, reference equity is scaled up. Example: equity
            // 50,000 and share 0.5 give 100,000. Otherwise it equals equity.
            var context = new StrategyContext(day, at, universe, portfolio,
                s => _data[s]?.SeriesThrough(day) ?? BarSeries.Empty,
                s => _data[s]?.Spec)
            {
                NextSession = _data.NextSession(day),
                ReferenceEquity = _options.ReferenceShare is > 0 and var share ? equity / share : equity,
                PeriodsPerYear = _data.PeriodsPerYear,
                History = _history
            };

            // The raw intents pass through each corrective layer in order, and the risk layer runs
            // last. The record keeps both the raw and the final list.
            var intents = _strategy.Decide(context);
            var final = intents;
            foreach (var layer in _options.Correctives)
                final = layer.Apply(context, final);
            final = _options.Risk.Apply(context, final);

            return new DecisionRecord(day, intents, final);
        }

        private void Plan(DateOnly day, IReadOnlyList<Intent> intents)
        {
            // Equity is fixed once for all symbols from cash and last prices, before any new order
            // is placed.
            var equity = _cash + Invested();
            foreach (var group in intents.GroupBy(i => i.Symbol, StringComparer.Ordinal)) // po symbolech
            {
                // When a symbol has several intents, only the last one counts.
                var intent = group.Last(); // platí poslední záměr pro symbol
                var instrument = _data[intent.Symbol];
                if (instrument == null)
                {
                    _notes.Add(new BacktestNote(day, intent.Symbol, "unknown_symbol"));
                    continue;
                }

                _positions.TryGetValue(intent.Symbol, out var position);
                // The stop is rounded to the instrument's tick. It updates a held position at
                // once, even when the intent has no target weight.
                var stop = intent.Stop == null
                    ? (decimal?)null
                    : OrderRules.StopPrice(intent.Stop.Value, OrderRules.TickOf(instrument.Spec, intent.Stop.Value));
                if (position != null && stop != null)
                    position.Stop = stop;

                // An intent without a target weight can only move the stop.
                if (intent.TargetWeight is not { } weight)
                    continue;
                if (weight < 0)
                {
                    _notes.Add(new BacktestNote(day, intent.Symbol, "no_short_selling"));
                    continue;
                }

                if (!_lastClose.TryGetValue(intent.Symbol, out var reference) || reference <= 0)
                {
                    _notes.Add(new BacktestNote(day, intent.Symbol, "no_price"));
                    continue;
                }

                var held = position?.Quantity ?? 0;
                // A zero weight becomes a full exit order when units are held. Otherwise any
                // pending order is cancelled.
                if (weight == 0)
                {
                    if (held > 0)
                        _pending[intent.Symbol] = new Pending(intent.Symbol, OrderSide.Sell, held, Exit: true, null, intent.Reason);
                    else
                        _pending.Remove(intent.Symbol);
                    continue;
                }

                // Example: weight 0.2, equity 100,000, price 50 and 300 held give 400 - 300 = 100
                // units to buy. A fractional result is rounded only at execution. A delta of
                // exactly zero leaves any pending order as it was.
                var deltaUnits = (weight * equity / reference) - held;
                if (deltaUnits > 0)
                    _pending[intent.Symbol] = new Pending(intent.Symbol, OrderSide.Buy, deltaUnits, false, stop, intent.Reason) { StopOffset = intent.StopOffset };
                else if (deltaUnits < 0)
                    _pending[intent.Symbol] = new Pending(intent.Symbol, OrderSide.Sell, -deltaUnits, false, null, intent.Reason);
            }
        }

        // ---- provedení ----------------------------------------------------------------

        private void Buy(DateOnly day, Pending order, decimal reference)
        {
            var spec = _data[order.Symbol]!.Spec;
            var rawPrice = _costs.ExecutionPrice(spec, OrderSide.Buy, reference);
            // The amount is capped by what cash can pay at the execution price, and a no_cash note
            // records the cap.
            var quantity = Math.Min(order.Quantity, _costs.Affordable(spec, _cash, rawPrice));
            if (quantity < order.Quantity)
                _notes.Add(new BacktestNote(day, order.Symbol, "no_cash"));

            var rounded = OrderRules.Round(spec, OrderSide.Buy, OrderKind.Market, quantity, rawPrice);
            if (!rounded.IsValid)
            {
                // A rejection note is added only when the quantity was not cash-capped, so a
                // capped order that then fails rounding has only the no_cash note.
                if (quantity >= order.Quantity)
                    _notes.Add(new BacktestNote(day, order.Symbol, rounded.Rejection));
                return;
            }

            var fill = _costs.Fill(spec, OrderSide.Buy, rounded.Quantity, rawPrice);
            _cash += fill.CashDelta;

            if (!_positions.TryGetValue(order.Symbol, out var position))
            {
                position = new Position { EnteredOn = day, Trade = new OpenTrade { Opened = day } };
                _positions[order.Symbol] = position;
            }
            // Weighted average over old and new units. Example: 10 at 50 plus a fill of 10 with
            // gross 600 gives (500 + 600) / 20 = 55.
            position.AveragePrice = DbValues.Money((position.Quantity * position.AveragePrice + fill.Gross) / (position.Quantity + fill.Quantity));
            position.Quantity += fill.Quantity;
            // An order's stop replaces the current one. Without it the existing stop stays, and
            // the offset rule applies only if there is still none.
            position.Stop = order.Stop ?? position.Stop;
            if (position.Stop == null && order.StopOffset is > 0 and var offset && rawPrice - offset > 0)
                position.Stop = OrderRules.StopPrice(rawPrice - offset, OrderRules.TickOf(spec, rawPrice - offset));
            position.Trade.Bought += fill.Gross;
            position.Trade.CashFlow += fill.CashDelta;
            position.Trade.Fees += fill.FeeValue;
            _fills.Add(new BacktestFill(day, order.Symbol, OrderSide.Buy, rounded.Quantity, rawPrice, fill.Gross, fill.FeeValue, order.Reason));
        }

        private void Sell(DateOnly day, string symbol, decimal quantity, decimal reference, string reason, bool exit)
        {
            // The indexer requires an existing position; every caller checks this first.
            var position = _positions[symbol];
            var spec = _data[symbol]!.Spec;
            var rawPrice = _costs.ExecutionPrice(spec, OrderSide.Sell, reference);

            // The requested quantity never exceeds the held quantity.
            var rounded = OrderRules.Round(spec, OrderSide.Sell, OrderKind.Market, Math.Min(quantity, position.Quantity), rawPrice);
            if (rounded.IsValid)
            {
                var fill = _costs.Fill(spec, OrderSide.Sell, rounded.Quantity, rawPrice);
                _cash += fill.CashDelta;
                position.Quantity -= rounded.Quantity;
                position.Trade.CashFlow += fill.CashDelta;
                position.Trade.Fees += fill.FeeValue;
                _fills.Add(new BacktestFill(day, symbol, OrderSide.Sell, rounded.Quantity, rawPrice, fill.Gross, fill.FeeValue, reason));
            }
            else if (!exit)
            {
                _notes.Add(new BacktestNote(day, symbol, rounded.Rejection));
                return;
            }

            // After an exit, or when the remainder cannot be sold under the order rules, the
            // leftover units are zeroed. Their value at the execution price goes to the
            // written-off total, not to cash.
            if (position.Quantity > 0 && (exit || OrderRules.IsUnsellable(spec, position.Quantity, rawPrice)))
            {
                _writtenOff += DbValues.Money(position.Quantity * rawPrice);
                _notes.Add(new BacktestNote(day, symbol, "residue_written_off"));
                position.Quantity = 0;
            }

            // A position with no units left closes its trade, dated today.
            if (position.Quantity <= 0)
            {
                _positions.Remove(symbol);
                _trades.Add(new BacktestTrade(symbol, position.Trade.Opened, day, position.Trade.Bought, position.Trade.CashFlow, position.Trade.Fees));
            }
        }

        public BacktestRun Finish()
        {
            // Otevřené pozice se zapíší jako neuzavřené obchody oceněné posledním kurzem.
            foreach (var (symbol, position) in _positions)
            {
                // A symbol with no last price is marked at zero. CashFlow plus the mark gives the
                // unrealised result, and the trade has no close date.
                var mark = DbValues.Money(position.Quantity * _lastClose.GetValueOrDefault(symbol));
                _trades.Add(new BacktestTrade(symbol, position.Trade.Opened, null, position.Trade.Bought,
                    position.Trade.CashFlow + mark, position.Trade.Fees));
            }

            // Trades are sorted by open date and then by symbol, so closed and open trades are
            // interleaved in a stable order.
            return new BacktestRun(_data.Currency, _initial, _equity, _fills,
                _trades.OrderBy(t => t.Opened).ThenBy(t => t.Symbol, StringComparer.Ordinal).ToList(), _decisions, _notes)
            {
                Dividends = _dividends,
                WrittenOff = _writtenOff
            };
        }

        // ---- pomůcky ------------------------------------------------------------------

        private void MarkOn(DateOnly day)
        {
            foreach (var instrument in _data.Instruments)
            {
                var bar = Bar(instrument.Symbol, day);
                // Symbols without a bar today keep their earlier price.
                if (bar != null) _lastClose[instrument.Symbol] = Price(bar.Close);
            }
        }

        /// <summary>
        /// Held symbols without a last price are valued at zero.
        /// </summary>
        private decimal Invested() => _positions.Sum(p => DbValues.Money(p.Value.Quantity * _lastClose.GetValueOrDefault(p.Key)));

        private Torlefen.Data.DailyBar? Bar(string symbol, DateOnly day)
        {
            var instrument = _data[symbol];
            var index = instrument?.IndexOf(day) ?? -1;
            // Null when the symbol is unknown or has no bar on that day.
            return index < 0 ? null : instrument!.Bars[index];
        }

        /// <summary>
        /// Bar prices are doubles; this converts them to decimal and passes them through the money
        /// helper.
        /// </summary>
        private static decimal Price(double value) => DbValues.Money((decimal)value);
    }

    /// <summary>
    /// The declaration order does not set the processing order; the explicit order values in Run
    /// do.
    /// </summary>
    private enum SessionEvent { CorporateActions, Open, Session, Close }
}
