// Stand-in for Alpaca's market data and trading interfaces (REST and streams), answering the calls
// Torlefen makes. It is not Alpaca: prices are computed, orders live in memory and fill against them.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Torlefen.Stubs;

public static class AlpacaStandIn
{
    public static readonly string[] Hosts = ["data.alpaca.markets", "stream.data.alpaca.markets", "paper-api.alpaca.markets", "api.alpaca.markets"];

    /// <summary>The one key pair the stand-in accepts.</summary>
    public const string KeyId = "PKSTANDIN0000000000", Secret = "stand-in-alpaca-secret";

    /// <summary>The listed US securities the stand-in trades; the ETFs are marked.</summary>
    public static readonly (string Symbol, string Name, string Exchange, bool Etf)[] Assets =
    [
        ("AAPL", "Apple Inc. Common Stock", "NASDAQ", false), ("MSFT", "Microsoft Corporation Common Stock", "NASDAQ", false),
        ("NVDA", "NVIDIA Corporation Common Stock", "NASDAQ", false), ("AMZN", "Amazon.com, Inc. Common Stock", "NASDAQ", false),
        ("GOOGL", "Alphabet Inc. Class A Common Stock", "NASDAQ", false), ("META", "Meta Platforms, Inc. Class A Common Stock", "NASDAQ", false),
        ("TSLA", "Tesla, Inc. Common Stock", "NASDAQ", false), ("AMD", "Advanced Micro Devices, Inc. Common Stock", "NASDAQ", false),
        ("NFLX", "Netflix, Inc. Common Stock", "NASDAQ", false), ("COST", "Costco Wholesale Corporation Common Stock", "NASDAQ", false),
        ("PEP", "PepsiCo, Inc. Common Stock", "NASDAQ", false), ("INTC", "Intel Corporation Common Stock", "NASDAQ", false),
        ("JPM", "JPMorgan Chase & Co. Common Stock", "NYSE", false), ("V", "Visa Inc. Class A Common Stock", "NYSE", false),
        ("JNJ", "Johnson & Johnson Common Stock", "NYSE", false), ("XOM", "Exxon Mobil Corporation Common Stock", "NYSE", false),
        ("PG", "Procter & Gamble Company (The) Common Stock", "NYSE", false), ("KO", "Coca-Cola Company (The) Common Stock", "NYSE", false),
        ("WMT", "Walmart Inc. Common Stock", "NYSE", false), ("DIS", "Walt Disney Company (The) Common Stock", "NYSE", false),
        ("BAC", "Bank of America Corporation Common Stock", "NYSE", false), ("CVX", "Chevron Corporation Common Stock", "NYSE", false),
        ("UNH", "UnitedHealth Group Incorporated Common Stock", "NYSE", false), ("HD", "Home Depot, Inc. (The) Common Stock", "NYSE", false),
        ("SPY", "SPDR S&P 500 ETF Trust", "ARCA", true), ("QQQ", "Invesco QQQ Trust, Series 1", "NASDAQ", true),
        ("IWM", "iShares Russell 2000 ETF", "ARCA", true), ("GLD", "SPDR Gold Trust, SPDR Gold Shares", "ARCA", true),
    ];

    private static bool Known(string symbol) => Assets.Any(a => a.Symbol == symbol);

    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    private static string NewYorkTime(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Calendars.NewYork).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    private static string T(decimal value) => Prices.Text(value);

    private static IResult Refuse(int status, int code, string message) => Json.Reply(new { code, message }, status);

    private static bool Authorized(HttpRequest r) => r.Headers["APCA-API-KEY-ID"] == KeyId && r.Headers["APCA-API-SECRET-KEY"] == Secret;

    public static void Map(WebApplication app, StandInState state)
    {
        var trading = app.MapGroup("").RequireHost("paper-api.alpaca.markets", "api.alpaca.markets");
        trading.AddEndpointFilter(async (context, next) => Authorized(context.HttpContext.Request) || context.HttpContext.WebSockets.IsWebSocketRequest
            ? await next(context).ConfigureAwait(false) : Refuse(401, 40110000, "request is not authorized"));
        trading.MapGet("/v2/clock", () => Clock(state.Now()));
        trading.MapGet("/v2/calendar", (HttpRequest r) => Calendar(r, state.Now()));
        trading.MapGet("/v2/assets", () => Json.Reply(Assets.Select(a => new
        {
            id = Id(a.Symbol), @class = "us_equity", exchange = a.Exchange, symbol = a.Symbol, name = a.Name, status = "active",
            tradable = true, marginable = true, shortable = !a.Etf, easy_to_borrow = true, fractionable = true,
        }).ToList()));
        trading.MapGet("/v2/account", (HttpRequest r) => Account(Book(state, r), state.Now()));
        trading.MapGet("/v2/positions", (HttpRequest r) => Positions(Book(state, r), state.Now()));
        trading.MapGet("/v2/orders", (HttpRequest r) => Orders(Book(state, r), r));
        trading.MapPost("/v2/orders", async (HttpRequest r) => Place(Book(state, r), await Json.BodyAsync(r).ConfigureAwait(false), state.Now()));
        trading.MapGet("/v2/orders:by_client_order_id", (HttpRequest r) =>
            FindOrder(Book(state, r), o => o.ClientId == r.Query("client_order_id")));
        trading.MapGet("/v2/orders/{id}", (HttpRequest r, string id) => FindOrder(Book(state, r), o => o.Id == id));
        trading.MapDelete("/v2/orders/{id}", (HttpRequest r, string id) => Cancel(Book(state, r), id));
        trading.MapGet("/v2/account/activities", (HttpRequest r) => Activities(Book(state, r), r));
        trading.Map("/stream", context => TradeUpdates(context, state));

        var data = app.MapGroup("").RequireHost("data.alpaca.markets", "stream.data.alpaca.markets");
        data.AddEndpointFilter(async (context, next) => Authorized(context.HttpContext.Request) || context.HttpContext.WebSockets.IsWebSocketRequest
            ? await next(context).ConfigureAwait(false) : Json.Reply(new { message = "forbidden" }, 403));
        data.MapGet("/v2/stocks/bars", (HttpRequest r) => Bars(r, state.Now()));
        data.MapGet("/v2/stocks/quotes/latest", (HttpRequest r) => Json.Reply(new
        {
            quotes = r.Query("symbols").Split(',').Where(Known).Distinct().ToDictionary(s => s, s => Quote(s, LastTraded(state.Now()))),
        }));
        data.MapGet("/v1/corporate-actions", (HttpRequest r) => CorporateActions(r, state.Now()));
        data.Map("/v2/{feed}", context => MarketStream(context, state));
    }

    private static string Id(string key) => new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString();

    // ----- clock and calendar -------------------------------------------------------------------

    private static (DateTimeOffset Open, DateTimeOffset Close) NextSession(DateTimeOffset after)
    {
        for (var day = Calendars.Day(after, Calendars.NewYork); ; day = day.AddDays(1))
            if (Calendars.UsSession(day) is { } s && s.Close > after) return s;
    }

    /// <summary>The last instant the market was open: now in a session, else the last close.</summary>
    private static DateTimeOffset LastTraded(DateTimeOffset now)
    {
        for (var day = Calendars.Day(now, Calendars.NewYork); ; day = day.AddDays(-1))
            if (Calendars.UsSession(day) is { } s && s.Open <= now) return now < s.Close ? now : s.Close.AddSeconds(-1);
    }

    private static IResult Clock(DateTimeOffset now)
    {
        var open = Calendars.UsOpen(now);
        var session = NextSession(now);
        var nextOpen = open ? NextSession(session.Close).Open : session.Open;
        return Json.Reply(new { timestamp = NewYorkTime(now), is_open = open, next_open = NewYorkTime(nextOpen), next_close = NewYorkTime(session.Close) });
    }

    private static IResult Calendar(HttpRequest r, DateTimeOffset now)
    {
        var today = Calendars.Day(now, Calendars.NewYork);
        var first = DateOnly.TryParse(r.Query("start"), CultureInfo.InvariantCulture, out var s) ? s : today;
        var last = DateOnly.TryParse(r.Query("end"), CultureInfo.InvariantCulture, out var e) ? e : today.AddDays(30);
        var days = new List<object>();
        for (var day = first; day <= last; day = day.AddDays(1))
            if (Calendars.UsSession(day) is { } session)
                days.Add(new
                {
                    date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), open = "09:30",
                    close = TimeZoneInfo.ConvertTime(session.Close, Calendars.NewYork).ToString("HH:mm", CultureInfo.InvariantCulture),
                    session_open = "0400", session_close = "2000",
                });
        return Json.Reply(days);
    }

    // ----- market data --------------------------------------------------------------------------

    private static Dictionary<string, object> Quote(string symbol, DateTimeOffset at)
    {
        var q = Prices.Quote(symbol, "USD", at, equity: true);
        return new()
        {
            ["t"] = Time(at), ["ax"] = "V", ["ap"] = q.Ask, ["as"] = Math.Max(1, Math.Round(q.AskSize)), ["bx"] = "V",
            ["bp"] = q.Bid, ["bs"] = Math.Max(1, Math.Round(q.BidSize)), ["c"] = new[] { "R" }, ["z"] = "C",
        };
    }

    private static Dictionary<string, object> Bar(string symbol, DateTimeOffset start, DateTimeOffset end, decimal factor, DateTimeOffset stamp)
    {
        var bar = Prices.Bar(symbol, "USD", start, end - start, equity: true);
        return new()
        {
            ["t"] = Time(stamp), ["o"] = Math.Round(bar.Open * factor, 4), ["h"] = Math.Round(bar.High * factor, 4),
            ["l"] = Math.Round(bar.Low * factor, 4), ["c"] = Math.Round(bar.Close * factor, 4), ["v"] = Math.Round(bar.Volume),
            ["n"] = bar.Trades, ["vw"] = Math.Round((bar.High + bar.Low + bar.Close) / 3 * factor, 4),
        };
    }

    private static TimeSpan? Frame(string timeframe)
    {
        var digits = new string(timeframe.TakeWhile(char.IsAsciiDigit).ToArray());
        if (!int.TryParse(digits, out var n) || n <= 0) return null;
        // Only minute, hour and single-day frames parse here, so 2Day, 1Week or 1Month give a 400.
        // Alpaca also serves week and month bars.
        return timeframe[digits.Length..] switch
        {
            "Min" or "T" => TimeSpan.FromMinutes(n),
            "Hour" or "H" => TimeSpan.FromHours(n),
            "Day" or "D" when n == 1 => TimeSpan.FromDays(1),
            _ => null,
        };
    }

    /// <summary>A symbol's bars in [start, end], trading sessions only; daily bars are stamped at New York midnight.</summary>
    private static IEnumerable<Dictionary<string, object>> SymbolBars(string symbol, TimeSpan frame, DateTimeOffset start, DateTimeOffset end,
        bool dividends, DateTimeOffset now)
    {
        var paid = dividends ? Dividends(symbol, Calendars.Day(start, Calendars.NewYork), Calendars.Day(now, Calendars.NewYork)) : [];
        for (var day = Calendars.Day(start, Calendars.NewYork).AddDays(-1); day <= Calendars.Day(end, Calendars.NewYork); day = day.AddDays(1))
        {
            if (Calendars.UsSession(day) is not { } session || session.Open > now) continue;
            // Prices before an ex-date are lowered by the dividend, as the "all" adjustment does.
            var factor = 1m;
            foreach (var d in paid.Where(d => d.Ex > day)) factor *= 1 - d.Rate / d.Before;
            if (frame == TimeSpan.FromDays(1))
            {
                var midnight = Calendars.At(day, 0, 0, Calendars.NewYork);
                if (midnight >= start && midnight <= end)
                    yield return Bar(symbol, session.Open, session.Close < now ? session.Close : now, factor, midnight);
                continue;
            }
            for (var t = session.Open; t + frame <= session.Close && t + frame <= now && t <= end; t += frame)
                if (t >= start) yield return Bar(symbol, t, t + frame, factor, t);
        }
    }

    private static IResult Bars(HttpRequest r, DateTimeOffset now)
    {
        if (Frame(r.Query("timeframe")) is not { } frame) return Json.Reply(new { message = "invalid timeframe" }, 400);
        if (!DateTimeOffset.TryParse(r.Query("start"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var start))
            return Json.Reply(new { message = "invalid start" }, 400);
        var end = DateTimeOffset.TryParse(r.Query("end"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var e) ? e : now;
        var feed = r.Query("feed").Length == 0 ? "sip" : r.Query("feed");
        // The free plan sees SIP data only once it is fifteen minutes old.
        if (feed == "sip" && end > now.AddMinutes(-15))
            return Json.Reply(new { message = "subscription does not permit querying recent SIP data" }, 403);
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 1000, 1, 10_000);
        var skip = r.Query("page_token").Length > 0 ? int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(r.Query("page_token"))), CultureInfo.InvariantCulture) : 0;
        var dividends = r.Query("adjustment") is "all" or "dividend";
        var symbols = r.Query("symbols").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(Known).Distinct().Order(StringComparer.Ordinal);
        var page = symbols.SelectMany(s => SymbolBars(s, frame, start, end, dividends, now).Select(b => (Symbol: s, Bar: b)))
            .Skip(skip).Take(limit + 1).ToList();
        var next = page.Count > limit ? Convert.ToBase64String(Encoding.UTF8.GetBytes((skip + limit).ToString(CultureInfo.InvariantCulture))) : null;
        var bars = page.Take(limit).GroupBy(x => x.Symbol).ToDictionary(g => g.Key, g => g.Select(x => x.Bar).ToList());
        return Json.Reply(new { bars, next_page_token = next });
    }

    private sealed record Dividend(string Symbol, DateOnly Ex, decimal Rate, decimal Before);

    /// <summary>Quarterly cash dividends of the payers, ex-dates in February, May, August and November.</summary>
    private static List<Dividend> Dividends(string symbol, DateOnly first, DateOnly last)
    {
        var list = new List<Dividend>();
        if (Prices.Unit(symbol, 13, 0) >= 0.7) return list;
        var yield = 0.005 + 0.03 * Prices.Unit(symbol, 15, 0);
        for (var year = first.Year; year <= last.Year; year++)
            foreach (var month in new[] { 2, 5, 8, 11 })
            {
                var ex = new DateOnly(year, month, 1 + (int)(20 * Prices.Unit(symbol, 14, 0)));
                while (!Calendars.UsTradingDay(ex)) ex = ex.AddDays(1);
                if (ex < first || ex > last) continue;
                var previous = ex.AddDays(-1);
                while (!Calendars.UsTradingDay(previous)) previous = previous.AddDays(-1);
                var before = Prices.Round(Prices.Of(symbol, "USD", Calendars.UsSession(previous)!.Value.Close, equity: true), equity: true);
                list.Add(new(symbol, ex, Math.Round(before * (decimal)yield / 4, 4), before));
            }
        return list;
    }

    private static IResult CorporateActions(HttpRequest r, DateTimeOffset now)
    {
        var today = Calendars.Day(now, Calendars.NewYork);
        var first = DateOnly.TryParse(r.Query("start"), CultureInfo.InvariantCulture, out var s) ? s : today;
        var last = DateOnly.TryParse(r.Query("end"), CultureInfo.InvariantCulture, out var e) ? e : today;
        var types = r.Query("types");
        // Only cash dividends are ever returned. Asking for other types, such as splits, gives
        // empty results here, while Alpaca reports those actions as well. The cusip is always
        // empty, and the record and process dates equal the ex-date.
        var dividends = types.Length == 0 || types.Split(',').Contains("cash_dividend")
            ? r.Query("symbols").Split(',').Where(Known).Distinct().SelectMany(x => Dividends(x, first, last)).Select(d => new
            {
                id = Id(d.Symbol + d.Ex.ToString("O", CultureInfo.InvariantCulture)), symbol = d.Symbol, cusip = "", rate = d.Rate,
                special = false, foreign = false, process_date = Day(d.Ex), ex_date = Day(d.Ex), record_date = Day(d.Ex),
                payable_date = Day(d.Ex.AddDays(14)),
            }).ToList()
            : [];
        return Json.Reply(new { corporate_actions = new { cash_dividends = dividends }, next_page_token = (string?)null });
    }

    private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static Task MarketStream(HttpContext context, StandInState state)
    {
        var authenticated = false;
        var quotes = new HashSet<string>();
        var bars = new HashSet<string>();
        var lastMinute = DateTimeOffset.MinValue;
        return SocketSession.ServeAsync(context, (session, text) =>
        {
            var message = Json.Parse(text);
            var action = message?.Str("action");
            if (action == "auth")
            {
                authenticated = message!.Value.Str("key") == KeyId && message.Value.Str("secret") == Secret;
                session.Send(authenticated ? new object[] { new { T = "success", msg = "authenticated" } }
                    : new object[] { new { T = "error", code = 402, msg = "auth failed" } });
                if (!authenticated) session.Close();
                return;
            }
            if (!authenticated)
            {
                session.Send(new object[] { new { T = "error", code = 401, msg = "not authenticated" } });
                return;
            }
            // Trades are never streamed in this stub. A trades list in a subscribe message is
            // ignored, the reply always shows no trades, and "*" is stored as a literal symbol.
            // Alpaca streams trades and treats "*" as every symbol.
            if (action is not ("subscribe" or "unsubscribe"))
            {
                session.Send(new object[] { new { T = "error", code = 400, msg = "invalid syntax" } });
                return;
            }
            lock (quotes)
            {
                foreach (var (name, set) in new[] { ("quotes", quotes), ("bars", bars) })
                    if (message!.Value.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
                        foreach (var symbol in list.EnumerateArray().Select(x => x.GetString() ?? ""))
                            if (action == "subscribe") set.Add(symbol); else set.Remove(symbol);
                if (quotes.Union(bars).Count() > 30)
                {
                    session.Send(new object[] { new { T = "error", code = 405, msg = "symbol limit exceeded" } });
                    return;
                }
                session.Send(new object[] { new { T = "subscription", trades = Array.Empty<string>(), quotes = quotes.ToArray(), bars = bars.ToArray() } });
            }
        }, onTick: session =>
        {
            var now = state.Now();
            if (!authenticated || !Calendars.UsOpen(now.AddSeconds(-1))) return;
            var events = new List<Dictionary<string, object>>();
            var minute = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
            lock (quotes)
            {
                foreach (var symbol in quotes) events.Add(new(Quote(symbol, now)) { ["T"] = "q", ["S"] = symbol });
                if (lastMinute != DateTimeOffset.MinValue && minute > lastMinute)
                    foreach (var symbol in bars)
                        events.Add(new(Bar(symbol, lastMinute, minute, 1, lastMinute)) { ["T"] = "b", ["S"] = symbol });
            }
            lastMinute = minute;
            if (events.Count > 0) session.Send(events);
        }, onOpen: session => session.Send(new object[] { new { T = "success", msg = "connected" } }));
    }

    // ----- trading ------------------------------------------------------------------------------

    private static Book Book(StandInState state, HttpRequest r) => Book(state, r.Host.Host == "api.alpaca.markets");

    private static Book Book(StandInState state, bool live)
    {
        var book = state.Book(live ? "alpaca-live" : "alpaca-paper", () => new Book(state.Now,
            (symbol, at) => Prices.Quote(symbol, "USD", at, equity: true) is var q ? (q.Bid, q.Ask, Calendars.UsOpen(at)) : default,
            symbol => (symbol, "USD"), new Dictionary<string, decimal> { ["USD"] = 100_000m }, 0, 0, feeInKind: false));
        book.Step();
        return book;
    }

    private static string Status(StandInOrder o) => o.State switch
    {
        "live" => o.Filled > 0 ? "partially_filled" : "new",
        var other => other,
    };

    private static Dictionary<string, object?> Order(StandInOrder o) => new()
    {
        ["id"] = o.Id, ["client_order_id"] = o.ClientId, ["created_at"] = Time(o.Created), ["updated_at"] = Time(o.Updated),
        ["submitted_at"] = Time(o.Created), ["filled_at"] = o.State == "filled" ? Time(o.Updated) : null,
        ["canceled_at"] = o.State == "canceled" ? Time(o.Updated) : null, ["expired_at"] = null, ["failed_at"] = null,
        ["asset_id"] = Id(o.Symbol), ["symbol"] = o.Symbol, ["asset_class"] = "us_equity", ["notional"] = null,
        ["qty"] = T(o.Quantity), ["filled_qty"] = T(o.Filled), ["filled_avg_price"] = o.AveragePrice is { } a ? T(a) : null,
        ["order_class"] = "", ["order_type"] = o.Type, ["type"] = o.Type, ["side"] = o.Side, ["time_in_force"] = o.Tif,
        ["limit_price"] = o.Limit is { } l ? T(l) : null, ["stop_price"] = o.Stop is { } s ? T(s) : null,
        ["status"] = Status(o), ["extended_hours"] = false, ["legs"] = null,
    };

    private static IResult Account(Book book, DateTimeOffset now)
    {
        lock (book.Gate)
        {
            var cash = book.Balances.GetValueOrDefault("USD");
            var held = book.Balances.Where(b => b.Key != "USD").Sum(b => b.Value * Prices.Round(Prices.Of(b.Key, "USD", LastTraded(now), true), equity: true));
            var power = book.Available("USD");
            return Json.Reply(new Dictionary<string, object>
            {
                ["id"] = Id("account"), ["account_number"] = "PA3STANDIN", ["status"] = "ACTIVE", ["currency"] = "USD",
                ["cash"] = T(cash), ["buying_power"] = T(power), ["non_marginable_buying_power"] = T(power),
                ["regt_buying_power"] = T(power), ["equity"] = T(cash + held), ["last_equity"] = T(cash + held),
                ["long_market_value"] = T(held), ["portfolio_value"] = T(cash + held), ["multiplier"] = "1",
                ["pattern_day_trader"] = false, ["trading_blocked"] = false, ["transfers_blocked"] = false,
                ["account_blocked"] = false, ["shorting_enabled"] = false, ["created_at"] = Time(book.Created),
            });
        }
    }

    private static IResult Positions(Book book, DateTimeOffset now)
    {
        lock (book.Gate)
            return Json.Reply(book.Balances.Where(b => b.Key != "USD" && b.Value != 0).Select(b =>
            {
                var price = Prices.Round(Prices.Of(b.Key, "USD", LastTraded(now), true), equity: true);
                var cost = book.Cost.GetValueOrDefault(b.Key);
                return new Dictionary<string, object>
                {
                    ["asset_id"] = Id(b.Key), ["symbol"] = b.Key, ["exchange"] = Assets.First(a => a.Symbol == b.Key).Exchange,
                    ["asset_class"] = "us_equity", ["qty"] = T(b.Value), ["qty_available"] = T(book.Available(b.Key)),
                    ["avg_entry_price"] = T(Math.Round(cost, 4)), ["side"] = "long", ["market_value"] = T(Math.Round(b.Value * price, 2)),
                    ["cost_basis"] = T(Math.Round(b.Value * cost, 2)), ["unrealized_pl"] = T(Math.Round(b.Value * (price - cost), 2)),
                    ["current_price"] = T(price),
                };
            }).ToList());
    }

    private static IResult Orders(Book book, HttpRequest r)
    {
        var status = r.Query("status").Length == 0 ? "open" : r.Query("status");
        var limit = Math.Clamp(int.TryParse(r.Query("limit"), out var l) ? l : 50, 1, 500);
        var after = DateTimeOffset.TryParse(r.Query("after"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var a) ? a : DateTimeOffset.MinValue;
        var until = DateTimeOffset.TryParse(r.Query("until"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var u) ? u : DateTimeOffset.MaxValue;
        var symbols = r.Query("symbols").Split(',', StringSplitOptions.RemoveEmptyEntries);
        lock (book.Gate)
        {
            var chosen = book.Orders.Where(o => (status == "all" || (status == "open") == o.IsOpen)
                && o.Created > after && o.Created < until && (symbols.Length == 0 || symbols.Contains(o.Symbol)));
            // Newest first unless asked otherwise; the limit keeps the first of that order.
            var ordered = r.Query("direction") == "asc" ? chosen : chosen.Reverse();
            return Json.Reply(ordered.Take(limit).Select(Order).ToList());
        }
    }

    private static IResult FindOrder(Book book, Func<StandInOrder, bool> which)
    {
        lock (book.Gate)
            return book.Orders.LastOrDefault(which) is { } o ? Json.Reply(Order(o)) : Refuse(404, 40410000, "order not found");
    }

    private static IResult Cancel(Book book, string id)
    {
        StandInOrder? order;
        lock (book.Gate) order = book.Orders.FirstOrDefault(o => o.Id == id);
        if (order is null) return Refuse(404, 40410000, "order not found");
        return book.Cancel(order) ? Results.NoContent() : Refuse(422, 42210000, $"order is already in \"{order.State}\" state");
    }

    private static IResult Place(Book book, string body, DateTimeOffset now)
    {
        if (Json.Parse(body) is not { ValueKind: JsonValueKind.Object } o) return Refuse(400, 40010000, "request body format is invalid");
        // Here every order must give qty. Alpaca also accepts notional, and it accepts
        // extended_hours, which this stub never reads: orders always report false.
        string symbol = o.Str("symbol"), side = o.Str("side"), type = o.Str("type"), tif = o.Str("time_in_force"), clientId = o.Str("client_order_id");
        if (!Known(symbol)) return Refuse(422, 40010001, $"asset \"{symbol}\" not found");
        if (side is not ("buy" or "sell")) return Refuse(422, 40010001, "invalid side");
        // Alpaca also takes stop_limit and trailing_stop orders. Both are refused here with 422,
        // as is any bracket or other order_class.
        if (type is not ("market" or "limit" or "stop")) return Refuse(422, 40010001, "invalid order type");
        if (tif is not ("day" or "gtc" or "ioc" or "fok" or "opg" or "cls")) return Refuse(422, 40010001, "invalid time_in_force");
        if (Json.Dec(o.Str("qty")) is not { } quantity || quantity <= 0) return Refuse(422, 40010001, "qty must be > 0");
        var limit = Json.Dec(o.Str("limit_price"));
        var stop = Json.Dec(o.Str("stop_price"));
        if (type == "limit" && limit is not > 0) return Refuse(422, 40010001, "limit_price is required");
        if (type == "stop" && stop is not > 0) return Refuse(422, 40010001, "stop_price is required");
        if (quantity != Math.Floor(quantity) && tif != "day") return Refuse(422, 40010001, "fractional orders must be DAY orders");
        if (clientId.Length > 128) return Refuse(422, 40010001, "client_order_id must be no more than 128 characters");
        lock (book.Gate)
        {
            if (clientId.Length > 0 && book.Orders.Any(x => x.ClientId == clientId)) return Refuse(422, 40010001, "client_order_id must be unique");
            // An open order on the other side that this one could trade against is refused.
            if (book.Orders.Any(x => x.IsOpen && x.Symbol == symbol && x.Side != side))
                return Refuse(403, 40310000, "potential wash trade detected. use complex orders");
        }
        if (side == "sell" && book.Available(symbol) < quantity)
            return Refuse(403, 40310000, $"insufficient qty available for order (requested: {T(quantity)}, available: {T(book.Available(symbol))})");
        var order = new StandInOrder
        {
            Id = Guid.NewGuid().ToString(), ClientId = clientId.Length > 0 ? clientId : Guid.NewGuid().ToString(), Symbol = symbol,
            Side = side, Type = type, Quantity = quantity, Limit = limit, Stop = type == "stop" ? stop : null, Tif = tif,
            Created = now, Updated = now,
        };
        return book.Place(order) is null ? Json.Reply(Order(order)) : Refuse(403, 40310000, "insufficient buying power");
    }

    private static IResult Activities(Book book, HttpRequest r)
    {
        var types = r.Query("activity_types").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var size = Math.Clamp(int.TryParse(r.Query("page_size"), out var p) ? p : 100, 1, 100);
        var after = DateTimeOffset.TryParse(r.Query("after"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var a) ? a : DateTimeOffset.MinValue;
        var token = r.Query("page_token");
        var ascending = r.Query("direction") == "asc";
        List<(string Id, DateTimeOffset At, Dictionary<string, object> Item)> all;
        lock (book.Gate)
        {
            // The activity list holds only fills and deposits. Alpaca also books activities such
            // as dividends (DIV), so the cash dividends reported by the corporate-actions route
            // never appear here and never change the cash balance.
            all = book.Fills.Select(f =>
            {
                var id = f.At.UtcDateTime.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "::" + f.Id;
                return (id, f.At, new Dictionary<string, object>
                {
                    ["id"] = id, ["activity_type"] = "FILL", ["transaction_time"] = Time(f.At), ["type"] = "fill",
                    ["price"] = T(f.Price), ["qty"] = T(f.Quantity), ["side"] = f.Order.Side, ["symbol"] = f.Order.Symbol,
                    ["leaves_qty"] = T(f.Order.Quantity - f.Order.Filled), ["order_id"] = f.Order.Id, ["cum_qty"] = T(f.Order.Filled),
                    ["order_status"] = Status(f.Order),
                });
            }).Concat(book.Movements.Where(m => m.Kind == "deposit").Select(m =>
            {
                var id = m.At.UtcDateTime.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "::" + m.Id;
                return (id, m.At, new Dictionary<string, object>
                {
                    ["id"] = id, ["activity_type"] = "CSD", ["date"] = Day(DateOnly.FromDateTime(m.At.UtcDateTime)),
                    ["net_amount"] = T(m.Change), ["description"] = "stand-in deposit", ["status"] = "executed",
                });
            })).ToList();
        }
        var chosen = all.Where(x => (types.Length == 0 || types.Contains(x.Item["activity_type"])) && x.At > after)
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        if (!ascending) chosen.Reverse();
        if (token.Length > 0) chosen = chosen.SkipWhile(x => x.Id != token).Skip(1).ToList();
        return Json.Reply(chosen.Take(size).Select(x => x.Item).ToList());
    }

    private static Task TradeUpdates(HttpContext context, StandInState state)
    {
        var live = context.Request.Host.Host == "api.alpaca.markets";
        Book? book = null;
        var listening = false;
        Action<StandInOrder, StandInFill?>? push = null;
        return SocketSession.ServeAsync(context, (session, text) =>
        {
            var message = Json.Parse(text);
            var action = message?.Str("action");
            if (action == "auth")
            {
                var ok = message!.Value.Str("key") == KeyId && message.Value.Str("secret") == Secret;
                session.Send(new { stream = "authorization", data = new { status = ok ? "authorized" : "unauthorized", action = "authenticate" } });
                if (!ok) { session.Close(); return; }
                book = Book(state, live);
                push = (order, fill) =>
                {
                    if (!listening) return;
                    var data = new Dictionary<string, object?>
                    {
                        ["event"] = fill is not null ? "fill" : order.State == "live" ? "new" : order.State,
                        ["order"] = Order(order), ["timestamp"] = Time(fill?.At ?? order.Updated),
                    };
                    if (fill is not null)
                    {
                        data["execution_id"] = fill.Id;
                        data["price"] = T(fill.Price);
                        data["qty"] = T(fill.Quantity);
                        lock (book.Gate) data["position_qty"] = T(book.Balances.GetValueOrDefault(order.Symbol));
                    }
                    session.Send(new { stream = "trade_updates", data });
                };
                book.Changed += push;
            }
            else if (action == "listen" && book is not null)
            {
                listening = message!.Value.TryGetProperty("data", out var data) && data.TryGetProperty("streams", out var streams)
                    && streams.EnumerateArray().Any(s => s.GetString() == "trade_updates");
                session.Send(new { stream = "listening", data = new { streams = listening ? new[] { "trade_updates" } : [] } });
            }
            else
                session.Send(new { stream = "authorization", data = new { status = "unauthorized", action = action ?? "" } });
        }, onClose: _ =>
        {
            if (book is not null && push is not null) book.Changed -= push;
        });
    }
}
