// Stand-in for the outside servers: the in-memory account of the OKX and Alpaca stand-ins. Not a broker.
namespace Torlefen.Stubs;

/// <summary>An order held by the stand-in, in the venue-neutral words the two venues are mapped from.</summary>
public sealed class StandInOrder
{
    public required string Id { get; init; }
    public required string ClientId { get; init; }
    public required string Symbol { get; init; }
    public required string Side { get; init; }            // buy | sell
    /// <summary>market, limit, post_only, ioc, fok, stop, or trigger (an OKX algo order).</summary>
    public required string Type { get; init; }
    public required decimal Quantity { get; init; }
    public decimal? Limit { get; init; }
    public decimal? Stop { get; init; }
    public string Tif { get; init; } = "gtc";
    /// <summary>The OKX algo order type (trigger, conditional) of a trigger order.</summary>
    public string? AlgoType { get; init; }
    public required DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; set; }
    public decimal Filled { get; set; }
    public decimal Value { get; set; }
    public decimal Fee { get; set; }
    public string FeeCurrency { get; set; } = "";
    /// <summary>live, filled, canceled, rejected; an algo order becomes effective once triggered.</summary>
    public string State { get; set; } = "live";
    public bool Seen { get; set; }
    /// <summary>For an algo order, the order it placed when it triggered.</summary>
    public StandInOrder? Child { get; set; }
    /// <summary>For an order an algo order placed, that algo order.</summary>
    public StandInOrder? Parent { get; init; }
    public bool IsOpen => State == "live";
    public decimal? AveragePrice => Filled > 0 ? Math.Round(Value / Filled, 8) : null;
}

public sealed record StandInFill(string Id, StandInOrder Order, decimal Quantity, decimal Price, decimal Fee,
    string FeeCurrency, bool Maker, DateTimeOffset At);

/// <summary>A change of one currency's balance: trade, deposit. OKX calls them bills, Alpaca activities.</summary>
public sealed record Movement(string Id, string Currency, decimal Change, decimal Balance, string Kind,
    DateTimeOffset At, string? Symbol = null, string? OrderId = null, decimal Fee = 0);

/// <summary>
/// One account: balances, orders and fills, filling orders against the computed quotes. Market
/// orders take the quote, a limit takes it when crossed on arrival and otherwise rests and fills at
/// its own price once crossed, stops and triggers fire at the quote once touched.
/// </summary>
public sealed class Book
{
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string, DateTimeOffset, (decimal Bid, decimal Ask, bool Open)> _quote;
    private readonly Func<string, (string Base, string Quote)> _pair;
    private readonly decimal _maker, _taker;
    private readonly bool _feeInKind;
    private long _sequence;

    public Book(Func<DateTimeOffset> now, Func<string, DateTimeOffset, (decimal Bid, decimal Ask, bool Open)> quote,
        Func<string, (string Base, string Quote)> pair, IReadOnlyDictionary<string, decimal> deposit,
        decimal maker, decimal taker, bool feeInKind)
    {
        _now = now;
        _quote = quote;
        _pair = pair;
        _maker = maker;
        _taker = taker;
        _feeInKind = feeInKind;
        Created = now();
        foreach (var (currency, amount) in deposit) Move(currency, amount, "deposit", Created);
    }

    public object Gate { get; } = new();
    public DateTimeOffset Created { get; }
    public Dictionary<string, decimal> Balances { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, decimal> Cost { get; } = new(StringComparer.Ordinal);
    public List<StandInOrder> Orders { get; } = [];
    public List<StandInFill> Fills { get; } = [];
    public List<Movement> Movements { get; } = [];

    /// <summary>Raised outside the lock after an order changed, with the fill that changed it if any.</summary>
    public event Action<StandInOrder, StandInFill?>? Changed;

    public string NextId() => (700_000_000_000_000_000L + Interlocked.Increment(ref _sequence)).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public (string Base, string Quote) Pair(string symbol) => _pair(symbol);

    /// <summary>What is free to use: the balance less what open orders hold.</summary>
    public decimal Available(string currency)
    {
        lock (Gate)
        {
            var held = 0m;
            foreach (var o in Orders.Where(o => o.IsOpen && o.Type != "trigger"))
            {
                var (b, q) = _pair(o.Symbol);
                var left = o.Quantity - o.Filled;
                if (o.Side == "sell" && b == currency) held += left;
                if (o.Side == "buy" && q == currency) held += left * (o.Limit ?? o.Stop ?? _quote(o.Symbol, _now()).Ask);
            }
            return Balances.GetValueOrDefault(currency) - held;
        }
    }

    /// <summary>
    /// Takes an order, or says why not: insufficient, post_only_would_take. The first look at the
    /// market happens at once.
    /// </summary>
    public string? Place(StandInOrder order)
    {
        var (b, q) = _pair(order.Symbol);
        var quote = _quote(order.Symbol, _now());
        if (order.Type == "post_only" && (order.Side == "buy" ? quote.Ask <= order.Limit : quote.Bid >= order.Limit))
            return "post_only_would_take";
        if (order.Type != "trigger" && order.Side == "buy"
            && Available(q) < order.Quantity * (order.Limit ?? order.Stop ?? quote.Ask) * (1 + _taker))
            return "insufficient";
        if (order.Type != "trigger" && order.Side == "sell" && Available(b) < order.Quantity)
            return "insufficient";
        lock (Gate) Orders.Add(order);
        Changed?.Invoke(order, null);
        Step();
        return null;
    }

    public bool Cancel(StandInOrder order)
    {
        lock (Gate)
        {
            if (!order.IsOpen) return false;
            order.State = "canceled";
            order.Updated = _now();
        }
        Changed?.Invoke(order, null);
        return true;
    }

    /// <summary>Fills what the market now allows; called on every request and once a second.</summary>
    public void Step()
    {
        var now = _now();
        var changes = new List<(StandInOrder, StandInFill?)>();
        lock (Gate)
        {
            foreach (var order in Orders.Where(o => o.IsOpen).ToList())
            {
                // Nothing fills while the venue is closed.
                var quote = _quote(order.Symbol, now);
                if (!quote.Open) continue;
                var first = !order.Seen;
                order.Seen = true;
                var price = order.Side == "buy" ? quote.Ask : quote.Bid;
                var crosses = order.Limit is { } limit && (order.Side == "buy" ? quote.Ask <= limit : quote.Bid >= limit);
                switch (order.Type)
                {
                    case "market":
                        changes.Add(Execute(order, price, maker: false, now));
                        break;
                    case "stop" or "trigger":
                        if (order.Side == "sell" ? quote.Bid > order.Stop : quote.Ask < order.Stop) break;
                        if (order.Type == "stop")
                        {
                            changes.Add(Execute(order, price, maker: false, now));
                            break;
                        }
                        // An algo order places its own order once triggered: at market, or at its price.
                        order.State = "effective";
                        order.Updated = now;
                        order.Child = new StandInOrder
                        {
                            Id = NextId(), ClientId = "", Symbol = order.Symbol, Side = order.Side,
                            Type = order.Limit is null ? "market" : "limit", Quantity = order.Quantity,
                            Limit = order.Limit, Created = now, Updated = now, Parent = order,
                        };
                        Orders.Add(order.Child);
                        changes.Add((order, null));
                        // A limit that does not cross yet takes its first look on the next step.
                        if (order.Limit is null || crosses) changes.Add(Execute(order.Child, price, maker: false, now));
                        break;
                    default:
                        if (first && crosses) changes.Add(Execute(order, price, maker: false, now));
                        else if (first && order.Type is "ioc" or "fok") changes.Add(Finish(order, "canceled", now));
                        else if (!first && crosses) changes.Add(Execute(order, order.Limit!.Value, maker: true, now));
                        break;
                }
            }
        }
        foreach (var (order, fill) in changes) Changed?.Invoke(order, fill);
    }

    private (StandInOrder, StandInFill?) Finish(StandInOrder order, string state, DateTimeOffset now)
    {
        order.State = state;
        order.Updated = now;
        return (order, null);
    }

    /// <summary>Fills the whole remainder at <paramref name="price"/>, if the balance covers it.</summary>
    private (StandInOrder, StandInFill?) Execute(StandInOrder order, decimal price, bool maker, DateTimeOffset now)
    {
        var (b, q) = _pair(order.Symbol);
        var quantity = order.Quantity - order.Filled;
        var notional = Math.Round(quantity * price, 8);
        var rate = maker ? _maker : _taker;
        decimal fee;
        string feeCurrency;
        if (order.Side == "buy")
        {
            fee = _feeInKind ? Math.Round(quantity * rate, 10) : Math.Round(notional * rate, 8);
            feeCurrency = _feeInKind ? b : q;
            if (Balances.GetValueOrDefault(q) < notional + (feeCurrency == q ? fee : 0))
                return Finish(order, order.Filled > 0 ? "canceled" : "rejected", now);
            var credited = quantity - (feeCurrency == b ? fee : 0);
            var held = Balances.GetValueOrDefault(b);
            Cost[b] = held + credited > 0 ? (held * Cost.GetValueOrDefault(b) + notional) / (held + credited) : 0;
            Move(q, -notional - (feeCurrency == q ? fee : 0), "trade", now, order, feeCurrency == q ? fee : 0);
            Move(b, credited, "trade", now, order, feeCurrency == b ? fee : 0);
        }
        else
        {
            fee = Math.Round(notional * rate, 8);
            feeCurrency = q;
            if (Balances.GetValueOrDefault(b) < quantity) return Finish(order, "canceled", now);
            Move(b, -quantity, "trade", now, order);
            Move(q, notional - fee, "trade", now, order, fee);
        }
        order.Filled += quantity;
        order.Value += notional;
        order.Fee += fee;
        order.FeeCurrency = feeCurrency;
        order.State = "filled";
        order.Updated = now;
        var fill = new StandInFill(NextId(), order, quantity, price, fee, feeCurrency, maker, now);
        Fills.Add(fill);
        return (order, fill);
    }

    private void Move(string currency, decimal change, string kind, DateTimeOffset at, StandInOrder? order = null, decimal fee = 0)
    {
        var balance = Balances.GetValueOrDefault(currency) + change;
        Balances[currency] = balance;
        Movements.Add(new(NextId(), currency, change, balance, kind, at, order?.Symbol, order?.Id, fee));
    }
}
