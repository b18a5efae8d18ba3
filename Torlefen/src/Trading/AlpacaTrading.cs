/*
 * Implements a broker account against Alpaca's REST trading API and its trade-updates websocket.
 * Every REST call goes through the shared TradingHttp with fresh key headers and one rate limiter
 * per instance. Reads and cancels are sent with idempotent: true, and order submission with
 * idempotent: false. Fills come from account activities, with client order ids recovered by
 * listing orders. Static parsers turn Alpaca JSON into broker types, using Text and Number so that
 * missing or mistyped fields become null or defaults instead of throwing.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Torlefen.Brokers;
using Torlefen.Core;

namespace Torlefen.Trading;

/// <summary>
/// Alpaca Trading API v2, implementato a mano su HTTP.
/// </summary>
/// <remarks>
/// Il simulatore interno non passa da qui.
/// </remarks>
public sealed class AlpacaTrading : IBrokerAccount
{
    private readonly TradingHttp _http;
    private readonly IClock _clock;
    private readonly AlpacaCredentials _credentials;
    private readonly AlpacaTradingOptions _options;
    /// <summary>
    /// Called once per StreamOrderUpdatesAsync call, so each stream owns its own transport and
    /// disposes it.
    /// </summary>
    private readonly Func<IWebSocketTransport> _sockets;
    /// <summary>
    /// One limiter, built for 120 requests per minute, is shared by every REST call this instance
    /// makes, including those made inside loops.
    /// </summary>
    private readonly RateLimiter _limiter;

    public BrokerCapabilities Capabilities { get; } = new() { Fractional = true, FractionalStopsAreDayOnly = true,
        OppositeSideBlocked = true };

    public AlpacaTrading(HttpClient http, IClock clock, AlpacaCredentials credentials, AlpacaTradingOptions options,
        TradingConsent consent, Func<IWebSocketTransport>? sockets = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Options are null-checked first because LiveGuard reads Environment; the simulation
        // environment is refused only after the consent check passes.
        LiveGuard.Ensure(options.Environment, consent);
        if (options.Environment == "simulation")
            throw new ArgumentException("Il simulatore interno non passa da Alpaca.", nameof(options));
        _http = new TradingHttp(http, clock, "Alpaca");
        _clock = clock;
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _options = options;
        _sockets = sockets ?? (static () => new ClientWebSocketTransport());
        _limiter = new RateLimiter(clock, 120, TimeSpan.FromMinutes(1));
    }

    public string Venue => "alpaca";

    public string Environment => _options.Environment;

    public async Task<DateTimeOffset> ServerTimeAsync(CancellationToken cancellationToken)
    {
        using var body = await GetJsonAsync("/v2/clock", cancellationToken).ConfigureAwait(false);
        var text = body.RootElement.GetProperty("timestamp").GetString()!;
        // Parse keeps the offset in the server's timestamp, and ToUniversalTime normalises it so
        // callers compare instants in UTC.
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).ToUniversalTime();
    }

    public async Task<AccountSnapshot> GetAccountAsync(CancellationToken cancellationToken)
    {
        using var body = await GetJsonAsync("/v2/account", cancellationToken).ConfigureAwait(false);
        var a = body.RootElement;
        // A missing currency defaults to USD, and missing equity or cash becomes 0. Cash is keyed
        // by that same currency, so the dictionary always has exactly one entry.
        var currency = Text(a, "currency") ?? "USD";
        var snapshot = new AccountSnapshot(currency, Number(a, "equity") ?? 0,
            new Dictionary<string, decimal> { [currency] = Number(a, "cash") ?? 0 }, _clock.UtcNow);
        // Il potere d'acquisto non marginabile ha la precedenza su "buying_power".
        snapshot.BuyingPower = Number(a, "non_marginable_buying_power") ?? Number(a, "buying_power");
        return snapshot;
    }

    public async Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken cancellationToken)
    {
        using var body = await GetJsonAsync("/v2/positions", cancellationToken).ConfigureAwait(false);
        // Symbol is assumed present; a missing qty becomes 0 and a missing average price stays
        // null.
        return body.RootElement.EnumerateArray().Select(p => new BrokerPosition(
            Text(p, "symbol")!, Number(p, "qty") ?? 0, Number(p, "avg_entry_price"))).ToList();
    }

    public async Task<IReadOnlyList<BrokerOrder>> GetOpenOrdersAsync(CancellationToken cancellationToken)
    {
        // Only the first 500 open orders are returned, oldest first.
        using var body = await GetJsonAsync("/v2/orders?status=open&limit=500&direction=asc", cancellationToken)
            .ConfigureAwait(false);
        return body.RootElement.EnumerateArray().Select(ReadOrder).ToList();
    }

    public async Task<BrokerOrder> SubmitOrderAsync(OrderRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Sent with idempotent: false, unlike every other call here, so a duplicate id is handled
        // below by its error text instead.
        var submitted = await _http.SendAsync(HttpMethod.Post, new Uri(_options.RestUrl, "/v2/orders"),
            OrderBody(request), _ => Headers(), _limiter, idempotent: false, cancellationToken).ConfigureAwait(false);
        if (submitted.Ok)
        {
            using var created = JsonDocument.Parse(submitted.Body);
            return ReadOrder(created.RootElement);
        }
        // Error falls back to the raw body when it is not JSON, so the message checks below still
        // see the broker's text.
        var (code, message) = Error(submitted.Body);
        // Un identificativo già registrato: Alpaca risponde con
        // "client_order_id must be unique" e NON restituisce l'ordine
        // preesistente, che quindi si cerca.
        if (submitted.Status == HttpStatusCode.UnprocessableEntity
            && message.Contains("client_order_id must be unique", StringComparison.OrdinalIgnoreCase))
        {
            // If the lookup finds nothing, the duplicate id cannot be tied to a visible order and
            // is reported as a rejection.
            return await GetOrderAsync(request.ClientOrderId, request.Symbol, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new OrderRejectedException("Alpaca: identificativo già usato da un altro ordine.",
                    "duplicate_client_order_id");
        }
        // The message is passed through Redactor before it goes into the exception, and
        // RejectionCode maps the status and text to a coarse reason.
        throw new OrderRejectedException(
            $"Alpaca: ordine {request.ClientOrderId} rifiutato ({(int)submitted.Status} {code}): {Redactor.Redact(message)}",
            RejectionCode(submitted.Status, message));
    }

    public async Task CancelOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken)
    {
        // DELETE needs Alpaca's own order id, so the order is first resolved from the client id;
        // an unknown or already closed order makes the cancel a no-op.
        var order = await GetOrderAsync(clientOrderId, symbol, cancellationToken).ConfigureAwait(false);
        if (order?.BrokerOrderId is null || !order.IsOpen) return;       // già assente o chiuso: niente da annullare
        var delete = new Uri(_options.RestUrl, "/v2/orders/" + Uri.EscapeDataString(order.BrokerOrderId));
        var answer = await _http.SendAsync(HttpMethod.Delete, delete, null, _ => Headers(), _limiter,
            idempotent: true, cancellationToken).ConfigureAwait(false);
        // A 404 or 422 reply is tolerated, because by then the order may already be gone or no
        // longer cancellable; any other failure throws.
        if (!answer.Ok && answer.Status != HttpStatusCode.NotFound && answer.Status != HttpStatusCode.UnprocessableEntity)
            throw _http.Failure(delete, answer);
    }

    public async Task<BrokerOrder?> GetOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken)
    {
        var url = new Uri(_options.RestUrl, $"/v2/orders:by_client_order_id?client_order_id={Uri.EscapeDataString(clientOrderId)}");
        var answer = await _http.SendAsync(HttpMethod.Get, url, null, _ => Headers(), _limiter,
            idempotent: true, cancellationToken).ConfigureAwait(false);
        // Both 404 and 422 are read as "no such order" and give null instead of an exception.
        if (answer.Status == HttpStatusCode.NotFound || answer.Status == HttpStatusCode.UnprocessableEntity)
            return null;
        if (!answer.Ok) throw _http.Failure(url, answer);
        using var body = JsonDocument.Parse(answer.Body);
        return ReadOrder(body.RootElement);
    }

    public async Task<IReadOnlyList<BrokerFill>> GetFillsAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        var activities = await ActivitiesAsync("FILL", since, cancellationToken).ConfigureAwait(false);
        // With no activities the order listing is skipped entirely.
        if (activities.Count == 0) return [];
        // Alpaca identifica le attività con l'id del broker: il nostro
        // identificativo si riottiene dall'ordine.
        var clientIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Orders are listed from one day before since, capped at 500, to map broker ids to client
        // ids; fills whose order falls outside that window are fetched one by one below.
        using (var orders = await GetJsonAsync(
            $"/v2/orders?status=all&limit=500&direction=asc&after={Uri.EscapeDataString(Iso(since.AddDays(-1)))}",
            cancellationToken).ConfigureAwait(false))
        {
            // An order without client_order_id maps to an empty string.
            foreach (var o in orders.RootElement.EnumerateArray()) clientIds[Text(o, "id")!] = Text(o, "client_order_id") ?? "";
        }
        var fills = new List<BrokerFill>();
        foreach (var a in activities)
        {
            var brokerOrder = Text(a, "order_id") ?? "";
            if (!clientIds.TryGetValue(brokerOrder, out var clientId))
            {
                // One extra GET per fill whose order was not in the listing.
                using var order = await GetJsonAsync($"/v2/orders/{Uri.EscapeDataString(brokerOrder)}", cancellationToken).ConfigureAwait(false);
                clientId = Text(order.RootElement, "client_order_id") ?? "";
            }
            fills.Add(ReadFill(a, clientId));
        }
        return fills;
    }

    public async Task<IReadOnlyList<CashActivity>> GetCashActivitiesAsync(
        DateTimeOffset since, CancellationToken cancellationToken)
    {
        // Dividends (including the DIVNRA type), fees, and cash deposits and withdrawals, in the
        // codes ReadCashActivity maps back.
        var activities = await ActivitiesAsync("DIV,DIVNRA,FEE,CSD,CSW", since, cancellationToken)
            .ConfigureAwait(false);
        return activities.Select(ReadCashActivity).ToList();
    }

    public async Task<KeyPermissions> GetKeyPermissionsAsync(CancellationToken cancellationToken)
    {
        using var account = await GetJsonAsync("/v2/account", cancellationToken).ConfigureAwait(false);
        var a = account.RootElement;
        var blocked = Flag(a, "trading_blocked") || Flag(a, "account_blocked");
        // The second value is true only when neither block flag is set and status is exactly
        // ACTIVE; the explanatory text mirrors the blocked flag.
        return new KeyPermissions(true, !blocked && Text(a, "status") == "ACTIVE", false,
            "Alpaca non dichiara i permessi delle chiavi: l'API di trading non preleva denaro. "
            + (blocked ? "Il conto risulta bloccato." : "Il conto può operare."));
    }

    public static BrokerOrder ReadOrder(JsonElement o)
    {
        var filled = Number(o, "filled_qty") ?? 0;
        // Terminal statuses map directly, with replaced counted as canceled. Any other status,
        // such as pending_cancel with filled_qty "3", becomes PartiallyFilled when something has
        // filled and Submitted otherwise.
        var status = Text(o, "status") switch
        {
            "filled" => OrderStatus.Filled,
            "partially_filled" => OrderStatus.PartiallyFilled,
            "canceled" or "replaced" => OrderStatus.Canceled,
            "expired" => OrderStatus.Expired,
            "rejected" => OrderStatus.Rejected,
            _ when filled > 0 => OrderStatus.PartiallyFilled,
            _ => OrderStatus.Submitted,
        };
        // The type falls back to order_type; anything other than market or stop, stop_limit
        // included, is read as Limit.
        var kind = (Text(o, "type") ?? Text(o, "order_type")) switch
        {
            "market" => OrderKind.Market,
            "stop" => OrderKind.Stop,
            _ => OrderKind.Limit,
        };
        // updated_at wins over created_at; if neither is present the null string makes Parse
        // throw.
        var submittedAt = DateTimeOffset.Parse(Text(o, "updated_at") ?? Text(o, "created_at")!, CultureInfo.InvariantCulture).ToUniversalTime();
        return new BrokerOrder(Text(o, "client_order_id") ?? "", Text(o, "id"),
            Text(o, "symbol") ?? "", Text(o, "side") == "sell" ? OrderSide.Sell : OrderSide.Buy, kind,
            Number(o, "qty") ?? 0, status, filled, submittedAt)
        {
            LimitPrice = Number(o, "limit_price"),
            StopPrice = Number(o, "stop_price"),
            TimeInForce = Text(o, "time_in_force") == "gtc" ? TimeInForce.Gtc
                : Text(o, "time_in_force") == "ioc" ? TimeInForce.Ioc : TimeInForce.Day,
            AverageFillPrice = Number(o, "filled_avg_price"),
            Reason = Text(o, "status") is "rejected" or "canceled" or "expired" ? Text(o, "status") : null,
        };
    }

    public async IAsyncEnumerable<OrderUpdate> StreamOrderUpdatesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var socket = _sockets();
        try
        {
            await socket.ConnectAsync(_options.StreamUrl, null, cancellationToken).ConfigureAwait(false);
            // Credentials are sent as the first message after connecting; nothing else is sent
            // until the server answers.
            var auth = JsonSerializer.Serialize(new { action = "auth", key = _credentials.KeyId, secret = _credentials.Secret });
            await socket.SendAsync(auth, cancellationToken).ConfigureAwait(false);
            // Trade updates are dropped until the server confirms the listen request, so nothing
            // is yielded before the subscription is active.
            var listening = false;
            string? text;
            // The loop ends when ReceiveAsync returns null, which ends the enumeration normally.
            while ((text = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false)) is not null)
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                var stream = Text(root, "stream");
                if (stream == "authorization")
                {
                    var data = root.GetProperty("data");
                    // Any status other than authorized throws, which ends the stream and still
                    // runs the disposal in finally.
                    if (data.GetProperty("status").GetString() != "authorized")
                        throw new BrokerException("Alpaca: flusso degli ordini non autorizzato, controlla le chiavi.");
                    // Subscribing to trade_updates is sent only after a successful authorization
                    // reply.
                    await socket.SendAsync("{\"action\":\"listen\",\"data\":{\"streams\":[\"trade_updates\"]}}", cancellationToken)
                        .ConfigureAwait(false);
                }
                else if (stream == "listening") listening = true;
                else if (listening && stream == "trade_updates") { if (ParseTradeUpdate(root.GetProperty("data")) is { } u) yield return u; }
            }
        }
        finally { await socket.DisposeAsync(); }
    }

    public static OrderUpdate? ParseTradeUpdate(JsonElement data)
    {
        // Events without an order object give null, and the stream skips them.
        if (!data.TryGetProperty("order", out var order)) return null;
        var o = ReadOrder(order);
        var ev = Text(data, "event");
        BrokerFill? fill = null;
        // Il lotto è quello dell'evento, non quello cumulato dell'ordine.
        if ((ev is "fill" or "partial_fill") && Number(data, "qty") is { } q && Number(data, "price") is { } px)
        {
            // The fill id is execution_id when present, else the broker order id joined to the
            // event timestamp with a colon. Fee is 0 and currency is fixed to USD.
            var at = DateTimeOffset.Parse(Text(data, "timestamp")!, CultureInfo.InvariantCulture).ToUniversalTime();
            fill = new BrokerFill(Text(data, "execution_id") ?? o.BrokerOrderId + ":" + Text(data, "timestamp"),
                o.ClientOrderId, o.Symbol, o.Side, q, px, 0, "USD", at);
        }
        return new OrderUpdate(o, fill);
    }

    /// <summary>
    /// sell_short counts as Sell; missing qty or price becomes 0, and a missing id, symbol or
    /// transaction_time makes construction or Parse fail.
    /// </summary>
    public static BrokerFill ReadFill(JsonElement a, string clientOrderId) => new(
        Text(a, "id")!, clientOrderId, Text(a, "symbol")!,
        Text(a, "side") is "sell" or "sell_short" ? OrderSide.Sell : OrderSide.Buy,
        Number(a, "qty") ?? 0, Number(a, "price") ?? 0, 0, "USD",
        DateTimeOffset.Parse(Text(a, "transaction_time")!, CultureInfo.InvariantCulture).ToUniversalTime());

    public static CashActivity ReadCashActivity(JsonElement a)
    {
        // Activity codes map to the kind strings used by CashActivity; unrecognised codes become
        // "other".
        var kind = Text(a, "activity_type") switch
        {
            "DIV" or "DIVNRA" => "dividend",
            "FEE" => "fee",
            "CSD" => "deposit",
            "CSW" => "withdrawal",
            _ => "other",
        };
        // Date-only activities get midnight UTC appended, so a date value "D" is parsed as
        // "DT00:00:00Z".
        var stamped = Text(a, "transaction_time") ?? Text(a, "date") + "T00:00:00Z";
        return new CashActivity(Text(a, "id"), kind, Number(a, "net_amount") ?? 0,
            Text(a, "currency") ?? "USD",
            DateTimeOffset.Parse(stamped, CultureInfo.InvariantCulture).ToUniversalTime())
        { Symbol = Text(a, "symbol") };
    }

    public static string OrderBody(OrderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = new Dictionary<string, string?>
        {
            ["symbol"] = request.Symbol,
            ["qty"] = Wire.Number(request.Quantity),
            ["side"] = Wire.Text(request.Side),
            ["type"] = Wire.Text(request.Kind),
            ["time_in_force"] = Wire.Text(request.TimeInForce),
            ["client_order_id"] = request.ClientOrderId,
        };
        // Limit and stop prices are written only when set, so a market order carries neither key.
        if (request.LimitPrice is { } limit) body["limit_price"] = Wire.Number(limit);
        if (request.StopPrice is { } stop) body["stop_price"] = Wire.Number(stop);
        return JsonSerializer.Serialize(body);
    }

    /// <summary>
    /// Checks run in order and the first match wins: a message mentioning both "insufficient" and
    /// "fractional" gives "insufficient". Unmatched messages give "forbidden" for 403 and "invalid"
    /// for anything else.
    /// </summary>
    private static string RejectionCode(HttpStatusCode status, string message)
    {
        if (message.Contains("wash trade", StringComparison.OrdinalIgnoreCase)
            || message.Contains("opposite side", StringComparison.OrdinalIgnoreCase))
            return "opposite_side_order_open";
        if (message.Contains("insufficient", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not sufficient", StringComparison.OrdinalIgnoreCase))
            return "insufficient";
        if (message.Contains("fractional", StringComparison.OrdinalIgnoreCase))
            return "fractional_rule";
        return status == HttpStatusCode.Forbidden ? "forbidden" : "invalid";
    }

    /// <summary>
    /// Pages of 100 are read oldest first, each continuing from the last id of the previous page.
    /// With the 50-page cap at most 5000 activities are returned.
    /// </summary>
    private async Task<List<JsonElement>> ActivitiesAsync(string types, DateTimeOffset since, CancellationToken cancellationToken)
    {
        var result = new List<JsonElement>();
        string? pageToken = null;
        // Tetto di sicurezza: se l'API non riducesse mai la pagina,
        // l'esecuzione non resterebbe appesa in questa funzione.
        for (var page = 0; page < 50; page++)
        {
            var query = $"/v2/account/activities?activity_types={types}&direction=asc&page_size=100" +
                $"&after={Uri.EscapeDataString(Iso(since))}" + (pageToken is null ? "" : "&page_token=" + Uri.EscapeDataString(pageToken));
            using var body = await GetJsonAsync(query, cancellationToken).ConfigureAwait(false);
            // Elements are cloned because each page's document is disposed at the end of its
            // iteration.
            var batch = body.RootElement.EnumerateArray().Select(x => x.Clone()).ToList();
            result.AddRange(batch);
            // A page shorter than 100 is taken as the last one.
            if (batch.Count < 100) break;
            pageToken = Text(batch[^1], "id");
        }
        return result;
    }

    private async Task<JsonDocument> GetJsonAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        // Each path here starts with "/", so the standard Uri rules drop any path already in
        // RestUrl and keep only its scheme and host.
        var url = new Uri(_options.RestUrl, pathAndQuery);
        var answer = await _http.SendAsync(HttpMethod.Get, url, null, _ => Headers(), _limiter, idempotent: true,
            cancellationToken).ConfigureAwait(false);
        if (!answer.Ok) throw _http.Failure(url, answer);
        return JsonDocument.Parse(answer.Body);
    }

    /// <summary>
    /// Built fresh for every request, so the callback passed to SendAsync always reads the current
    /// credential values.
    /// </summary>
    private Dictionary<string, string> Headers() => new()
    {
        ["APCA-API-KEY-ID"] = _credentials.KeyId,
        ["APCA-API-SECRET-KEY"] = _credentials.Secret,
    };

    private static (string Code, string Message) Error(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The code is the raw JSON text of whatever value is there, number or string; a
            // missing message falls back to the whole body.
            return (root.TryGetProperty("code", out var c) ? c.ToString() : "", Text(root, "message") ?? body);
        }
        catch (JsonException) { return ("", body); }
    }

    /// <summary>
    /// Fractional seconds are dropped, so the filter can start up to a second earlier than since.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives null for a non-object element, a missing property, or a value that is not a JSON
    /// string, such as a numeric id.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Only a literal JSON true counts; false, null, a string "true" or a missing property all give
    /// false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static decimal? Number(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // Accepts both quoted decimals such as "12.5" and bare JSON numbers. NumberStyles.Float
        // also admits exponents, so "1e3" gives 1000, while unparsable text or other kinds give
        // null.
        return v.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
            JsonValueKind.Number => v.GetDecimal(),
            _ => null,
        };
    }
}
