// Stand-in for OKX's v5 interface (REST and WebSocket), answering the calls Torlefen makes. It is not
// OKX: prices are computed, orders live in memory and fill against those prices.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torlefen.Stubs;

public static class OkxStandIn
{
    public static readonly string[] Hosts = ["eea.okx.com", "wseea.okx.com", "wseeapap.okx.com"];

    /// <summary>The one key the stand-in accepts.</summary>
    public const string Key = "stand-in-okx-key", Secret = "STAND-IN-OKX-SECRET", Passphrase = "Stand-in-1";

    private static readonly string[] Bases = ["BTC", "ETH", "SOL", "XRP", "DOGE", "ADA", "LTC", "LINK", "DOT", "AVAX", "PEPE", "USDC"];
    private static readonly string[] QuoteCurrencies = ["EUR", "USDT", "USDC"];
    private static readonly string[] Swaps = ["BTC-USDT-SWAP", "ETH-USDT-SWAP", "SOL-USDT-SWAP"];
    private static readonly string[] OrderTypes = ["market", "limit", "post_only", "ioc", "fok"];
    private const decimal MakerFee = 0.001m, TakerFee = 0.002m;

    public static IEnumerable<string> Spot => from b in Bases from q in QuoteCurrencies where b != q select b + "-" + q;

    private static (string Base, string Quote) Pair(string instId) => instId.Split('-') is [var b, var q, ..] ? (b, q) : (instId, "USDT");

    private static bool IsSpot(string instId) => Spot.Contains(instId);

    private static DateTimeOffset Listed(string instId)
        => new DateTimeOffset(2018, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Math.Floor(1800 * Prices.Unit(instId, 9, 0))).AddHours(8);

    /// <summary>Tick, lot and minimum size, fixed as a venue keeps them: from the price at one fixed instant.</summary>
    private static (decimal Tick, decimal Lot, decimal Min) Sizes(string instId)
    {
        var price = Prices.Of(Pair(instId).Base, Pair(instId).Quote, new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var lot = (decimal)Math.Pow(10, -Math.Clamp((int)Math.Round(Math.Log10(price)) + 3, 0, 8));
        return (Prices.Tick(price), lot, Math.Max(lot, (decimal)Math.Pow(10, Math.Ceiling(Math.Log10(1 / price)))));
    }

    private static IResult Ok(object data) => Json.Reply(new { code = "0", msg = "", data });

    private static IResult Error(string code, string msg, int status = 200) => Json.Reply(new { code, msg, data = Array.Empty<object>() }, status);

    private static string T(decimal value) => Prices.Text(value);

    public static void Map(WebApplication app, StandInState state)
    {
        var okx = app.MapGroup("").RequireHost(Hosts);
        okx.MapGet("/api/v5/public/time", () => Ok(new[] { new { ts = Json.Ms(state.Now()) } }));
        okx.MapGet("/api/v5/public/instruments", (HttpRequest r) => Instruments(r));
        okx.MapGet("/api/v5/market/ticker", (HttpRequest r) =>
            IsSpot(r.Query("instId")) || Swaps.Contains(r.Query("instId"))
                ? Ok(new[] { Ticker(r.Query("instId"), state.Now()) })
                : Error("51001", "Instrument ID does not exist"));
        okx.MapGet("/api/v5/market/candles", (HttpRequest r) => Candles(r, state.Now(), history: false));
        okx.MapGet("/api/v5/market/history-candles", (HttpRequest r) => Candles(r, state.Now(), history: true));
        okx.MapGet("/api/v5/public/funding-rate", (HttpRequest r) => Funding(r.Query("instId"), state.Now()));
        okx.MapGet("/api/v5/public/open-interest", (HttpRequest r) => OpenInterest(r.Query("instId"), state.Now()));

        okx.MapGet("/api/v5/account/balance", (HttpRequest r) => Private(r, state, (book, _) => Balance(book, r.Query("ccy"), state.Now())));
        okx.MapGet("/api/v5/account/config", (HttpRequest r) => Private(r, state, (_, _) => Ok(new[] { new
        {
            // These values are fixed and the same for live and demo, whereas OKX reports the
            // account's own settings.
            uid = "44000000000000001", mainUid = "44000000000000001", acctLv = "1", posMode = "net_mode", autoLoan = false,
            level = "Lv1", perm = "read_only,trade", label = "stand-in", ip = "", roleType = "0", kycLv = "2",
        } })));
        okx.MapGet("/api/v5/account/bills", (HttpRequest r) => Private(r, state, (book, _) => Bills(book, r)));
        // OKX splits bills and bills-archive by how far back they reach; here both return the
        // whole in-memory movement list, with no age limit.
        okx.MapGet("/api/v5/account/bills-archive", (HttpRequest r) => Private(r, state, (book, _) => Bills(book, r)));
        okx.MapPost("/api/v5/trade/order", (HttpRequest r) => Private(r, state, (book, body) => PlaceOrder(book, body, state.Now())));
        // The instId in the query is ignored when looking up an order, whereas OKX requires it for
        // this call.
        okx.MapGet("/api/v5/trade/order", (HttpRequest r) => Private(r, state, (book, _) =>
            Find(book, r.Query("ordId"), r.Query("clOrdId"), algo: false) is { } o ? Ok(new[] { Order(book, o) }) : Error("51603", "Order does not exist")));
        okx.MapPost("/api/v5/trade/cancel-order", (HttpRequest r) => Private(r, state, (book, body) => CancelOrder(book, body)));
        okx.MapGet("/api/v5/trade/orders-pending", (HttpRequest r) => Private(r, state, (book, _) =>
            Ok(Listed(book, r, o => o.IsOpen && o.Type != "trigger").Select(o => Order(book, o)).ToList())));
        okx.MapGet("/api/v5/trade/orders-history", (HttpRequest r) => Private(r, state, (book, _) =>
            Ok(Listed(book, r, o => !o.IsOpen && o.Type != "trigger" && (r.Query("state").Length == 0 || OkxState(o) == r.Query("state"))).Select(o => Order(book, o)).ToList())));
        okx.MapGet("/api/v5/trade/fills", (HttpRequest r) => Private(r, state, (book, _) => Fills(book, r)));
        // As with bills, OKX serves recent fills on fills and older ones on fills-history; here
        // both read the same list, with no age limit.
        okx.MapGet("/api/v5/trade/fills-history", (HttpRequest r) => Private(r, state, (book, _) => Fills(book, r)));
        okx.MapPost("/api/v5/trade/order-algo", (HttpRequest r) => Private(r, state, (book, body) => PlaceAlgo(book, body, state.Now())));
        okx.MapGet("/api/v5/trade/order-algo", (HttpRequest r) => Private(r, state, (book, _) =>
            Find(book, r.Query("algoId"), r.Query("algoClOrdId"), algo: true) is { } o ? Ok(new[] { Algo(o) }) : Error("51603", "Order does not exist")));
        okx.MapPost("/api/v5/trade/cancel-algos", (HttpRequest r) => Private(r, state, (book, body) => CancelAlgos(book, body)));
        okx.MapGet("/api/v5/trade/orders-algo-pending", (HttpRequest r) => Private(r, state, (book, _) =>
            Ok(Listed(book, r, o => o.Type == "trigger" && o.IsOpen && (r.Query("ordType").Length == 0 || o.AlgoType == r.Query("ordType"))).Select(Algo).ToList())));
        okx.MapGet("/api/v5/trade/orders-algo-history", (HttpRequest r) => Private(r, state, (book, _) =>
            Ok(Listed(book, r, o => o.Type == "trigger" && !o.IsOpen && (r.Query("state").Length == 0 || o.State == r.Query("state"))
                && (r.Query("algoId").Length == 0 || o.Id == r.Query("algoId"))).Select(Algo).ToList())));

        okx.Map("/ws/v5/public", context => Stream(context, state, business: false));
        okx.Map("/ws/v5/business", context => Stream(context, state, business: true));
        okx.Map("/ws/v5/private", context => PrivateStream(context, state));
    }

    // ----- public -------------------------------------------------------------------------------

    private static IResult Instruments(HttpRequest r)
    {
        var type = r.Query("instType");
        // Only SPOT and SWAP are served; the other instrument types OKX lists, such as FUTURES and
        // OPTION, get error 51000 here.
        if (type is not ("SPOT" or "SWAP")) return Error("51000", "Parameter instType error");
        var ids = (type == "SPOT" ? Spot : Swaps).Where(id => r.Query("instId").Length == 0 || id == r.Query("instId"));
        return Ok(ids.Select(id =>
        {
            var (b, q) = Pair(id);
            var (tick, lot, min) = Sizes(id);
            if (type == "SWAP") (lot, min) = (1m, 1m);   // whole contracts
            return new Dictionary<string, string>
            {
                ["instType"] = type, ["instId"] = id, ["uly"] = type == "SWAP" ? b + "-" + q : "",
                ["baseCcy"] = type == "SPOT" ? b : "", ["quoteCcy"] = type == "SPOT" ? q : "", ["settleCcy"] = type == "SWAP" ? q : "",
                ["ctVal"] = type == "SWAP" ? "0.01" : "", ["tickSz"] = T(tick),
                ["lotSz"] = T(lot), ["minSz"] = T(min), ["state"] = "live", ["listTime"] = Json.Ms(Listed(id)),
            };
        }).ToList());
    }

    private static Dictionary<string, string> Ticker(string instId, DateTimeOffset now)
    {
        var (b, q) = Pair(instId);
        var quote = Prices.Quote(b, q, now);
        var day = Prices.Bar(b, q, now.AddDays(-1), TimeSpan.FromDays(1));
        var last = Math.Round(quote.Bid + (quote.Ask - quote.Bid) * (decimal)Prices.Unit(instId, 10, now.ToUnixTimeSeconds()), Prices.Decimals((double)quote.Bid));
        return new()
        {
            ["instType"] = instId.EndsWith("-SWAP", StringComparison.Ordinal) ? "SWAP" : "SPOT", ["instId"] = instId,
            ["last"] = T(last), ["lastSz"] = T(quote.BidSize), ["askPx"] = T(quote.Ask), ["askSz"] = T(quote.AskSize),
            ["bidPx"] = T(quote.Bid), ["bidSz"] = T(quote.BidSize), ["open24h"] = T(day.Open), ["high24h"] = T(day.High),
            ["low24h"] = T(day.Low), ["vol24h"] = T(day.Volume), ["volCcy24h"] = T(Math.Round(day.Volume * day.Close, 2)),
            ["sodUtc0"] = T(Prices.Round(Prices.Of(b, q, new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero)))),
            ["ts"] = Json.Ms(now),
        };
    }

    /// <summary>Bar length and where its bars start: daily bars without "utc" open at Hong Kong midnight.</summary>
    private static (TimeSpan Length, TimeSpan Offset)? Bar(string bar) => bar switch
    {
        "1m" => (TimeSpan.FromMinutes(1), TimeSpan.Zero), "3m" => (TimeSpan.FromMinutes(3), TimeSpan.Zero),
        "5m" => (TimeSpan.FromMinutes(5), TimeSpan.Zero), "15m" => (TimeSpan.FromMinutes(15), TimeSpan.Zero),
        "30m" => (TimeSpan.FromMinutes(30), TimeSpan.Zero), "1H" => (TimeSpan.FromHours(1), TimeSpan.Zero),
        "2H" => (TimeSpan.FromHours(2), TimeSpan.Zero), "4H" => (TimeSpan.FromHours(4), TimeSpan.Zero),
        "6Hutc" => (TimeSpan.FromHours(6), TimeSpan.Zero), "12Hutc" => (TimeSpan.FromHours(12), TimeSpan.Zero),
        "1Dutc" => (TimeSpan.FromDays(1), TimeSpan.Zero), "1D" => (TimeSpan.FromDays(1), TimeSpan.FromHours(16)),
        _ => null,
    };

    private static DateTimeOffset Floor(DateTimeOffset at, TimeSpan length, TimeSpan offset)
    {
        var ticks = at.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks - offset.Ticks;
        return DateTimeOffset.UnixEpoch + offset + TimeSpan.FromTicks(ticks - ((ticks % length.Ticks) + length.Ticks) % length.Ticks);
    }

    private static string[] Candle(string instId, DateTimeOffset start, TimeSpan length, DateTimeOffset now)
    {
        var (b, q) = Pair(instId);
        var end = start + length;
        var bar = Prices.Bar(b, q, start, (end > now ? now : end) - start);
        return [Json.Ms(start), T(bar.Open), T(bar.High), T(bar.Low), T(bar.Close), T(bar.Volume),
            T(Math.Round(bar.Volume * bar.Close, 4)), T(Math.Round(bar.Volume * bar.Close, 4)), end <= now ? "1" : "0"];
    }

    /// <summary>
    /// Newest first, older than 'after' and newer than 'before'. The recent endpoint keeps the last
    /// 1440 bars with the one still forming; the history endpoint only closed bars, from the listing on.
    /// </summary>
    private static IResult Candles(HttpRequest r, DateTimeOffset now, bool history)
    {
        var instId = r.Query("instId");
        if (!IsSpot(instId) && !Swaps.Contains(instId)) return Error("51001", "Instrument ID does not exist");
        if (Bar(r.Query("bar").Length == 0 ? "1m" : r.Query("bar")) is not var (length, offset)) return Error("51000", "Parameter bar error");
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 100, 1, history ? 100 : 300);
        var current = Floor(now, length, offset);
        var newest = history && current + length > now ? current - length : current;
        if (long.TryParse(r.Query("after"), out var after))
            newest = Min(newest, Floor(DateTimeOffset.FromUnixTimeMilliseconds(after - 1), length, offset));
        var oldest = history ? Listed(instId) : current - length * 1439;
        long.TryParse(r.Query("before"), out var before);
        var rows = new List<string[]>();
        for (var start = newest; rows.Count < limit && start >= oldest && start.ToUnixTimeMilliseconds() > before; start -= length)
            rows.Add(Candle(instId, start, length, now));
        return Ok(rows);
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    private static IResult Funding(string instId, DateTimeOffset now)
    {
        if (!Swaps.Contains(instId)) return Error("51001", "Instrument ID does not exist");
        var period = now.ToUnixTimeSeconds() / 28_800;
        var next = DateTimeOffset.FromUnixTimeSeconds((period + 1) * 28_800);
        var rate = Math.Round((decimal)(Prices.Unit(instId, 11, period) - 0.35) * 0.0004m, 10);
        return Ok(new[] { new
        {
            instType = "SWAP", instId, method = "current_period", fundingRate = T(rate),
            nextFundingRate = "", fundingTime = Json.Ms(next), nextFundingTime = Json.Ms(next.AddHours(8)), ts = Json.Ms(now),
        } });
    }

    private static IResult OpenInterest(string instId, DateTimeOffset now)
    {
        if (!Swaps.Contains(instId)) return Error("51001", "Instrument ID does not exist");
        var (b, q) = Pair(instId);
        var coins = Math.Round((decimal)(1_000_000_000 / Prices.Usd(b, now) * (0.8 + 0.4 * Prices.Unit(instId, 12, now.ToUnixTimeSeconds() / 3600))), 2);
        return Ok(new[] { new
        {
            instType = "SWAP", instId, oi = T(coins * 100), oiCcy = T(coins), oiUsd = T(Math.Round(coins * (decimal)Prices.Usd(b, now), 2)), ts = Json.Ms(now),
        } });
    }

    // ----- private ------------------------------------------------------------------------------

    private static Book Account(StandInState state, bool demo) => state.Book(demo ? "okx-demo" : "okx-live", () => new Book(
        state.Now, (symbol, at) => Prices.Quote(Pair(symbol).Base, Pair(symbol).Quote, at) is var q ? (q.Bid, q.Ask, true) : default,
        Pair, new Dictionary<string, decimal> { ["EUR"] = 10_000m }, MakerFee, TakerFee, feeInKind: true));

    private static string Sign(string text)
        => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(text)));

    /// <summary>Checks the four headers as OKX does, then runs the call on the account of the environment.</summary>
    private static async Task<IResult> Private(HttpRequest r, StandInState state, Func<Book, string, IResult> call)
    {
        var body = await Json.BodyAsync(r).ConfigureAwait(false);
        string key = r.Headers["OK-ACCESS-KEY"].ToString(), sign = r.Headers["OK-ACCESS-SIGN"].ToString(),
            stamp = r.Headers["OK-ACCESS-TIMESTAMP"].ToString(), passphrase = r.Headers["OK-ACCESS-PASSPHRASE"].ToString();
        if (key.Length == 0) return Error("50103", "Request header OK-ACCESS-KEY cannot be empty.", 401);
        if (sign.Length == 0) return Error("50106", "Request header OK-ACCESS-SIGN cannot be empty.", 401);
        if (stamp.Length == 0) return Error("50107", "Request header OK-ACCESS-TIMESTAMP cannot be empty.", 401);
        if (passphrase.Length == 0) return Error("50104", "Request header OK-ACCESS-PASSPHRASE cannot be empty.", 401);
        if (!DateTimeOffset.TryParseExact(stamp, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at))
            return Error("50112", "Invalid OK-ACCESS-TIMESTAMP", 401);
        if ((state.Now() - at).Duration() > TimeSpan.FromSeconds(30)) return Error("50102", "Timestamp request expired", 401);
        if (key != Key) return Error("50111", "Invalid OK-ACCESS-KEY", 401);
        if (passphrase != Passphrase) return Error("50105", "Request header OK-ACCESS-PASSPHRASE incorrect.", 401);
        if (sign != Sign(stamp + r.Method.ToUpperInvariant() + r.Path.ToUriComponent() + r.QueryString.Value + body))
            return Error("50113", "Invalid Sign", 401);
        var book = Account(state, r.Headers["x-simulated-trading"] == "1");
        book.Step();
        return call(book, body);
    }

    private static string OkxState(StandInOrder o) => o.State switch
    {
        "live" => o.Filled > 0 ? "partially_filled" : "live",
        "filled" => "filled",
        _ => "canceled",
    };

    private static Dictionary<string, string> Order(Book book, StandInOrder o, StandInFill? fill = null)
    {
        lock (book.Gate) fill ??= book.Fills.LastOrDefault(f => f.Order == o);
        return new()
        {
            ["instType"] = "SPOT", ["instId"] = o.Symbol, ["ordId"] = o.Id, ["clOrdId"] = o.ClientId, ["tag"] = "",
            ["px"] = o.Limit is { } px ? T(px) : "", ["sz"] = T(o.Quantity), ["ordType"] = o.Type, ["side"] = o.Side,
            ["tdMode"] = "cash", ["state"] = OkxState(o), ["accFillSz"] = T(o.Filled),
            ["avgPx"] = o.AveragePrice is { } avg ? T(avg) : "", ["fillPx"] = fill is null ? "" : T(fill.Price),
            ["fillSz"] = fill is null ? "" : T(fill.Quantity), ["tradeId"] = fill?.Id ?? "",
            ["fillTime"] = fill is null ? "" : Json.Ms(fill.At), ["fillFee"] = fill is null ? "" : T(-fill.Fee),
            ["fillFeeCcy"] = fill?.FeeCurrency ?? "", ["execType"] = fill is null ? "" : fill.Maker ? "M" : "T",
            ["fee"] = T(-o.Fee), ["feeCcy"] = o.FeeCurrency.Length > 0 ? o.FeeCurrency : o.Side == "buy" ? Pair(o.Symbol).Base : Pair(o.Symbol).Quote,
            ["algoId"] = o.Parent?.Id ?? "", ["algoClOrdId"] = o.Parent?.ClientId ?? "",
            ["cancelSource"] = "", ["cTime"] = Json.Ms(o.Created), ["uTime"] = Json.Ms(o.Updated),
        };
    }

    private static Dictionary<string, string> Algo(StandInOrder o)
    {
        var child = o.Child;
        return new()
        {
            ["instType"] = "SPOT", ["instId"] = o.Symbol, ["algoId"] = o.Id, ["algoClOrdId"] = o.ClientId,
            ["ordType"] = o.AlgoType ?? "trigger", ["side"] = o.Side, ["sz"] = T(o.Quantity), ["tdMode"] = "cash",
            ["triggerPx"] = o.AlgoType == "trigger" ? T(o.Stop!.Value) : "", ["orderPx"] = o.AlgoType == "trigger" ? o.Limit is { } px ? T(px) : "-1" : "",
            ["slTriggerPx"] = o.AlgoType == "conditional" ? T(o.Stop!.Value) : "", ["slOrdPx"] = o.AlgoType == "conditional" ? o.Limit is { } sl ? T(sl) : "-1" : "",
            ["state"] = o.State, ["ordId"] = child?.Id ?? "", ["actualPx"] = child?.AveragePrice is { } a ? T(a) : "",
            ["actualSz"] = child is null ? "" : T(child.Filled), ["actualSide"] = child is null ? "" : o.AlgoType == "conditional" ? "sl" : "",
            ["triggerTime"] = child is null ? "" : Json.Ms(child.Created), ["cTime"] = Json.Ms(o.Created), ["uTime"] = Json.Ms(o.Updated),
        };
    }

    private static StandInOrder? Find(Book book, string id, string clientId, bool algo)
    {
        lock (book.Gate)
            return book.Orders.LastOrDefault(o => (o.Type == "trigger") == algo
                && (id.Length > 0 ? o.Id == id : clientId.Length > 0 && o.ClientId == clientId));
    }

    private static List<StandInOrder> Listed(Book book, HttpRequest r, Func<StandInOrder, bool> which)
    {
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 100, 1, 100);
        lock (book.Gate)
            return book.Orders.Where(which).Where(o => r.Query("instId").Length == 0 || o.Symbol == r.Query("instId"))
                .Reverse().Take(limit).ToList();
    }

    private static IResult Refused(string clientId, string code, string message, string idName = "clOrdId")
        => Json.Reply(new { code = "1", msg = "All operations failed", data = new[] { new Dictionary<string, string>
            { [idName] = clientId, ["ordId"] = "", ["tag"] = "", ["sCode"] = code, ["sMsg"] = message } } });

    private static IResult PlaceOrder(Book book, string body, DateTimeOffset now)
    {
        if (Json.Parse(body) is not { ValueKind: JsonValueKind.Object } o) return Error("50002", "JSON syntax error");
        var clientId = o.Str("clOrdId");
        string instId = o.Str("instId"), side = o.Str("side"), type = o.Str("ordType");
        if (!IsSpot(instId)) return Refused(clientId, "51001", "Instrument ID does not exist");
        if (o.Str("tdMode") != "cash") return Refused(clientId, "51010", "You can't complete this request under your current account mode.");
        if (side is not ("buy" or "sell")) return Refused(clientId, "51000", "Parameter side error");
        if (!OrderTypes.Contains(type)) return Refused(clientId, "51000", "Parameter ordType error");
        if (clientId.Length > 0 && (clientId.Length > 32 || !clientId.All(char.IsAsciiLetterOrDigit)))
            return Refused(clientId, "51000", "Parameter clOrdId error");
        if (Json.Dec(o.Str("sz")) is not { } size || size <= 0) return Refused(clientId, "51000", "Parameter sz error");
        var px = Json.Dec(o.Str("px"));
        if (type != "market" && px is not > 0) return Refused(clientId, "51000", "Parameter px error");
        lock (book.Gate)
            if (clientId.Length > 0 && book.Orders.Any(x => x.IsOpen && x.ClientId == clientId))
                return Refused(clientId, "51016", "Duplicated clOrdId");
        var (b, q) = Pair(instId);
        var (_, lot, min) = Sizes(instId);
        // A spot market buy is sized in the quote currency unless the order says otherwise.
        var quantity = type == "market" && side == "buy" && o.Str("tgtCcy") != "base_ccy"
            ? Math.Floor(size / Prices.Quote(b, q, now).Ask / lot) * lot : size;
        if (quantity < min) return Refused(clientId, "51020", "Your order should meet or exceed the minimum order amount.");
        var order = new StandInOrder
        {
            Id = book.NextId(), ClientId = clientId, Symbol = instId, Side = side, Type = type, Quantity = quantity,
            Limit = type == "market" ? null : px, Created = now, Updated = now,
        };
        return book.Place(order) switch
        {
            "insufficient" => Refused(clientId, "51008", $"Order failed. Insufficient {(side == "buy" ? q : b)} balance in account."),
            "post_only_would_take" => Refused(clientId, "51006", "Order price is not within the price limit for a post-only order."),
            _ => Ok(new[] { new { clOrdId = clientId, ordId = order.Id, tag = "", ts = Json.Ms(now), sCode = "0", sMsg = "Order placed" } }),
        };
    }

    private static IResult CancelOrder(Book book, string body)
    {
        if (Json.Parse(body) is not { ValueKind: JsonValueKind.Object } o) return Error("50002", "JSON syntax error");
        // The instId in the body is ignored and the order is found by id alone, whereas OKX
        // requires instId to cancel.
        var order = Find(book, o.Str("ordId"), o.Str("clOrdId"), algo: false);
        if (order is null || !book.Cancel(order))
            return Refused(o.Str("clOrdId"), "51400", "Order cancellation failed as the order has been filled, canceled or does not exist.");
        return Ok(new[] { new { clOrdId = order.ClientId, ordId = order.Id, sCode = "0", sMsg = "" } });
    }

    private static IResult PlaceAlgo(Book book, string body, DateTimeOffset now)
    {
        if (Json.Parse(body) is not { ValueKind: JsonValueKind.Object } o) return Error("50002", "JSON syntax error");
        var clientId = o.Str("algoClOrdId");
        string instId = o.Str("instId"), side = o.Str("side"), type = o.Str("ordType");
        if (!IsSpot(instId)) return Refused(clientId, "51001", "Instrument ID does not exist", "algoClOrdId");
        if (type is not ("trigger" or "conditional")) return Refused(clientId, "51000", "Parameter ordType error", "algoClOrdId");
        if (side is not ("buy" or "sell")) return Refused(clientId, "51000", "Parameter side error", "algoClOrdId");
        if (Json.Dec(o.Str("sz")) is not { } size || size <= 0) return Refused(clientId, "51000", "Parameter sz error", "algoClOrdId");
        var trigger = Json.Dec(o.Str(type == "trigger" ? "triggerPx" : "slTriggerPx"));
        var price = Json.Dec(o.Str(type == "trigger" ? "orderPx" : "slOrdPx"));
        if (trigger is not > 0) return Refused(clientId, "51000", "Parameter triggerPx error", "algoClOrdId");
        if (price is null || (price <= 0 && price != -1)) return Refused(clientId, "51000", "Parameter orderPx error", "algoClOrdId");
        lock (book.Gate)
            if (clientId.Length > 0 && book.Orders.Any(x => x.IsOpen && x.ClientId == clientId))
                return Refused(clientId, "51016", "Duplicated clOrdId", "algoClOrdId");
        var order = new StandInOrder
        {
            Id = book.NextId(), ClientId = clientId, Symbol = instId, Side = side, Type = "trigger", AlgoType = type,
            Quantity = size, Stop = trigger, Limit = price == -1 ? null : price, Created = now, Updated = now,
        };
        book.Place(order);
        return Ok(new[] { new { algoId = order.Id, algoClOrdId = clientId, clOrdId = "", tag = "", sCode = "0", sMsg = "" } });
    }

    private static IResult CancelAlgos(Book book, string body)
    {
        if (Json.Parse(body) is not { ValueKind: JsonValueKind.Array } list) return Error("50002", "JSON syntax error");
        var answers = list.EnumerateArray().Select(item =>
        {
            var order = Find(book, item.Str("algoId"), item.Str("algoClOrdId"), algo: true);
            var done = order is not null && book.Cancel(order);
            return new Dictionary<string, string>
            {
                ["algoId"] = order?.Id ?? item.Str("algoId"), ["algoClOrdId"] = order?.ClientId ?? "",
                ["sCode"] = done ? "0" : "51400", ["sMsg"] = done ? "" : "Cancellation failed as the order has been triggered, canceled or does not exist.",
            };
        }).ToList();
        return Json.Reply(new { code = answers.All(a => a["sCode"] == "0") ? "0" : "1", msg = "", data = answers });
    }

    private static IResult Fills(Book book, HttpRequest r)
    {
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 100, 1, 100);
        long.TryParse(r.Query("begin"), out var begin);
        var end = long.TryParse(r.Query("end"), out var e) ? e : long.MaxValue;
        var after = r.Query("after");
        lock (book.Gate)
            return Ok(book.Fills.Where(f => (r.Query("instId").Length == 0 || f.Order.Symbol == r.Query("instId"))
                    && (r.Query("ordId").Length == 0 || f.Order.Id == r.Query("ordId"))
                    && Json.Millis(f.At) >= begin && Json.Millis(f.At) <= end
                    && (after.Length == 0 || string.CompareOrdinal(f.Id, after) < 0))
                .Reverse().Take(limit).Select(f => new Dictionary<string, string>
                {
                    ["instType"] = "SPOT", ["instId"] = f.Order.Symbol, ["tradeId"] = f.Id, ["ordId"] = f.Order.Id,
                    ["clOrdId"] = f.Order.ClientId, ["billId"] = f.Id, ["subType"] = f.Order.Side == "buy" ? "1" : "2", ["tag"] = "",
                    ["fillPx"] = T(f.Price), ["fillSz"] = T(f.Quantity), ["side"] = f.Order.Side, ["posSide"] = "net",
                    ["execType"] = f.Maker ? "M" : "T", ["feeCcy"] = f.FeeCurrency, ["fee"] = T(-f.Fee),
                    ["ts"] = Json.Ms(f.At), ["fillTime"] = Json.Ms(f.At),
                }).ToList());
    }

    private static IResult Bills(Book book, HttpRequest r)
    {
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 100, 1, 100);
        long.TryParse(r.Query("begin"), out var begin);
        var end = long.TryParse(r.Query("end"), out var e) ? e : long.MaxValue;
        var after = r.Query("after");
        lock (book.Gate)
            return Ok(book.Movements.Where(m => (r.Query("ccy").Length == 0 || m.Currency == r.Query("ccy"))
                    && (r.Query("type").Length == 0 || r.Query("type") == (m.Kind == "trade" ? "2" : "1"))
                    && Json.Millis(m.At) >= begin && Json.Millis(m.At) <= end
                    && (after.Length == 0 || string.CompareOrdinal(m.Id, after) < 0))
                .Reverse().Take(limit).Select(m => new Dictionary<string, string>
                {
                    ["billId"] = m.Id, ["ccy"] = m.Currency, ["balChg"] = T(m.Change), ["bal"] = T(m.Balance),
                    ["type"] = m.Kind == "trade" ? "2" : "1", ["subType"] = m.Kind != "trade" ? "11" : (m.Currency == Pair(m.Symbol!).Base) == (m.Change > 0) ? "1" : "2",
                    ["instType"] = m.Symbol is null ? "" : "SPOT", ["instId"] = m.Symbol ?? "", ["ordId"] = m.OrderId ?? "",
                    ["fee"] = T(-m.Fee), ["ts"] = Json.Ms(m.At),
                }).ToList());
    }

    private static IResult Balance(Book book, string currencies, DateTimeOffset now)
    {
        var wanted = currencies.Split(',', StringSplitOptions.RemoveEmptyEntries);
        lock (book.Gate)
        {
            var details = book.Balances.Where(x => (wanted.Length == 0 ? x.Value != 0 : wanted.Contains(x.Key))).Select(x =>
            {
                var available = book.Available(x.Key);
                var usd = Math.Round(x.Value * (decimal)Prices.Usd(x.Key, now), 2);
                return new Dictionary<string, string>
                {
                    ["ccy"] = x.Key, ["eq"] = T(x.Value), ["cashBal"] = T(x.Value), ["availBal"] = T(available),
                    ["availEq"] = T(available), ["frozenBal"] = T(x.Value - available), ["eqUsd"] = T(usd), ["uTime"] = Json.Ms(now),
                };
            }).ToList();
            return Ok(new[] { new { totalEq = T(details.Sum(d => decimal.Parse(d["eqUsd"], CultureInfo.InvariantCulture))), uTime = Json.Ms(now), details } });
        }
    }

    // ----- streams ------------------------------------------------------------------------------

    private static Task Stream(HttpContext context, StandInState state, bool business)
    {
        var subscriptions = new HashSet<(string Channel, string InstId)>();
        var lastStart = new Dictionary<(string, string), DateTimeOffset>();
        return SocketSession.ServeAsync(context, (session, text) =>
        {
            if (text == "ping") { session.Send("pong"); return; }
            if (Json.Parse(text) is not { } message || message.Str("op") is not ("subscribe" or "unsubscribe") || !message.TryGetProperty("args", out var args))
            {
                session.Send(new { @event = "error", code = "60012", msg = "Invalid request: " + text, connId = session.Id });
                return;
            }
            foreach (var arg in args.EnumerateArray())
            {
                string channel = arg.Str("channel"), instId = arg.Str("instId");
                // The public stream offers only the tickers channel and the business stream only
                // candles; OKX's other channels, such as order books and trades, are refused here
                // with 60018.
                var fits = business ? channel.StartsWith("candle", StringComparison.Ordinal) && Bar(channel[6..]) is not null : channel == "tickers";
                if (!fits || (!IsSpot(instId) && !Swaps.Contains(instId)))
                {
                    session.Send(new { @event = "error", code = "60018", msg = $"Wrong URL or channel:{channel},instId:{instId} doesn't exist.", connId = session.Id });
                    continue;
                }
                lock (subscriptions)
                    if (message.Str("op") == "subscribe") subscriptions.Add((channel, instId));
                    else subscriptions.Remove((channel, instId));
                session.Send(new { @event = message.Str("op"), arg = new { channel, instId }, connId = session.Id });
            }
        }, onTick: session =>
        {
            var now = state.Now();
            List<(string Channel, string InstId)> current;
            lock (subscriptions) current = subscriptions.ToList();
            foreach (var (channel, instId) in current)
            {
                if (channel == "tickers")
                {
                    session.Send(new { arg = new { channel, instId }, data = new[] { Ticker(instId, now) } });
                    continue;
                }
                var (length, offset) = Bar(channel[6..])!.Value;
                var start = Floor(now, length, offset);
                // The bar that just closed goes out once more, confirmed, before the new one.
                if (lastStart.TryGetValue((channel, instId), out var previous) && previous < start)
                    session.Send(new { arg = new { channel, instId }, data = new[] { Candle(instId, previous, length, now) } });
                lastStart[(channel, instId)] = start;
                session.Send(new { arg = new { channel, instId }, data = new[] { Candle(instId, start, length, now) } });
            }
        });
    }

    private static Task PrivateStream(HttpContext context, StandInState state)
    {
        var demo = context.Request.Host.Host == "wseeapap.okx.com";
        Book? book = null;
        Action<StandInOrder, StandInFill?>? push = null;
        var channels = new HashSet<string>();
        return SocketSession.ServeAsync(context, (session, text) =>
        {
            if (text == "ping") { session.Send("pong"); return; }
            if (Json.Parse(text) is not { } message || !message.TryGetProperty("args", out var args) || args.ValueKind != JsonValueKind.Array)
            {
                session.Send(new { @event = "error", code = "60012", msg = "Invalid request: " + text, connId = session.Id });
                return;
            }
            if (message.Str("op") == "login")
            {
                var login = args.EnumerateArray().FirstOrDefault();
                var stamp = login.Str("timestamp");
                var fresh = long.TryParse(stamp, out var seconds) && Math.Abs(state.Now().ToUnixTimeSeconds() - seconds) <= 30;
                if (!fresh || login.Str("apiKey") != Key || login.Str("passphrase") != Passphrase
                    || login.Str("sign") != Sign(stamp + "GET" + "/users/self/verify"))
                {
                    session.Send(new { @event = "error", code = fresh ? "60009" : "60006", msg = fresh ? "Login failed." : "Timestamp request expired.", connId = session.Id });
                    session.Close();
                    return;
                }
                book = Account(state, demo);
                push = (order, fill) =>
                {
                    var channel = order.Type == "trigger" ? "orders-algo" : "orders";
                    lock (channels) if (!channels.Contains(channel)) return;
                    session.Send(new { arg = new { channel, instType = "SPOT", uid = "44000000000000001" },
                        data = new[] { order.Type == "trigger" ? Algo(order) : Order(book, order, fill) } });
                };
                book.Changed += push;
                session.Send(new { @event = "login", code = "0", msg = "", connId = session.Id });
                return;
            }
            foreach (var arg in args.EnumerateArray())
            {
                // The instType and instId arguments filter nothing here: once orders or
                // orders-algo is subscribed, every change on the account's Book is pushed, whereas
                // OKX sends only the instruments that were asked for.
                var channel = arg.Str("channel");
                if (book is null)
                    session.Send(new { @event = "error", code = "60011", msg = "Please log in.", connId = session.Id });
                else if (channel is not ("orders" or "orders-algo"))
                    session.Send(new { @event = "error", code = "60018", msg = $"Wrong URL or channel:{channel} doesn't exist.", connId = session.Id });
                else
                {
                    lock (channels) if (message.Str("op") == "subscribe") channels.Add(channel); else channels.Remove(channel);
                    session.Send(new { @event = message.Str("op"), arg = new { channel, instType = arg.Str("instType") }, connId = session.Id });
                }
            }
        }, onClose: _ =>
        {
            if (book is not null && push is not null) book.Changed -= push;
        });
    }
}
