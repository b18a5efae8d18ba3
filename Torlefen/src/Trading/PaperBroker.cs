using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>Conto simulato con le regole dei broker reali.
/// Gli ordini diventano attivi dopo una latenza deterministica e si eseguono sulle quotazioni ricevute:
/// a mercato con lo slittamento; un limit che incrocia al primo controllo esegue come taker, mentre
/// un limit post-only che incrocia viene cancellato; un limit in attesa esegue al proprio prezzo;
/// uno stop di vendita scatta quando il bid tocca il livello. Il simulatore non vende allo scoperto:
/// ogni vendita chiede la quantità detenuta.
/// Le commissioni si pagano nella valuta di quotazione o, se previsto, nello strumento acquistato.</summary>
public sealed class PaperBroker : IBrokerAccount, IDisposable
{
    private readonly PaperOptions _options;
    private readonly IClock _clock;
    private readonly Func<string, CancellationToken, Task<Quote?>> _quotes;
    private readonly Func<string, InstrumentSpec?> _instruments;
    private readonly IPaperBookStore? _store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Channel<OrderUpdate> _updates = Channel.CreateUnbounded<OrderUpdate>();
    private PaperBook _book = new();
    private bool _loaded;

    public PaperBroker(
        PaperOptions options,
        IClock clock,
        Func<string, CancellationToken, Task<Quote?>> quotes,
        Func<string, InstrumentSpec?> instruments,
        IPaperBookStore? store = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _quotes = quotes ?? throw new ArgumentNullException(nameof(quotes));
        _instruments = instruments ?? throw new ArgumentNullException(nameof(instruments));
        _store = store;
        Capabilities = new BrokerCapabilities
        {
            Fractional = options.Venue is "alpaca" or "okx", FractionalStopsAreDayOnly = options.Venue == "alpaca",
            OppositeSideBlocked = options.Venue == "alpaca", PostOnly = options.Venue == "okx",
            FeeInKind = options.FeeInKind, StopsAreTriggerOrders = options.Venue == "okx"
        };
    }

    public string Venue => _options.Venue;
    public string Environment => "simulation";
    public BrokerCapabilities Capabilities { get; }
    public PaperOptions Options => _options;

    /// <summary>Slittamento del simulatore per strumento, in punti base: cinque sui titoli e su BTC, ETH e SOL,
    /// quindici sulle altre criptovalute.</summary>
    public static decimal SlippageBp(InstrumentSpec? spec)
    {
        // An unknown instrument gets 5 bp, that is 0.05%. Without BaseCurrency the base is the
        // symbol up to the first '-' or '/', so ETH-USD gives ETH.
        if (spec is null || spec.AssetClass == "equity") return 5m;
        var @base = spec.BaseCurrency ?? spec.Symbol.Split('-', '/')[0];
        return @base is "BTC" or "ETH" or "SOL" ? 5m : 15m;
    }

    public async Task DepositAsync(decimal amount, string? currency, CancellationToken cancellationToken)
        => await WithBookAsync(book =>
        {
            var cur = currency ?? _options.Currency;
            book.Cash[cur] = book.Cash.GetValueOrDefault(cur) + amount;
            // The sign of the amount decides the label. The amount is stored with its sign.
            book.Activities.Add(new CashActivity(NextId(book, "D"), amount >= 0 ? "deposit" : "withdrawal",
                amount, cur, _clock.UtcNow));
            return true;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Accredita un dividendo sulle azioni detenute prima della data ex; chiamato
    /// quando arriva la data di pagamento di un titolo detenuto.</summary>
    public async Task<decimal> PayDividendAsync(string symbol, decimal heldBeforeExDate,
        decimal perShare, string currency, DateTimeOffset at, CancellationToken cancellationToken)
    {
        decimal paid = default;
        await WithBookAsync(book =>
        {
            paid = DbValues.Money(heldBeforeExDate * perShare);
            // A zero or negative amount changes nothing, is not saved, and returns that amount.
            // Otherwise 10 shares × 0.25 credits 2.5.
            if (paid <= 0) return false;
            book.Cash[currency] = book.Cash.GetValueOrDefault(currency) + paid;
            book.Activities.Add(new CashActivity(NextId(book, "V"), "dividend", paid, currency, at)
                { Symbol = symbol });
            return true;
        }, cancellationToken).ConfigureAwait(false);
        return paid;
    }

    /// <summary>Aggiusta le detenzioni e gli ordini aperti del titolo dopo il frazionamento della data indicata:
    /// le quantità salgono del rapporto e i costi medi si abbassano, così il valore complessivo della
    /// posizione resta lo stesso. Gli ordini inviati dopo la data ex non si toccano.</summary>
    public async Task ApplySplitAsync(string symbol, decimal ratio, decimal oldShares, DateTimeOffset exDate,
        CancellationToken cancellationToken)
        => await WithBookAsync(book =>
        {
            if (book.Holdings.TryGetValue(symbol, out var holding) && holding.Quantity > 0)
            {
                // Only the shares held at the ex date multiply: oldShares is capped at the current
                // quantity. With 10 held, oldShares 6 and ratio 2, newShares = 10 + 6 × 1 = 16,
                // and an average of 100 becomes 10 × 100 / 16 = 62.5.
                var newShares = holding.Quantity + Math.Min(oldShares, holding.Quantity) * (ratio - 1);
                holding.AveragePrice = DbValues.Money(holding.Quantity * holding.AveragePrice / newShares);
                holding.Quantity = newShares;
            }
            foreach (var order in book.Orders.Where(o => o.Request.Symbol == symbol && IsOpen(o)
                         && o.SubmittedAt < exDate))
            {
                // Quantities multiply and prices divide by the same ratio. With ratio 2, an order
                // for 5 at 200 with 2 filled becomes 10 at 100 with 4 filled.
                order.Request = order.Request with
                {
                    Quantity = order.Request.Quantity * ratio,
                    LimitPrice = order.Request.LimitPrice is { } l ? l / ratio : null,
                    StopPrice = order.Request.StopPrice is { } s ? s / ratio : null
                };
                order.Filled *= ratio;
            }
            return true;
        }, cancellationToken).ConfigureAwait(false);

    public Task<DateTimeOffset> ServerTimeAsync(CancellationToken cancellationToken) => Task.FromResult(_clock.UtcNow);

    public async Task<AccountSnapshot> GetAccountAsync(CancellationToken cancellationToken)
    {
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Il valore del portafoglio usa il bid (o il costo medio senza quotazione); la disponibilità è il solo denaro
        decimal invested = 0;
        foreach (var (symbol, holding) in book.Holdings)
        {
            var quote = await _quotes(symbol, cancellationToken).ConfigureAwait(false);
            invested += holding.Quantity * (quote?.Bid ?? holding.AveragePrice);
        }
        var cash = book.Cash.GetValueOrDefault(_options.Currency);
        // Equity is cash in the account currency plus holdings at the bid. Cash in other
        // currencies is reported only in the balances dictionary.
        return new AccountSnapshot(_options.Currency, DbValues.Money(cash + invested),
            new Dictionary<string, decimal>(book.Cash), _clock.UtcNow) { BuyingPower = cash };
    }

    public async Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken cancellationToken)
    {
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        return book.Holdings.Where(h => h.Value.Quantity > 0)
            .Select(h => new BrokerPosition(h.Key, h.Value.Quantity, h.Value.AveragePrice)).ToList();
    }

    public async Task<IReadOnlyList<BrokerOrder>> GetOpenOrdersAsync(CancellationToken cancellationToken)
    {
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        return book.Orders.Where(IsOpen).Select(ToBroker).ToList();
    }

    public async Task<BrokerOrder> SubmitOrderAsync(OrderRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        BrokerOrder? result = null;
        string? rejection = null;
        await WithBookAsync(book =>
        {
            // Il rimando è idempotente: lo stesso id restituisce lo stesso ordine, come per gli altri broker
            var existing = book.Orders.FirstOrDefault(o => o.Request.ClientOrderId == request.ClientOrderId);
            if (existing is not null)
            {
                result = ToBroker(existing);
                return false;
            }
            rejection = Validate(book, request);
            // A rejected request is not stored. The exception is thrown only after the gate is
            // released.
            if (rejection is not null) return false;
            var now = _clock.UtcNow;
            var order = new PaperOrder
            {
                Request = request, BrokerOrderId = NextId(book, "O"),
                Status = OrderStatus.Submitted, SubmittedAt = now, ActiveAt = now + Latency(book.Sequence), UpdatedAt = now
            };
            book.Orders.Add(order);
            result = ToBroker(order);
            Publish(order, null);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        // result is set on both non-rejecting paths, so the null-forgiving operator holds.
        return rejection is null ? result! : throw new OrderRejectedException(
            $"Simulatore: ordine {request.ClientOrderId} rifiutato ({rejection}).", rejection);
    }

    public async Task CancelOrderAsync(string clientOrderId, string? symbol, CancellationToken cancellationToken)
    {
        // Pumping first lets an order that already matches fill before the cancellation is
        // applied.
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        await WithBookAsync(book =>
        {
            var order = book.Orders.FirstOrDefault(o => o.Request.ClientOrderId == clientOrderId);
            // Cancelling an unknown or closed order does nothing and raises no error.
            if (order is null || !IsOpen(order)) return false;
            Finish(order, OrderStatus.Canceled, "canceled");
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BrokerOrder?> GetOrderAsync(string clientOrderId, string? symbol,
        CancellationToken cancellationToken)
    {
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        var order = book.Orders.FirstOrDefault(o => o.Request.ClientOrderId == clientOrderId);
        return order is null ? null : ToBroker(order);
    }

    public async Task<IReadOnlyList<BrokerFill>> GetFillsAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        await PumpAsync(cancellationToken).ConfigureAwait(false);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        return book.Fills.Where(f => f.ExecutedAt >= since).ToList();
    }

    public async Task<IReadOnlyList<CashActivity>> GetCashActivitiesAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        return book.Activities.Where(a => a.At >= since).ToList();
    }

    public Task<KeyPermissions> GetKeyPermissionsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new KeyPermissions(true, true, false, "Simulatore interno: nessuna chiave."));

    /// <summary>Fa scadere gli ordini day aperti, come fa il broker in chiusura.</summary>
    public async Task ExpireDayOrdersAsync(CancellationToken cancellationToken)
        => await WithBookAsync(book =>
        {
            var changed = false;
            foreach (var o in book.Orders.Where(o => IsOpen(o) && o.Request.TimeInForce == TimeInForce.Day))
            {
                Finish(o, OrderStatus.Expired, "day_order_expired"); changed = true;
            }
            return changed;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Confronta ogni ordine aperto e già attivo con la quotazione corrente del suo strumento,
    /// usando solo quotazioni recenti e coerenti.</summary>
    public async Task PumpAsync(CancellationToken cancellationToken)
    {
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Quotes are fetched from a snapshot without holding the gate. An order submitted in
        // between for a new symbol finds no quote and waits for the next pump.
        var symbols = book.Orders.Where(IsOpen).Select(o => o.Request.Symbol).Distinct(StringComparer.Ordinal).ToList();
        var quotes = new Dictionary<string, Quote>(StringComparer.Ordinal);
        foreach (var symbol in symbols)
        {
            var quote = await _quotes(symbol, cancellationToken).ConfigureAwait(false);
            // A quote is used only if it is no older than QuoteMaxAge, has a positive bid and is
            // not crossed (ask below bid).
            if (quote is not null && _clock.UtcNow - quote.At <= _options.QuoteMaxAge
                && quote.Bid > 0 && quote.Ask >= quote.Bid) quotes[symbol] = quote;
        }
        await WithBookAsync(b =>
        {
            var now = _clock.UtcNow;
            var changed = false;
            foreach (var order in b.Orders.Where(o => IsOpen(o) && o.ActiveAt <= now).ToList())
                if (quotes.TryGetValue(order.Request.Symbol, out var quote)) changed |= Match(b, order, quote);
            // SeenUntil moves only when at least one fresh quote arrived or nothing is open. A gap
            // with only stale quotes therefore stays open for CatchUpAsync to replay from bars.
            if (quotes.Count > 0 || symbols.Count == 0) { b.SeenUntil = now; changed = true; }
            return changed;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Recupera l'assenza: gli acquisti aperti si annullano, le vendite aperte si eseguono sulla prima
    /// candela di un minuto, nella finestra non ancora osservata, che le avrebbe attivate.
    /// Restituisce il numero di ordini trattati.</summary>
    public async Task<int> CatchUpAsync(Func<string, DateTimeOffset, DateTimeOffset, CancellationToken, Task<IReadOnlyList<Bar>>> minuteBars,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(minuteBars);
        var book = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        var from = book.SeenUntil;
        var until = _clock.UtcNow;
        var bars = new Dictionary<string, IReadOnlyList<Bar>>(StringComparer.Ordinal);
        foreach (var symbol in book.Orders.Where(o => IsOpen(o) && o.Request.Side == OrderSide.Sell)
                     .Select(o => o.Request.Symbol).Distinct(StringComparer.Ordinal))
            bars[symbol] = (await minuteBars(symbol, from, until, cancellationToken).ConfigureAwait(false))
                .OrderBy(b => b.OpensAt).ToList();
        var handled = 0;
        await WithBookAsync(b =>
        {
            foreach (var order in b.Orders.Where(IsOpen).ToList())
            {
                // Open buys are never replayed, whatever their kind or time in force.
                if (order.Request.Side != OrderSide.Sell) { Finish(order, OrderStatus.Canceled, "canceled_after_absence"); handled++; continue; }
                foreach (var bar in bars.GetValueOrDefault(order.Request.Symbol) ?? Array.Empty<Bar>())
                {
                    if (bar.OpensAt < from) continue;
                    // Si ignorano le candele chiuse prima che l'ordine diventasse attivo
                    if (bar.OpensAt < order.ActiveAt.AddMinutes(-1)) continue;
                    // Converting a bar's double values to decimal throws OverflowException for NaN
                    // or out-of-range values.
                    var open = (decimal)bar.Open; var high = (decimal)bar.High; var low = (decimal)bar.Low;
                    var slip = SlippageBp(_instruments(order.Request.Symbol)) / 10000m;
                    // On a gap the bar's open is taken when it is worse than the stop or better
                    // than the limit. A limit sell needs the high strictly above the limit and is
                    // charged as maker.
                    decimal? price = order.Request.Kind switch
                    {
                        OrderKind.Market => open * (1 - slip),
                        OrderKind.Stop when low <= order.Request.StopPrice => Math.Min(open, order.Request.StopPrice!.Value) * (1 - slip),
                        OrderKind.Limit when high > order.Request.LimitPrice => Math.Max(open, order.Request.LimitPrice!.Value),
                        _ => null
                    };
                    if (price is null) continue;
                    // L'esecuzione si data a metà del minuto della candela, senza superare la fine della finestra
                    Execute(b, order, order.Request.Quantity - order.Filled, RoundAdverse(order, price.Value),
                        order.Request.Kind != OrderKind.Limit, bar.OpensAt.AddSeconds(30) < until ? bar.OpensAt.AddSeconds(30) : until);
                    handled++;
                    // Only the first triggering bar is used, and all of the remaining quantity is
                    // filled there (Execute still caps sells at the holding).
                    break;
                }
            }
            // SeenUntil advances to the end of the window even when no bar triggered, so the same
            // window is not replayed twice.
            b.SeenUntil = until;
            return true;
        }, cancellationToken).ConfigureAwait(false);
        return handled;
    }

    // ------------------------------------------------------------------ interno

    private bool Match(PaperBook book, PaperOrder order, Quote quote)
    {
        var req = order.Request;
        var slip = SlippageBp(_instruments(req.Symbol)) / 10000m;
        var remaining = req.Quantity - order.Filled;
        // Evaluated is set before the switch, so only the very first call sees firstLook. A limit
        // order that does not cross then becomes resting, and from then on it fills at its own
        // limit as maker.
        var firstLook = !order.Evaluated;
        order.Evaluated = true;
        switch (req.Kind)
        {
            case OrderKind.Market:
                var price = req.Side == OrderSide.Buy ? quote.Ask * (1 + slip) : quote.Bid * (1 - slip);
                return Execute(book, order, Available(quote, req.Side, remaining), RoundAdverse(order, price),
                    true, _clock.UtcNow);
            case OrderKind.Stop:
                // Uno stop di vendita scatta quando il bid tocca il livello ed esegue a mercato, con lo slittamento
                if (req.Side != OrderSide.Sell || quote.Bid > req.StopPrice) return false;
                // On a gap below the stop the bid is used, not the stop. With stop 50, bid 49.8
                // and 5 bp, the price is 49.8 × 0.9995 = 49.7751 before rounding.
                var stopReference = Math.Min(req.StopPrice!.Value, quote.Bid) * (1 - slip);
                return Execute(book, order, remaining, RoundAdverse(order, stopReference), true, _clock.UtcNow);
            default:
                var limit = req.LimitPrice!.Value;
                // The comparison is strict: a quote equal to the limit neither sweeps nor fills a
                // resting order.
                var crosses = req.Side == OrderSide.Buy ? quote.Ask < limit : quote.Bid > limit;
                if (firstLook && crosses)
                {
                    // Al primo controllo un post-only che incrocia viene cancellato; un limit semplice esegue come taker
                    if (req.PostOnly) { Finish(order, OrderStatus.Canceled, "post_only_would_take"); return true; }
                    // A taker sweep never pays worse than the limit. For a buy at limit 100 with
                    // ask 99.9 and 5 bp, the price is min(100, 99.9 × 1.0005 = 99.94995) before
                    // tick rounding.
                    var sweep = req.Side == OrderSide.Buy ? Math.Min(limit, quote.Ask * (1 + slip)) : Math.Max(limit, quote.Bid * (1 - slip));
                    return Execute(book, order, Available(quote, req.Side, remaining), RoundAdverse(order, sweep), true, _clock.UtcNow);
                }
                // Returning true without a fill persists the Evaluated and Resting flags.
                if (firstLook) { order.Resting = true; return true; }
                // In attesa: esegue al prezzo limite quando la quotazione lo incrocia
                return crosses && Execute(book, order, Available(quote, req.Side, remaining), limit, false, _clock.UtcNow);
        }
    }

    /// <summary>Limita la quantità a quella esposta sul lato opposto della quotazione, se nota.</summary>
    private static decimal Available(Quote quote, OrderSide side, decimal remaining)
    {
        var size = side == OrderSide.Buy ? quote.AskSize : quote.BidSize;
        // A missing or non-positive size means depth is unknown, and nothing is capped. With 10
        // remaining and ask size 3, 3 fill and the order stays PartiallyFilled.
        return size is > 0 ? Math.Min(remaining, size.Value) : remaining;
    }

    /// <summary>Applica un'esecuzione: aggiorna posizione e liquidità e registra il fill con la commissione.
    /// Restituisce falso se la quantità arrotondata al lotto o il prezzo non sono positivi.</summary>
    private bool Execute(PaperBook book, PaperOrder order, decimal quantity, decimal price, bool taker, DateTimeOffset at)
    {
        var req = order.Request;
        var instrument = _instruments(req.Symbol);
        // A partial size from Available can round down to zero here. Then the method returns false
        // and the order stays open unchanged.
        quantity = OrderRules.RoundDown(quantity, instrument is null ? 0m : OrderRules.LotOf(instrument));
        if (quantity <= 0 || price <= 0) return false;
        var notional = DbValues.Money(quantity * price);
        var quote = instrument?.QuoteCurrency ?? _options.Currency;
        var @base = instrument?.BaseCurrency ?? req.Symbol.Split('-', '/')[0];
        var feeRate = taker ? _options.TakerFee : _options.MakerFee;
        decimal fee; string feeCurrency;
        var holding = book.Holdings.TryGetValue(req.Symbol, out var h) ? h : book.Holdings[req.Symbol] = new PaperHolding();
        if (req.Side == OrderSide.Buy)
        {
            // The cash check covers the notional only. Returning true after Finish saves the
            // rejection, or the cancellation if part was already filled.
            if (book.Cash.GetValueOrDefault(quote) < notional)
            { Finish(order, order.Filled > 0 ? OrderStatus.Canceled : OrderStatus.Rejected, "insufficient_funds"); return true; }
            if (_options.FeeInKind) { fee = DbValues.Money(quantity * feeRate); feeCurrency = @base; }
            else
            {
                // Commissione percentuale più eventuale commissione per azione, arrotondata per eccesso al centesimo
                fee = DbValues.Money(notional * feeRate) + (_options.ShareFee > 0 ? OrderRules.RoundUp(quantity * _options.ShareFee, 0.01m) : 0);
                feeCurrency = quote;
            }
            // Con la commissione nello strumento acquistato la quantità accreditata è al netto della commissione
            var credited = quantity - (feeCurrency == @base ? fee : 0);
            // The average price is a weighted average: holding 10 at 100 and buying 10 at 110
            // gives (1000 + 1100) / 20 = 105.
            holding.AveragePrice = DbValues.Money(((holding.Quantity * holding.AveragePrice) + notional) / (holding.Quantity + credited));
            holding.Quantity += credited;
            book.Cash[quote] = book.Cash.GetValueOrDefault(quote) - notional - (feeCurrency == quote ? fee : 0);
        }
        else
        {
            // A sell may be partly filled down to what is held, even if the order asks for more.
            quantity = Math.Min(quantity, holding.Quantity); // il broker rifiuta la vendita allo scoperto altrimenti
            if (quantity <= 0) { Finish(order, OrderStatus.Rejected, "insufficient_quantity"); return true; }
            notional = DbValues.Money(quantity * price);
            fee = DbValues.Money(notional * feeRate);
            if (_options.SellValueFee > 0 || _options.ShareFee > 0)
                fee += OrderRules.RoundUp(notional * _options.SellValueFee, 0.01m) + OrderRules.RoundUp(quantity * _options.ShareFee, 0.01m);
            feeCurrency = quote;
            holding.Quantity -= quantity;
            book.Cash[quote] = book.Cash.GetValueOrDefault(quote) + notional - fee;
            // An emptied holding is dropped, so positions and valuation skip it.
            if (holding.Quantity <= 0) book.Holdings.Remove(req.Symbol);
        }
        order.Filled += quantity; order.FilledValue += notional;
        var fill = new BrokerFill(NextId(book, "F"), req.ClientOrderId, req.Symbol, req.Side,
            quantity, price, fee, feeCurrency, at);
        book.Fills.Add(fill);
        // An order is Filled once the filled quantity reaches the requested quantity; before that
        // it is PartiallyFilled.
        order.Status = order.Filled >= req.Quantity ? OrderStatus.Filled : OrderStatus.PartiallyFilled;
        order.UpdatedAt = at;
        Publish(order, fill);
        return true;
    }

    private string? Validate(PaperBook book, OrderRequest request)
    {
        var instrument = _instruments(request.Symbol);
        if (instrument is null) return "unknown_instrument";
        if (request.Quantity <= 0) return "zero_quantity";
        var lot = OrderRules.LotOf(instrument);
        if (OrderRules.RoundDown(request.Quantity, lot) != request.Quantity) return "quantity_not_on_lot";
        if (instrument.MinSize is > 0 && request.Quantity < instrument.MinSize.Value) return "below_min_size";
        var reference = request.LimitPrice ?? request.StopPrice;
        if (request.Kind == OrderKind.Limit && request.LimitPrice is null) return "no_price";
        if (request.Kind == OrderKind.Stop && (request.StopPrice is null || request.Side != OrderSide.Sell))
            return "stop_must_be_sell";
        if (reference is { } p && OrderRules.TickOf(instrument, p) is { } tick && OrderRules.RoundDown(p, tick) != p)
            return "price_not_on_tick";
        // Su Alpaca gli ordini frazionari devono essere day
        if (_options.Venue == "alpaca" && request.Quantity != decimal.Truncate(request.Quantity)
            && request.TimeInForce != TimeInForce.Day) return "fractional_orders_must_be_day";
        var live = book.Orders.Where(o => IsOpen(o) && o.Request.Symbol == request.Symbol).ToList();
        // Dove il broker lo vieta, un ordine che potrebbe incrociare un ordine aperto di segno opposto è rifiutato
        if (Capabilities.OppositeSideBlocked
            && live.Any(o => o.Request.Side != request.Side && WouldWashTrade(o.Request, request)))
            return "opposite_side_order_open";
        if (request.Side == OrderSide.Sell)
        {
            var committed = live.Where(o => o.Request.Side == OrderSide.Sell
                                             && (o.Request.Kind != OrderKind.Stop || _options.StopsReserveQuantity))
                                .Sum(o => o.Request.Quantity - o.Filled);
            var available = book.Holdings.GetValueOrDefault(request.Symbol)?.Quantity ?? 0;
            // Gli stop impegnano la quantità solo se le opzioni lo prevedono
            if (request.Quantity + (request.Kind != OrderKind.Stop || _options.StopsReserveQuantity ? committed : 0) > available)
                return "insufficient_quantity";
        }
        else if (request.Kind == OrderKind.Limit)
        {
            var quote = instrument.QuoteCurrency;
            if (request.Quantity * request.LimitPrice!.Value > book.Cash.GetValueOrDefault(quote)) return "insufficient_funds";
        }
        // Il nominale minimo non si verifica sugli stop
        if (request.Kind != OrderKind.Stop && reference is { } r && request.Quantity * r < OrderRules.MinimumNotionalOf(instrument)) return "below_min_notional";
        return null;
    }

    /// <summary>Vero se i due ordini potrebbero incrociarsi; fuori da due limit si assume di sì.</summary>
    private static bool WouldWashTrade(OrderRequest open, OrderRequest incoming)
    {
        if (open.Kind != OrderKind.Limit || incoming.Kind != OrderKind.Limit) return true;
        // When the open and incoming orders are both limits, they are blocked only if the buy
        // limit is at or above the sell limit. An open sell at 101 with an incoming buy at 100 is
        // allowed.
        var (buy, sell) = incoming.Side == OrderSide.Buy ? (incoming.LimitPrice, open.LimitPrice) : (open.LimitPrice, incoming.LimitPrice);
        return buy >= sell;
    }

    /// <summary>Arrotonda al tick in senso sfavorevole al cliente: per eccesso negli acquisti,
    /// per difetto nelle vendite.</summary>
    private decimal RoundAdverse(PaperOrder order, decimal price)
    {
        var tick = _instruments(order.Request.Symbol)?.TickSize;
        // The price goes through DbValues.Money first and only then onto the tick. A buy moves to
        // the tick at or above, a sell to the tick at or below.
        price = DbValues.Money(price);
        if (tick is null or <= 0) return price;
        return order.Request.Side == OrderSide.Buy ? OrderRules.RoundUp(price, tick.Value) : OrderRules.RoundDown(price, tick.Value);
    }

    private void Finish(PaperOrder order, OrderStatus status, string reason)
    {
        // An order with some quantity filled is never marked Rejected, only Canceled, so its fills
        // stay consistent with its status.
        order.Status = order.Filled > 0 && status == OrderStatus.Rejected ? OrderStatus.Canceled : status;
        order.Reason = reason;
        order.UpdatedAt = _clock.UtcNow;
        Publish(order, null);
    }

    /// <summary>
    /// The channel is unbounded, so the write never fails for lack of space. Publishing under the
    /// gate keeps updates in the order of changes.
    /// </summary>
    private void Publish(PaperOrder order, BrokerFill? fill)
        => _updates.Writer.TryWrite(new OrderUpdate(ToBroker(order), fill));

    private static bool IsOpen(PaperOrder order) => order.Status is OrderStatus.Submitted or OrderStatus.PartiallyFilled;

    private static BrokerOrder ToBroker(PaperOrder o) => new(o.Request.ClientOrderId, o.BrokerOrderId,
        o.Request.Symbol, o.Request.Side, o.Request.Kind, o.Request.Quantity, o.Status, o.Filled, o.UpdatedAt)
    { LimitPrice = o.Request.LimitPrice, StopPrice = o.Request.StopPrice, TimeInForce = o.Request.TimeInForce,
      AverageFillPrice = o.Filled > 0 ? DbValues.Money(o.FilledValue / o.Filled) : null, Reason = o.Reason };

    private TimeSpan Latency(long sequence)
    {
        // The delay is derived only from Seed and the sequence, so a given seed and the same
        // sequence of operations always give the same delays. Every NextId call (deposits, fills,
        // orders) advances the sequence. The object initializer calls NextId before Latency, so
        // this is the number just assigned to the order.
        var mix = _options.Seed + (ulong)(sequence * unchecked((long)0x9E3779B97F4A7C15UL));
        mix = (mix ^ mix >> 30) * 0xBF58476D1CE4E5B9UL;
        mix = (mix ^ mix >> 27) * 0x94D049BB133111EBUL;
        mix ^= mix >> 31;
        var range = (_options.MaxLatency - _options.MinLatency).Ticks;
        // The modulo keeps the result below range, so MaxLatency itself is never reached. With Min
        // 100 ms and Max 300 ms the delay falls in [100 ms, 300 ms). When Max is not above Min,
        // the delay is always MinLatency.
        return _options.MinLatency + TimeSpan.FromTicks(range <= 0 ? 0 : (long)(mix % (ulong)range));
    }

    private static string NextId(PaperBook book, string prefix)
        => "SIM" + prefix + (++book.Sequence).ToString("D8", CultureInfo.InvariantCulture);

    private async Task<PaperBook> SnapshotAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // Una copia per chiamante: i consumatori leggono la copia, non il libro durante un'operazione
            return JsonSerializer.Deserialize<PaperBook>(JsonSerializer.Serialize(_book))!;
        }
        finally { _gate.Release(); }
    }

    private async Task WithBookAsync(Func<PaperBook, bool> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // The change runs and is saved while the gate is held, so saves follow the order of
            // changes. Returning false skips the save.
            if (change(_book) && _store is not null) await _store.SaveAsync(_book, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // This is only reached with the gate held, so the store is loaded at most once.
        if (_loaded) return;
        var loaded = _store is null ? null : await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // un libro nuovo non recupera il tempo precedente alla sua creazione
        _book = loaded ?? new PaperBook { SeenUntil = _clock.UtcNow };
        _loaded = true;
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>Aggiornamenti degli ordini e delle esecuzioni, nell'ordine in cui avvengono.</summary>
    public async IAsyncEnumerable<OrderUpdate> StreamOrderUpdatesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Each update is delivered to one reader only. Concurrent streams split the updates
        // between them rather than each receiving all of them.
        while (await _updates.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            while (_updates.Reader.TryRead(out var update)) yield return update;
    }
}
