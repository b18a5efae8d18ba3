/*
 * Implements the market data source for OKX public data over REST and WebSocket. Every REST call
 * goes through GetAsync, which uses a per-endpoint rate limiter and adds the demo header when
 * configured. It retries a small set of error codes and hands back a parsed JsonDocument that the
 * caller disposes. CandlesAsync pages backwards from the end of a range and keeps only confirmed
 * bars, which the daily and minute fetchers then reshape. StreamAsync runs two sockets, tickers on
 * the public URL and 1-minute candles on the business URL, both feeding one channel that closes as
 * soon as either socket ends.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Torlefen.Core;
using Torlefen.Data;

namespace Torlefen.Brokers;

/// <summary>
/// Dati pubblici di mercato OKX, via REST e WebSocket. In modalità demo ogni
/// richiesta porta l'intestazione <c>x-simulated-trading: 1</c>.
/// </summary>
public sealed class OkxClient : IMarketDataSource
{
    /// <summary>
    /// Passed as the bar parameter for daily candles. FetchDailyBarsAsync rejects any result that
    /// does not open at UTC midnight.
    /// </summary>
    public const string DailyBar = "1Dutc";
    /// <summary>
    /// Page size sent on every candle request. CandlesAsync stops on its cursor, not on a count, so
    /// ranges longer than one page take several requests.
    /// </summary>
    public const int CandleLimit = 300;

    private readonly ApiHttp _http;
    private readonly IClock _clock;
    private readonly OkxOptions _options;
    private readonly Func<IWebSocketTransport> _sockets;
    /// <summary>
    /// Each endpoint group has its own budget per 2-second window: 30 for recent candles, 15 for
    /// history and for other public calls, and 8 for funding and open interest. Heavy candle paging
    /// therefore does not starve quotes.
    /// </summary>
    private readonly RateLimiter _candles;
    private readonly RateLimiter _history;
    private readonly RateLimiter _public;
    private readonly RateLimiter _derivatives;

    /// <summary>
    /// The socket factory is called once per connection in RunSocketAsync, so each stream gets a
    /// fresh transport.
    /// </summary>
    public OkxClient(HttpClient http, IClock clock, OkxOptions? options = null, Func<IWebSocketTransport>? sockets = null)
    {
        _clock = clock;
        _options = options ?? new();
        _http = new(http, clock, "OKX");
        _sockets = sockets ?? (() => new ClientWebSocketTransport());
        _candles = new(clock, 30, TimeSpan.FromSeconds(2));
        _history = new(clock, 15, TimeSpan.FromSeconds(2));
        _public = new(clock, 15, TimeSpan.FromSeconds(2));
        _derivatives = new(clock, 8, TimeSpan.FromSeconds(2));
    }

    public string Venue => "okx";

    public async Task<IReadOnlyList<InstrumentSpec>> ListInstrumentsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<InstrumentSpec> result;
        // Matching against the configured quote currency is an exact, case-sensitive string
        // comparison. Values are copied out before the document is disposed at the end of the
        // block.
        using (var doc = await GetAsync("/api/v5/public/instruments?instType=SPOT", _public, cancellationToken).ConfigureAwait(false))
        {
            var list = new List<InstrumentSpec>();
            foreach (var item in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                var quote = Text(item, "quoteCcy");
                if (quote != _options.QuoteCurrency)
                    continue;
                var baseCcy = Text(item, "baseCcy");
                list.Add(new("okx", Text(item, "instId"), $"{baseCcy}/{quote}", "crypto", quote)
                {
                    BaseCurrency = baseCcy,
                    TickSize = DecimalOrNull(item, "tickSz"),
                    LotSize = DecimalOrNull(item, "lotSz"),
                    MinSize = DecimalOrNull(item, "minSz"),
                    Status = Text(item, "state"),
                    ListedAt = Text(item, "listTime") is { Length: > 0 } listed ? Millis(listed) : null
                });
            }
            result = list;
        }
        return result;
    }

    public async Task<IReadOnlyList<DailyBar>> FetchDailyBarsAsync(string symbol, DateOnly first, DateOnly last, CancellationToken cancellationToken)
    {
        // Turns the inclusive day range into a half-open instant range. For first equal to last,
        // from is that midnight and until is the next midnight, which covers exactly one daily
        // candle.
        var from = QualityChecks.Midnight(first);
        var until = QualityChecks.Midnight(last.AddDays(1));
        var candles = await CandlesAsync(symbol, DailyBar, from, until, useHistory: true, cancellationToken).ConfigureAwait(false);
        var bars = new List<DailyBar>(candles.Count);
        foreach (var bar in candles)
        {
            // Sarebbe una barra a metà giornata mascherata da giornaliera.
            if (bar.OpensAt.TimeOfDay != TimeSpan.Zero)
                throw new MarketDataException($"OKX: la candela giornaliera di {symbol} apre alle {bar.OpensAt:HH:mm} UTC e non a mezzanotte.", retryable: false);
            bars.Add(new(DateOnly.FromDateTime(bar.OpensAt.UtcDateTime), bar.Open, bar.High, bar.Low, bar.Close, bar.Volume)
            {
                QuoteVolume = bar.QuoteVolume
            });
        }
        return bars;
    }

    public async Task<IReadOnlyList<Bar>> FetchMinuteBarsAsync(string symbol, DateTimeOffset start, DateTimeOffset until, CancellationToken cancellationToken)
    {
        // 1m resta in linea per circa 24h indietro: prima di allora serve lo storico.
        var history = start < _clock.UtcNow.AddMinutes(-1400);
        return await CandlesAsync(symbol, "1m", start, until, history, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Quote> FetchQuoteAsync(string symbol, CancellationToken cancellationToken)
    {
        // Only the first data entry is used. An empty array is reported as non-retryable rather
        // than returning a zero quote.
        using var doc = await GetAsync("/api/v5/market/ticker?instId=" + Uri.EscapeDataString(symbol), _public, cancellationToken).ConfigureAwait(false);
        var item = doc.RootElement.GetProperty("data").EnumerateArray();
        if (!item.MoveNext())
            throw new MarketDataException("OKX: nessuna quotazione per " + symbol, retryable: false);
        return ReadTicker(item.Current);
    }

    public async Task<FundingRate> FetchFundingRateAsync(string swap, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync("/api/v5/public/funding-rate?instId=" + Uri.EscapeDataString(swap), _derivatives, cancellationToken).ConfigureAwait(false);
        var item = doc.RootElement.GetProperty("data")[0];
        var settled = Millis(Text(item, "fundingTime"));
        var next = Text(item, "nextFundingTime");
        // When OKX omits the next funding time, an 8-hour interval is assumed. For example,
        // settled at 08:00 and next at 16:00 gives an interval of 8h. A missing fundingRate
        // becomes NaN through Double.
        var nextAt = next is { Length: > 0 } ? Millis(next) : settled.AddHours(8);
        return new(swap, Double(item, "fundingRate"), settled, nextAt - settled, Millis(Text(item, "ts")));
    }

    public async Task<OpenInterest> FetchOpenInterestAsync(string swap, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync("/api/v5/public/open-interest?instType=SWAP&instId=" + Uri.EscapeDataString(swap), _derivatives, cancellationToken).ConfigureAwait(false);
        var item = doc.RootElement.GetProperty("data")[0];
        // Either amount is NaN when its field is missing or empty.
        return new(swap, Double(item, "oiCcy"), Double(item, "oiUsd"), Millis(Text(item, "ts")));
    }

    public async Task<DateTimeOffset> ServerTimeAsync(CancellationToken cancellationToken)
    {
        using var doc = await GetAsync("/api/v5/public/time", _public, cancellationToken).ConfigureAwait(false);
        return Millis(Text(doc.RootElement.GetProperty("data")[0], "ts"));
    }

    public async IAsyncEnumerable<MarketEvent> StreamAsync(IReadOnlyCollection<string> symbols, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // An empty symbol set ends the sequence immediately without opening any socket.
        if (symbols.Count == 0)
            yield break;
        var channel = Channel.CreateUnbounded<MarketEvent>(new() { SingleReader = true });
        // The linked source lets the finally block stop both sockets when the consumer quits
        // early, even if the caller's token was never cancelled.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var publicStream = RunSocketAsync(_options.PublicStreamUrl,
            symbols.Select(s => ("tickers", s)), channel.Writer, stop.Token);
        var business = RunSocketAsync(_options.BusinessStreamUrl,
            symbols.Select(s => ("candle1m", s)), channel.Writer, stop.Token);
        // Il primo socket che si chiude chiude anche il canale: qui non si riconnette.
        var first = Task.WhenAny(publicStream, business).ContinueWith(
            t => channel.Writer.TryComplete(t.Result.Exception?.InnerException),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            await foreach (var marketEvent in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return marketEvent;
        }
        finally
        {
            // Cancellation comes first so both socket loops unwind. Awaiting them afterwards
            // ensures their transports are disposed before the enumeration finishes.
            await stop.CancelAsync().ConfigureAwait(false);
            await Task.WhenAll(Quietly(publicStream), Quietly(business), first).ConfigureAwait(false);
        }
    }

    private async Task RunSocketAsync(Uri url, IEnumerable<(string Channel, string Instrument)> subscriptions, ChannelWriter<MarketEvent> writer, CancellationToken cancellationToken)
    {
        var socket = _sockets();
        await using var dispose = socket;
        await socket.ConnectAsync(url, null, cancellationToken).ConfigureAwait(false);
        var args = subscriptions.Select(s => new Dictionary<string, string>
        {
            ["channel"] = s.Channel,
            ["instId"] = s.Instrument
        }).ToList();
        await socket.SendAsync(JsonSerializer.Serialize(new { id = "1", op = "subscribe", args }), cancellationToken).ConfigureAwait(false);
        // A single pending receive is carried across iterations, so a timer win does not lose a
        // message that is still in flight.
        var receive = socket.ReceiveAsync(cancellationToken);
        var lastTraffic = _clock.UtcNow;
        var pinged = false;
        while (true)
        {
            // The per-iteration token cancels the timer as soon as a message arrives, so timers do
            // not pile up.
            using var tick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timer = _clock.WaitUntilAsync(lastTraffic + _options.PingAfter, tick.Token);
            // With PingAfter of 25s, silence until 25s sends a ping, and still nothing by 50s
            // breaks the loop. That break ends the task normally, which closes the stream without
            // an error.
            if (await Task.WhenAny(receive, timer).ConfigureAwait(false) == timer)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (pinged)
                    break;
                // OKX vuole 'ping' come testo, non come frame di controllo.
                await socket.SendAsync("ping", cancellationToken).ConfigureAwait(false);
                pinged = true;
                lastTraffic = _clock.UtcNow;
                continue;
            }
            await tick.CancelAsync().ConfigureAwait(false);
            var message = await receive.ConfigureAwait(false);
            // A null message means the socket was closed, which ends this loop normally.
            if (message is null)
                break;
            lastTraffic = _clock.UtcNow;
            pinged = false;
            receive = socket.ReceiveAsync(cancellationToken);
            // The "pong" reply is plain text, not JSON, so it must be filtered out here before
            // ParseStreamMessage tries to parse it.
            if (message == "pong")
                continue;
            foreach (var marketEvent in ParseStreamMessage(message))
                if (!writer.TryWrite(marketEvent))
                    return;
        }
    }

    /// <summary>
    /// Interpreta un messaggio pubblico. Ogni barra porta il suo flag di
    /// conferma, così una barra provvisoria si distingue da una chiusa.
    /// Un errore di sottoscrizione diventa <see cref="MarketDataException"/>.
    /// </summary>
    public static IReadOnlyList<MarketEvent> ParseStreamMessage(string message)
    {
        using var doc = JsonDocument.Parse(message);
        var root = doc.RootElement;
        // Event messages, such as subscription acknowledgements, carry no market data and yield
        // nothing unless they report an error.
        if (root.TryGetProperty("event", out var eventName))
        {
            if (eventName.GetString() == "error")
                throw new MarketDataException("OKX: errore del flusso " + Text(root, "code") + ": " + Text(root, "msg"), retryable: false);
            return Array.Empty<MarketEvent>();
        }
        if (!root.TryGetProperty("arg", out var arg) || !root.TryGetProperty("data", out var data))
            return Array.Empty<MarketEvent>();
        var channel = Text(arg, "channel");
        var instrument = Text(arg, "instId");
        var events = new List<MarketEvent>();
        // Tickers items become quotes, and any candle channel becomes bars tagged with the
        // instrument from arg. Other channels are ignored.
        foreach (var item in data.EnumerateArray()) {
        if (channel == "tickers") {
            events.Add(new QuoteEvent(ReadTicker(item)));
        } else if (channel.StartsWith("candle", StringComparison.Ordinal)) {
            var (bar, confirmed) = ReadCandle(item);
            events.Add(new BarEvent(instrument, bar, confirmed));
        }
}
        return events;
    }

    /// <summary>
    /// Candele in ordine crescente coprendo [from, until). Pagina all'indietro
    /// con 'after' finché il cursore non arriva a 'from'.
    /// </summary>
    private async Task<List<Bar>> CandlesAsync(string symbol, string bar, DateTimeOffset from, DateTimeOffset until, bool useHistory, CancellationToken cancellationToken)
    {
        // Keying by open time removes duplicates where pages overlap, and yields ascending order.
        // A later duplicate overwrites an earlier one.
        var byStart = new SortedDictionary<DateTimeOffset, Bar>();
        var cursor = until;
        while (cursor > from)
        {
            // The after parameter asks for candles older than the cursor, so each page walks
            // further back from until.
            var path = $"/api/v5/market/{(useHistory ? "history-candles" : "candles")}?instId={Uri.EscapeDataString(symbol)}&bar={bar}&after={cursor.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)}&limit={CandleLimit}";
            using var doc = await GetAsync(path, useHistory ? _history : _candles, cancellationToken).ConfigureAwait(false);
            var data = doc.RootElement.GetProperty("data");
            // An empty page means nothing older exists, so the range is returned as far as it got.
            if (data.GetArrayLength() == 0)
                break;
            var oldest = cursor;
            foreach (var row in data.EnumerateArray())
            {
                var (candle, confirmed) = ReadCandle(row);
                if (candle.OpensAt < oldest)
                    oldest = candle.OpensAt;
                // Unconfirmed bars, such as the one still forming, are dropped, as are rows
                // outside [from, until).
                if (confirmed && candle.OpensAt >= from && candle.OpensAt < until)
                    byStart[candle.OpensAt] = candle;
            }
            if (oldest >= cursor)
                break; // nessun progresso: si tronca invece di girare all'infinito
            // The oldest open time seen becomes the next cursor. For example, a 10-hour 1-minute
            // range needs two full pages, after which the cursor falls to from or below and the
            // loop ends.
            cursor = oldest;
        }
        return byStart.Values.ToList();
    }

    private async Task<JsonDocument> GetAsync(string pathAndQuery, RateLimiter limiter, CancellationToken cancellationToken)
    {
        // Headers are null outside demo mode, so nothing extra is sent.
        var headers = _options.Demo ? new Dictionary<string, string?>(StringComparer.Ordinal) { ["x-simulated-trading"] = "1" } : null;
        // At most four requests are made: attempts 1 to 3 back off on a transient code, and
        // attempt 4 throws.
        for (var attempt = 1; ; attempt++)
        {
            var body = await _http.GetStringAsync(new(_options.RestUrl, pathAndQuery), limiter, headers, cancellationToken).ConfigureAwait(false);
            // On success the caller owns the returned document. Failed documents are disposed here
            // before any retry.
            var doc = JsonDocument.Parse(body);
            var code = Text(doc.RootElement, "code");
            if (code == "0")
                return doc;
            var message = Text(doc.RootElement, "msg");
            doc.Dispose();
            var transient = code is "50011" or "50013" or "50001" or "50026";
            if (transient && attempt < 4)
                await _http.BackOffAsync(attempt, cancellationToken: cancellationToken).ConfigureAwait(false);
            else
                throw new MarketDataException($"OKX: errore {code}: {message}", retryable: code.StartsWith('5') && code.Length == 5 && code[1] == '0');
        }
    }

    internal static (Bar Bar, bool Confirmed) ReadCandle(JsonElement row)
    {
        // Positions 0 to 5 are read as timestamp, open, high, low, close and volume, each as a
        // JSON string. Position 6 is not read.
        var bar = new Bar(Millis(row[0].GetString()!),
            Number(row[1]), Number(row[2]), Number(row[3]), Number(row[4]), Number(row[5]))
        {
            // Quote volume comes from position 7, and stays null if that position is absent or
            // empty.
            QuoteVolume = row.GetArrayLength() > 7 && row[7].GetString() is { Length: > 0 } quote
                ? double.Parse(quote, CultureInfo.InvariantCulture) : null
        };
        // Rows without a position 8 count as confirmed. Otherwise only "1" confirms the bar.
        return (bar, row.GetArrayLength() <= 8 || row[8].GetString() == "1");
    }

    private static Quote ReadTicker(JsonElement item) =>
        new(Text(item, "instId"), DecimalOrNull(item, "bidPx").GetValueOrDefault(), DecimalOrNull(item, "askPx").GetValueOrDefault(), Millis(Text(item, "ts")))
        {
            BidSize = DecimalOrNull(item, "bidSz"),
            AskSize = DecimalOrNull(item, "askSz")
        };

    private static async Task Quietly(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or MarketDataException or
                   System.Net.WebSockets.WebSocketException or JsonException or
                   ChannelClosedException or IOException or HttpRequestException or TimeoutException)
        {
            // Già riportato con la chiusura del canale.
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so an empty string, a sign or whitespace throws
    /// FormatException.
    /// </summary>
    private static DateTimeOffset Millis(string text) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns an empty string for a missing or non-string property, and callers treat that as
    /// absent.
    /// </summary>
    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// The element must be a JSON string. Parsing is culture-invariant, so "0.5" reads the same on
    /// any locale.
    /// </summary>
    private static double Number(JsonElement value) => double.Parse(value.GetString()!, CultureInfo.InvariantCulture);

    private static double Double(JsonElement item, string name) =>
        Text(item, name) is { Length: > 0 } text ? double.Parse(text, CultureInfo.InvariantCulture) : double.NaN;

    /// <summary>
    /// NumberStyles.Float accepts a decimal point, a sign and an exponent, but not thousands
    /// separators.
    /// </summary>
    private static decimal? DecimalOrNull(JsonElement item, string name) =>
        Text(item, name) is { Length: > 0 } text ? decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : null;
}
