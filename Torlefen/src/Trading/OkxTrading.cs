using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Torlefen.Brokers;
using Torlefen.Core;

namespace Torlefen.Trading;

/// <summary>
/// OKX v5, conto a pronti, implementato a mano su HTTP: ogni richiesta privata è firmata da
/// <see cref="OkxSigner"/> e, sul conto demo, porta l'intestazione del trading simulato.
/// </summary>
/// <remarks>
/// Il simulatore interno non passa da qui. Gli stop sono ordini trigger (<c>order-algo</c>), con il
/// nostro identificativo in <c>algoClOrdId</c>: l'ordine che il trigger piazza porta quello, non un
/// <c>clOrdId</c> suo. OKX risponde sempre con <c>{code, msg, data}</c>; il rifiuto di un ordine ha
/// il suo codice in <c>data[0].sCode</c> e diventa <c>okx_&lt;sCode&gt;</c>.
/// </remarks>
public sealed class OkxTrading : IBrokerAccount
{
    /// <summary>OKX closes a private socket after 30 silent seconds; a text ping keeps it open.</summary>
    private static readonly TimeSpan PingAfter = TimeSpan.FromSeconds(25);

    /// <summary>"Order does not exist".</summary>
    private const string NoSuchOrder = "51603";

    /// <summary>"Duplicated clOrdId".</summary>
    private const string DuplicateId = "51016";

    /// <summary>Codes of a cancel that finds the order already filled, cancelled or cancelling.</summary>
    private static readonly string[] AlreadyDone = ["51400", "51401", "51402", "51410"];

    /// <summary>Codes of a busy or failing OKX, worth another try.</summary>
    private static readonly string[] Busy = ["50001", "50011", "50013", "50026"];

    private readonly TradingHttp _http;
    private readonly IClock _clock;
    private readonly OkxCredentials _credentials;
    private readonly OkxTradingOptions _options;
    private readonly Func<IWebSocketTransport> _sockets;
    private readonly RateLimiter _limiter;

    public BrokerCapabilities Capabilities { get; } = new() { Fractional = true, PostOnly = true, FeeInKind = true,
        StopsAreTriggerOrders = true };

    public OkxTrading(HttpClient http, IClock clock, OkxCredentials credentials, OkxTradingOptions options,
        TradingConsent consent, Func<IWebSocketTransport>? sockets = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The live-trading consent check runs before anything else is built.
        LiveGuard.Ensure(options.Environment, consent);
        if (options.Environment == "simulation")
            throw new ArgumentException("Il simulatore interno non passa da OKX.", nameof(options));
        _http = new TradingHttp(http, clock, "OKX");
        _clock = clock;
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _options = options;
        _sockets = sockets ?? (static () => new ClientWebSocketTransport());
        // One limiter of 10 requests per 2 seconds, the tightest of the private endpoints used
        // here, is shared by every REST call of this instance.
        _limiter = new RateLimiter(clock, 10, TimeSpan.FromSeconds(2));
    }

    public string Venue => "okx";

    public string Environment => _options.Environment;

    public async Task<DateTimeOffset> ServerTimeAsync(CancellationToken cancellationToken)
    {
        var data = await DataAsync("/api/v5/public/time", cancellationToken).ConfigureAwait(false);
        return Millis(Text(data[0], "ts"));
    }

    public async Task<AccountSnapshot> GetAccountAsync(CancellationToken cancellationToken)
    {
        var data = await DataAsync("/api/v5/account/balance", cancellationToken).ConfigureAwait(false);
        var account = data[0];
        var cash = new Dictionary<string, decimal>(StringComparer.Ordinal);
        decimal? available = null;
        foreach (var d in Details(account))
        {
            var currency = Text(d, "ccy") ?? "";
            cash[currency] = Number(d, "cashBal") ?? 0;
            if (currency == _options.QuoteCurrency) available = Number(d, "availBal");
        }
        // totalEq is OKX's own valuation of the whole account, in US dollars.
        return new AccountSnapshot("USD", Number(account, "totalEq") ?? 0, cash, _clock.UtcNow) { BuyingPower = available };
    }

    public async Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken cancellationToken)
    {
        var data = await DataAsync("/api/v5/account/balance", cancellationToken).ConfigureAwait(false);
        // A spot holding is a balance in a currency other than the quote one, held as <ccy>-<quote>.
        return Details(data[0])
            .Where(d => Text(d, "ccy") != _options.QuoteCurrency && Number(d, "cashBal") > 0)
            .Select(d => new BrokerPosition(Text(d, "ccy") + "-" + _options.QuoteCurrency, Number(d, "cashBal")!.Value,
                Number(d, "accAvgPx")))
            .ToList();
    }

    public async Task<IReadOnlyList<BrokerOrder>> GetOpenOrdersAsync(CancellationToken cancellationToken)
    {
        // Only the first page (100) of each list is read: plain orders, then the stops.
        var orders = (await DataAsync("/api/v5/trade/orders-pending?instType=SPOT", cancellationToken).ConfigureAwait(false))
            .EnumerateArray().Select(ReadOrder).ToList();
        var stops = await DataAsync("/api/v5/trade/orders-algo-pending?ordType=trigger&instType=SPOT", cancellationToken)
            .ConfigureAwait(false);
        orders.AddRange(stops.EnumerateArray().Select(ReadStop));
        return orders;
    }

    public async Task<BrokerOrder> SubmitOrderAsync(OrderRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var stop = request.Kind == OrderKind.Stop;
        using var answer = await CallAsync(HttpMethod.Post, stop ? "/api/v5/trade/order-algo" : "/api/v5/trade/order",
            OrderBody(request), retry: false, cancellationToken).ConfigureAwait(false);
        var (code, message) = Refusal(answer.RootElement);
        if (code is null)
        {
            // OKX answers with the ids alone: the order is the request, now at the venue.
            var placed = answer.RootElement.GetProperty("data")[0];
            return new BrokerOrder(request.ClientOrderId, Text(placed, stop ? "algoId" : "ordId") ?? "", request.Symbol,
                request.Side, request.Kind, request.Quantity, OrderStatus.Submitted, 0, _clock.UtcNow)
            {
                LimitPrice = request.LimitPrice,
                StopPrice = request.StopPrice,
                TimeInForce = request.TimeInForce,
            };
        }
        if (Busy.Contains(code))
            throw new BrokerException($"OKX: ordine {request.ClientOrderId} senza conferma ({code}).", isTransient: true);
        // Un identificativo già registrato: si cerca l'ordine preesistente.
        if (code == DuplicateId)
        {
            return await GetOrderAsync(request.ClientOrderId, request.Symbol, cancellationToken).ConfigureAwait(false)
                ?? throw new OrderRejectedException("OKX: identificativo già usato da un altro ordine.",
                    "duplicate_client_order_id");
        }
        throw new OrderRejectedException(
            $"OKX: ordine {request.ClientOrderId} rifiutato ({code}): {Redactor.Redact(message)}", "okx_" + code);
    }

    public async Task CancelOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken)
    {
        var order = await GetOrderAsync(clientOrderId, symbol, cancellationToken).ConfigureAwait(false);
        if (order is null || order.BrokerOrderId.Length == 0 || !order.IsOpen) return; // già assente o chiuso
        var stop = order.Kind == OrderKind.Stop;
        var body = stop
            ? JsonSerializer.Serialize(new[] { new { algoId = order.BrokerOrderId, instId = order.Symbol } })
            : JsonSerializer.Serialize(new { instId = order.Symbol, ordId = order.BrokerOrderId });
        using var answer = await CallAsync(HttpMethod.Post, stop ? "/api/v5/trade/cancel-algos" : "/api/v5/trade/cancel-order",
            body, retry: true, cancellationToken).ConfigureAwait(false);
        // An order that filled or was cancelled meanwhile leaves nothing to cancel.
        if (Refusal(answer.RootElement) is ({ } code, var message) && !AlreadyDone.Contains(code))
            throw new BrokerException($"OKX: annullamento di {clientOrderId} non riuscito ({code}): {Redactor.Redact(message)}",
                isTransient: Busy.Contains(code));
    }

    public async Task<BrokerOrder?> GetOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken)
    {
        var id = Uri.EscapeDataString(clientOrderId);
        using (var plain = await CallAsync(HttpMethod.Get,
            $"/api/v5/trade/order?instId={Uri.EscapeDataString(symbol)}&clOrdId={id}", null, retry: true, cancellationToken)
            .ConfigureAwait(false))
        {
            if (Found(plain, out var order)) return ReadOrder(order);
        }
        // Not a plain order: a stop is a trigger order.
        using var stop = await CallAsync(HttpMethod.Get, "/api/v5/trade/order-algo?algoClOrdId=" + id, null, retry: true,
            cancellationToken).ConfigureAwait(false);
        return Found(stop, out var algo) ? ReadStop(algo) : null;
    }

    public async Task<IReadOnlyList<BrokerFill>> GetFillsAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        var rows = await PagesAsync("/api/v5/trade/fills?instType=SPOT&begin=" + Ms(since), cancellationToken)
            .ConfigureAwait(false);
        var fills = new List<BrokerFill>();
        // The fill of an order a stop placed carries no clOrdId: the stop's id is on that order.
        var placedBy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in rows)
        {
            var clientId = Text(f, "clOrdId");
            if (string.IsNullOrEmpty(clientId))
            {
                var orderId = Text(f, "ordId") ?? "";
                if (!placedBy.TryGetValue(orderId, out clientId))
                {
                    var data = await DataAsync($"/api/v5/trade/order?instId={Uri.EscapeDataString(Text(f, "instId") ?? "")}&ordId={Uri.EscapeDataString(orderId)}",
                        cancellationToken).ConfigureAwait(false);
                    clientId = placedBy[orderId] = data.GetArrayLength() > 0 ? Text(data[0], "algoClOrdId") ?? "" : "";
                }
            }
            fills.Add(ReadFill(f, clientId, "fillSz", "fillPx", "fee", "feeCcy", "ts"));
        }
        // OKX lists newest first.
        return fills.OrderBy(f => f.ExecutedAt).ToList();
    }

    public async Task<IReadOnlyList<CashActivity>> GetCashActivitiesAsync(
        DateTimeOffset since, CancellationToken cancellationToken)
    {
        var bills = await PagesAsync("/api/v5/account/bills?begin=" + Ms(since), cancellationToken).ConfigureAwait(false);
        // Trades (type 2) are the fills, read on their own; a transfer (type 1) moves money in or out.
        return bills.Where(b => Text(b, "type") != "2" && Number(b, "balChg") is not (null or 0))
            .Select(b =>
            {
                var amount = Number(b, "balChg")!.Value;
                var kind = Text(b, "type") == "1"
                    ? amount > 0 ? CashActivityKinds.Deposit : CashActivityKinds.Withdrawal
                    : CashActivityKinds.Other;
                return new CashActivity(Text(b, "billId"), kind, amount, Text(b, "ccy") ?? "", Millis(Text(b, "ts")));
            })
            .OrderBy(a => a.At).ToList();
    }

    public async Task<KeyPermissions> GetKeyPermissionsAsync(CancellationToken cancellationToken)
    {
        var data = await DataAsync("/api/v5/account/config", cancellationToken).ConfigureAwait(false);
        // perm lists what the key may do, e.g. "read_only,trade".
        var perm = (Text(data[0], "perm") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var trade = perm.Contains("trade");
        var withdraw = perm.Contains("withdraw");
        return new KeyPermissions(true, trade, withdraw,
            "OKX dichiara i permessi della chiave: "
            + (trade ? "può operare" : "sola lettura, non può operare")
            + (withdraw ? " e può prelevare." : ", senza prelievi."));
    }

    public async IAsyncEnumerable<OrderUpdate> StreamOrderUpdatesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var socket = _sockets();
        // Receives wait on their own token, so a consumer that stops early ends the one still
        // waiting before the socket closes.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<string?>? receive = null;
        try
        {
            await socket.ConnectAsync(_options.PrivateStreamUrl, null!, cancellationToken).ConfigureAwait(false);
            // The socket login signs the Unix time in seconds over GET /users/self/verify.
            var timestamp = _clock.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            await socket.SendAsync(JsonSerializer.Serialize(new
            {
                op = "login",
                args = new[]
                {
                    new
                    {
                        apiKey = _credentials.Key, passphrase = _credentials.Passphrase, timestamp,
                        sign = OkxSigner.Sign(timestamp, "GET", "/users/self/verify", "", _credentials.Secret),
                    },
                },
            }), cancellationToken).ConfigureAwait(false);
            receive = socket.ReceiveAsync(stop.Token);
            while (true)
            {
                // A fresh linked source on each pass lets a received message cancel that pass's timer.
                using var tick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var timer = _clock.WaitUntilAsync(_clock.UtcNow + PingAfter, tick.Token);
                if (await Task.WhenAny(receive, timer).ConfigureAwait(false) == timer)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // OKX vuole 'ping' come testo, non come frame di controllo.
                    await socket.SendAsync("ping", cancellationToken).ConfigureAwait(false);
                    continue;
                }
                await tick.CancelAsync().ConfigureAwait(false);
                var text = await receive.ConfigureAwait(false);
                // A null from ReceiveAsync ends the enumeration normally.
                if (text is null) break;
                receive = socket.ReceiveAsync(stop.Token);
                if (text == "pong") continue;
                var updates = new List<OrderUpdate>();
                using (var document = JsonDocument.Parse(text))
                {
                    var root = document.RootElement;
                    var ev = Text(root, "event");
                    // The orders channel is asked for only once the login is accepted.
                    if (ev == "login")
                    {
                        if (Text(root, "code") != "0")
                            throw new BrokerException("OKX: flusso degli ordini non autorizzato, controlla le chiavi.");
                        await socket.SendAsync("{\"op\":\"subscribe\",\"args\":[{\"channel\":\"orders\",\"instType\":\"SPOT\"}]}",
                            cancellationToken).ConfigureAwait(false);
                    }
                    else if (ev == "error")
                        throw new BrokerException($"OKX: errore del flusso degli ordini ({Text(root, "code")}): {Redactor.Redact(Text(root, "msg") ?? "")}");
                    else if (ev is null && root.TryGetProperty("arg", out var arg) && Text(arg, "channel") == "orders"
                             && root.TryGetProperty("data", out var data))
                    {
                        foreach (var o in data.EnumerateArray()) updates.Add(ParseOrderPush(o));
                    }
                }
                foreach (var update in updates) yield return update;
            }
        }
        finally
        {
            await stop.CancelAsync().ConfigureAwait(false);
            if (receive is not null)
            {
                try { await receive.ConfigureAwait(false); }
                catch (Exception exception) when (exception is OperationCanceledException or System.Net.WebSockets.WebSocketException) { }
            }
            await socket.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>One element of the orders channel: the order, and the fill it reports if any.</summary>
    public static OrderUpdate ParseOrderPush(JsonElement o)
    {
        var order = ReadOrder(o);
        // Il lotto è quello dell'evento (fillSz), non quello cumulato dell'ordine.
        var fill = Number(o, "fillSz") > 0 && !string.IsNullOrEmpty(Text(o, "tradeId"))
            ? ReadFill(o, order.ClientOrderId, "fillSz", "fillPx", "fillFee", "fillFeeCcy", "fillTime")
            : null;
        return new OrderUpdate(order, fill);
    }

    /// <summary>A plain order, from the order details, the pending list or the orders channel.</summary>
    public static BrokerOrder ReadOrder(JsonElement o)
    {
        var filled = Number(o, "accFillSz") ?? 0;
        var state = Text(o, "state");
        var status = state switch
        {
            "filled" => OrderStatus.Filled,
            "partially_filled" => OrderStatus.PartiallyFilled,
            "canceled" or "mmp_canceled" => OrderStatus.Canceled,
            _ when filled > 0 => OrderStatus.PartiallyFilled,
            _ => OrderStatus.Submitted,
        };
        var type = Text(o, "ordType");
        // An order placed by a stop carries the stop's id and counts as that stop.
        var stopId = Text(o, "algoClOrdId");
        var byStop = string.IsNullOrEmpty(Text(o, "clOrdId")) && !string.IsNullOrEmpty(stopId);
        return new BrokerOrder(byStop ? stopId! : Text(o, "clOrdId") ?? "", Text(o, "ordId") ?? "", Text(o, "instId") ?? "",
            Text(o, "side") == "sell" ? OrderSide.Sell : OrderSide.Buy,
            byStop ? OrderKind.Stop : type == "market" ? OrderKind.Market : OrderKind.Limit,
            Number(o, "sz") ?? 0, status, filled, Millis(Text(o, "uTime") ?? Text(o, "cTime")))
        {
            LimitPrice = Number(o, "px"),
            TimeInForce = type is "ioc" or "fok" ? TimeInForce.Ioc : TimeInForce.Gtc,
            AverageFillPrice = Number(o, "avgPx"),
            Reason = status == OrderStatus.Canceled ? "canceled" : null,
        };
    }

    /// <summary>A trigger order, our stop: live until it triggers, then done.</summary>
    public static BrokerOrder ReadStop(JsonElement a)
    {
        var state = Text(a, "state");
        var status = state switch
        {
            "effective" => OrderStatus.Filled,
            "canceled" => OrderStatus.Canceled,
            "order_failed" => OrderStatus.Rejected,
            _ => OrderStatus.Submitted,
        };
        var quantity = Number(a, "sz") ?? 0;
        return new BrokerOrder(Text(a, "algoClOrdId") ?? "", Text(a, "algoId") ?? "", Text(a, "instId") ?? "",
            Text(a, "side") == "sell" ? OrderSide.Sell : OrderSide.Buy, OrderKind.Stop, quantity, status,
            status == OrderStatus.Filled ? Number(a, "actualSz") ?? quantity : 0,
            Millis(Text(a, "uTime") is { Length: > 0 } u ? u : Text(a, "cTime")))
        {
            StopPrice = Number(a, "triggerPx"),
            LimitPrice = Number(a, "orderPx") is { } px and > 0 ? px : null,
            TimeInForce = TimeInForce.Gtc,
            AverageFillPrice = Number(a, "actualPx"),
            Reason = status is OrderStatus.Canceled or OrderStatus.Rejected ? state : null,
        };
    }

    /// <summary>
    /// OKX reports a charged fee as a negative number; here a fee is what was paid, in its currency
    /// (for a purchase, the coin bought). The execution id is the instrument with its trade id,
    /// the same from the fills list and from the stream.
    /// </summary>
    private static BrokerFill ReadFill(JsonElement f, string clientOrderId, string size, string price, string fee,
        string feeCurrency, string time) => new(
        Text(f, "instId") + ":" + Text(f, "tradeId"), clientOrderId, Text(f, "instId") ?? "",
        Text(f, "side") == "sell" ? OrderSide.Sell : OrderSide.Buy,
        Number(f, size) ?? 0, Number(f, price) ?? 0, -(Number(f, fee) ?? 0), Text(f, feeCurrency) ?? "",
        Millis(Text(f, time)));

    public static string OrderBody(OrderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = new Dictionary<string, string?>
        {
            ["instId"] = request.Symbol,
            ["tdMode"] = "cash",
            ["side"] = Wire.Text(request.Side),
            ["sz"] = Wire.Number(request.Quantity),
        };
        if (request.Kind == OrderKind.Stop)
        {
            // Triggered, it sells at the market unless a limit price was given.
            body["ordType"] = "trigger";
            body["algoClOrdId"] = request.ClientOrderId;
            body["triggerPx"] = request.StopPrice is { } trigger ? Wire.Number(trigger) : null;
            body["orderPx"] = request.LimitPrice is { } limit ? Wire.Number(limit) : "-1";
            return JsonSerializer.Serialize(body);
        }
        body["clOrdId"] = request.ClientOrderId;
        body["ordType"] = request.Kind == OrderKind.Market ? "market"
            : request.PostOnly ? "post_only"
            : request.TimeInForce == TimeInForce.Ioc ? "ioc" : "limit";
        // A spot market order counts in the quote currency unless told otherwise.
        if (request.Kind == OrderKind.Market) body["tgtCcy"] = "base_ccy";
        if (request.LimitPrice is { } px) body["px"] = Wire.Number(px);
        return JsonSerializer.Serialize(body);
    }

    /// <summary>
    /// The refusal in an answer: null when all went well, else the code of the single order
    /// (<c>sCode</c>) where there is one, or that of the whole call.
    /// </summary>
    private static (string? Code, string Message) Refusal(JsonElement root)
    {
        var code = Text(root, "code");
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0
            && Text(data[0], "sCode") is { Length: > 0 } sCode && sCode != "0")
            return (sCode, Text(data[0], "sMsg") ?? "");
        return code == "0" ? (null, "") : (code ?? "", Text(root, "msg") ?? "");
    }

    /// <summary>True with the first element when the lookup found something; false when there was nothing to find.</summary>
    private bool Found(JsonDocument answer, out JsonElement first)
    {
        first = default;
        var (code, message) = Refusal(answer.RootElement);
        if (code == NoSuchOrder) return false;
        if (code is not null)
            throw new BrokerException($"OKX: errore {code}: {Redactor.Redact(message)}", isTransient: Busy.Contains(code));
        var data = answer.RootElement.GetProperty("data");
        if (data.GetArrayLength() == 0) return false;
        first = data[0].Clone();
        return true;
    }

    /// <summary>Every page of a list OKX gives newest first, 100 at a time, going back with <c>after</c>.</summary>
    private async Task<List<JsonElement>> PagesAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        var result = new List<JsonElement>();
        string? after = null;
        // Tetto di sicurezza, come per Alpaca: una lista che non finisse non tiene qui l'esecuzione.
        for (var page = 0; page < 50; page++)
        {
            var data = await DataAsync(pathAndQuery + "&limit=100" + (after is null ? "" : "&after=" + Uri.EscapeDataString(after)),
                cancellationToken).ConfigureAwait(false);
            var batch = data.EnumerateArray().ToList();
            result.AddRange(batch);
            if (batch.Count < 100) break;
            after = Text(batch[^1], "billId");
        }
        return result;
    }

    /// <summary>The <c>data</c> array of a GET that must succeed, detached from its document.</summary>
    private async Task<JsonElement> DataAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        using var answer = await CallAsync(HttpMethod.Get, pathAndQuery, null, retry: true, cancellationToken).ConfigureAwait(false);
        var (code, message) = Refusal(answer.RootElement);
        if (code is not null)
            throw new BrokerException($"OKX: errore {code} su {pathAndQuery.Split('?')[0]}: {Redactor.Redact(message)}",
                isTransient: Busy.Contains(code));
        return answer.RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// One signed call; the answer's document, whatever its code, is the caller's to dispose. An
    /// answer without OKX's envelope is a failure of the call itself.
    /// </summary>
    private async Task<JsonDocument> CallAsync(HttpMethod method, string pathAndQuery, string? body, bool retry,
        CancellationToken cancellationToken)
    {
        var url = new Uri(_options.RestUrl, pathAndQuery);
        var answer = await _http.SendAsync(method, url, body,
            signed => OkxSigner.Headers(_credentials, _clock.UtcNow, method.Method, url.PathAndQuery, signed, _options.Demo),
            _limiter, retry, cancellationToken).ConfigureAwait(false);
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(answer.Body); } catch (JsonException) { }
        if (document is not null && document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("code", out _))
            return document;
        document?.Dispose();
        throw _http.Failure(url, answer);
    }

    private static IEnumerable<JsonElement> Details(JsonElement account) =>
        account.TryGetProperty("details", out var details) ? details.EnumerateArray() : [];

    private static string Ms(DateTimeOffset at) => at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    private static DateTimeOffset Millis(string? text) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(text!, CultureInfo.InvariantCulture));

    /// <summary>A non-string value yields null.</summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>OKX sends numbers as strings; an empty one (no price yet) yields null.</summary>
    private static decimal? Number(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
            JsonValueKind.Number => v.GetDecimal(),
            _ => null,
        };
    }
}
