/*
 * Reads US equity data from Alpaca over REST and a websocket, and turns the JSON into the core
 * bar, quote, session, clock and corporate-action types. Every REST call goes through GetAsync,
 * which requires credentials, adds the key headers and shares one per-minute RateLimiter across
 * the instance. BarsAsync and FetchCorporateActionsAsync follow next_page_token until it runs out.
 * Daily bars are fetched twice for each chunk of symbols, once raw and once adjusted, and the two
 * are joined by New York trading day. StreamAsync authenticates, subscribes and yields parsed
 * events until the socket returns null, and the static parsers need no instance state.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Data;

namespace Torlefen.Brokers;

/// <summary>Azioni USA: dati di mercato Alpaca (SIP) e anagrafica corporate action.</summary>
public sealed class AlpacaClient : IMarketDataSource {
   /// <summary>
   /// Symbol lists are split into chunks of this size, and each chunk gets its own request
   /// sequence, so 250 symbols make chunks of 100, 100 and 50.
   /// </summary>
   private const int SymbolsPerRequest = 100;
   /// <summary>
   /// Sent as the types filter of each corporate-action query; ReadCorporateActions accepts both
   /// singular and plural group names.
   /// </summary>
   private const string ActionTypes = "forward_split,reverse_split,cash_dividend,stock_dividend,name_change";

   /// <summary>Fuso del listino USA.</summary>
   public static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

   private readonly ApiHttp _http;
   private readonly IClock _clock;
   private readonly AlpacaOptions _options;
   private readonly AlpacaCredentials? _credentials;
   /// <summary>
   /// Called once for each StreamAsync enumeration, so each stream gets a fresh transport that it
   /// disposes itself.
   /// </summary>
   private readonly Func<IWebSocketTransport> _sockets;
   /// <summary>
   /// One limiter per client, so all REST calls made through this instance share the CallsPerMinute
   /// budget over a one-minute window.
   /// </summary>
   private readonly RateLimiter _limiter;

   public AlpacaClient(HttpClient http, IClock clock, AlpacaCredentials? credentials,
                       AlpacaOptions? options = null, Func<IWebSocketTransport>? sockets = null) {
      _clock = clock;
      _options = options ?? new();
      _credentials = credentials;
      _http = new(http, clock, "Alpaca");
      _sockets = sockets ?? (static () => new ClientWebSocketTransport());
      _limiter = new(clock, _options.CallsPerMinute, TimeSpan.FromMinutes(1));
      // Both credential strings are registered with Redactor at construction, before any request
      // can carry them in headers.
      if (credentials is not null) { Redactor.Register(credentials.KeyId); Redactor.Register(credentials.Secret); }
   }

   public string Venue => "alpaca";
   /// <summary>
   /// When false, the instance still builds, but every REST method and StreamAsync throws
   /// MarketDataException from RequireCredentials.
   /// </summary>
   public bool IsConfigured => _credentials is not null;

   public async Task<IReadOnlyList<InstrumentSpec>> ListInstrumentsAsync(CancellationToken cancellationToken) {
      // A single request with no page token handling.
      using var doc = await GetAsync(_options.TradingUrl, "/v2/assets?asset_class=us_equity", cancellationToken).ConfigureAwait(false);
      return doc.RootElement.EnumerateArray().Select(ReadAsset).ToList();
   }

   /// <summary>
   /// Missing string fields become empty strings through Text, and Fractionable is true only for a
   /// literal JSON true.
   /// </summary>
   public static InstrumentSpec ReadAsset(JsonElement item) => new("alpaca", Text(item, "symbol"), Text(item, "name"),
      "equity", "USD") {
      Exchange = Text(item, "exchange"), Status = Text(item, "status"),
      Fractionable = item.TryGetProperty("fractionable", out var frac) && frac.ValueKind == JsonValueKind.True };

   /// <summary>
   /// Delegates to the batch overload, and a symbol with no bars in the result gives an empty list.
   /// </summary>
   public async Task<IReadOnlyList<DailyBar>> FetchDailyBarsAsync(string symbol, DateOnly first, DateOnly last,
      CancellationToken cancellationToken) =>
      (await FetchDailyBarsAsync([symbol], first, last, cancellationToken).ConfigureAwait(false)).TryGetValue(symbol, out var bars) ? bars : [];

   public async Task<IReadOnlyDictionary<string, IReadOnlyList<DailyBar>>> FetchDailyBarsAsync(
      IReadOnlyCollection<string> symbols, DateOnly first, DateOnly last, CancellationToken cancellationToken) {
      ArgumentNullException.ThrowIfNull(symbols);
      // The day after last, at midnight New York, converted to UTC; in winter this is 05:00 UTC of
      // that day.
      var end = DayStart(last.AddDays(1));
      var ceiling = _clock.UtcNow - _options.SipDelay;
      // Caps the range at now minus SipDelay, so SIP requests never reach the most recent window;
      // if this puts end before start, BarsAsync returns nothing.
      if (end > ceiling) end = ceiling;

      var result = new Dictionary<string, IReadOnlyList<DailyBar>>(StringComparer.Ordinal);
      // Distinct makes each symbol appear in only one request.
      foreach (var chunk in symbols.Distinct().Chunk(SymbolsPerRequest)) {
         // Ogni chiamata porta un solo criterio di rettifica: una per il prezzo grezzo, una per quello rettificato.
         var raw = await BarsAsync(chunk, "1Day", "sip", "raw", DayStart(first), end, cancellationToken).ConfigureAwait(false);
         var adjusted = await BarsAsync(chunk, "1Day", "sip", "all", DayStart(first), end, cancellationToken).ConfigureAwait(false);
         // Only symbols with raw bars reach the result; adjusted bars alone are not enough.
         foreach (var (symbol, bars) in raw) {
            // Adjusted bars are keyed by New York day so each raw bar can find its counterpart.
            var adjustedByDay = adjusted.TryGetValue(symbol, out var adj)
               ? adj.ToDictionary(b => NewYorkDay(b.OpensAt)) : [];
            // Each raw bar keeps its own OHLCV, and Adjusted stays null when that day has no
            // adjusted bar; the filter then drops bars outside first..last by New York day.
            result[symbol] = bars.Select(b => {
               var day = NewYorkDay(b.OpensAt);
               return new DailyBar(day, b.Open, b.High, b.Low, b.Close, b.Volume) {
                  Adjusted = adjustedByDay.TryGetValue(day, out var a) ? new Ohlc(a.Open, a.High, a.Low, a.Close) : null
               };
            }).Where(b => b.Day >= first && b.Day <= last).ToList();
         }
      }
      return result;
   }

   public async Task<IReadOnlyList<Bar>> FetchMinuteBarsAsync(string symbol, DateTimeOffset start,
      DateTimeOffset until, CancellationToken cancellationToken) {
      // SIP only when the whole window ended at least SipDelay ago; with a 15-minute delay and
      // until ten minutes ago, IEX is used.
      var feed = until <= _clock.UtcNow - _options.SipDelay ? "sip" : "iex";
      // The query end is one tick before until, and the filter below keeps only bars opening in
      // the half-open range [start, until).
      var bars = await BarsAsync([symbol], "1Min", feed, "raw", start, until.AddTicks(-1), cancellationToken).ConfigureAwait(false);
      return bars.TryGetValue(symbol, out var one)
         ? one.Where(b => b.OpensAt >= start && b.OpensAt < until).ToList() : [];
   }

   public async Task<Quote> FetchQuoteAsync(string symbol, CancellationToken cancellationToken) {
      using var doc = await GetAsync(_options.DataUrl,
         "/v2/stocks/quotes/latest?feed=iex&symbols=" + Uri.EscapeDataString(symbol), cancellationToken).ConfigureAwait(false);
      // A symbol missing from the quotes object becomes a MarketDataException instead of an empty
      // quote.
      if (!doc.RootElement.GetProperty("quotes").TryGetProperty(symbol, out var item))
         throw new MarketDataException("Alpaca: nessuna quotazione per " + symbol);
      return ReadQuote(symbol, item);
   }

   // ----- calendario delle sedute ------------------------------------------------

   /// <summary>Apertura e chiusura dei giorni di mercato, con i mezzi giorni.</summary>
   public async Task<IReadOnlyList<MarketSession>> FetchCalendarAsync(DateOnly first, DateOnly last,
      CancellationToken cancellationToken) {
      // The whole range comes back in one response, with no paging.
      using var doc = await GetAsync(_options.TradingUrl, $"/v2/calendar?start={first:yyyy-MM-dd}&end={last:yyyy-MM-dd}", cancellationToken).ConfigureAwait(false);
      return doc.RootElement.EnumerateArray().Select(ReadSession).ToList();
   }

   public static MarketSession ReadSession(JsonElement item) {
      // open and close arrive as HH:mm local times and are turned into UTC for that day, so a half
      // day keeps its earlier close.
      var day = DateOnly.ParseExact(Text(item, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
      return new(day, NewYorkMoment(day, Text(item, "open")), NewYorkMoment(day, Text(item, "close")));
   }

   public async Task<MarketClock> FetchClockAsync(CancellationToken cancellationToken) {
      using var doc = await GetAsync(_options.TradingUrl, "/v2/clock", cancellationToken).ConfigureAwait(false);
      return ReadClock(doc.RootElement);
   }

   /// <summary>
   /// is_open must be a JSON boolean, and the three timestamps are read as UTC by Moment.
   /// </summary>
   public static MarketClock ReadClock(JsonElement item) => new(
      Moment(Text(item, "timestamp")), item.GetProperty("is_open").GetBoolean(),
      Moment(Text(item, "next_open")), Moment(Text(item, "next_close")));

   // ----- corporate action -------------------------------------------------------

   public async Task<IReadOnlyList<CorporateAction>> FetchCorporateActionsAsync(IReadOnlyCollection<string> symbols,
      DateOnly first, DateOnly last, CancellationToken cancellationToken) {
      ArgumentNullException.ThrowIfNull(symbols);
      var actions = new List<CorporateAction>();
      foreach (var chunk in symbols.Distinct().Chunk(SymbolsPerRequest)) {
         string? page = null;
         // The first request carries no page_token; each later one carries the token from the
         // previous response, until NextPage finds none.
         do {
            var query = $"/v1/corporate-actions?symbols={Uri.EscapeDataString(string.Join(',', chunk))}&types={ActionTypes}" +
                        $"&start={first:yyyy-MM-dd}&end={last:yyyy-MM-dd}&limit=1000" +
                        (page is null ? "" : "&page_token=" + Uri.EscapeDataString(page));
            using var doc = await GetAsync(_options.DataUrl, query, cancellationToken).ConfigureAwait(false);
            actions.AddRange(ReadCorporateActions(doc.RootElement.GetProperty("corporate_actions")));
            page = NextPage(doc.RootElement);
         } while (page is not null);
      }
      return actions;
   }

   /// <summary>
   /// Property names of groups pick the action kind, and groups with any other name are skipped.
   /// </summary>
   public static IReadOnlyList<CorporateAction> ReadCorporateActions(JsonElement groups) {
      var actions = new List<CorporateAction>();
      foreach (var group in groups.EnumerateObject()) {
         foreach (var item in group.Value.EnumerateArray()) {
            // The alpaca: prefix keeps these ids apart from ids of other sources.
            var id = "alpaca:" + Text(item, "id");
            switch (group.Name) {
               case "forward_splits" or "reverse_splits" or "forward_split" or "reverse_split":
                  var oldRate = Decimal(item, "old_rate");
                  var newRate = Decimal(item, "new_rate");
                  // A missing rate reads as 0 through Decimal, so such splits are skipped and the
                  // ratio below never divides by zero.
                  if (oldRate <= 0 || newRate <= 0) continue;
                  var newSymbol = Text(item, "new_symbol");
                  // Ratio is new over old: old 1 and new 4 give 4, old 10 and new 1 give 0.1; an
                  // empty new_symbol is stored as null.
                  actions.Add(new(Text(item, "symbol"), "split", Day(item, "ex_date"), "alpaca", id) {
                     Ratio = newRate / oldRate, NewSymbol = newSymbol.Length == 0 ? null : newSymbol });
                  break;
               case "cash_dividends" or "cash_dividend":
                  var currency = Text(item, "currency");
                  actions.Add(new(Text(item, "symbol"), "cash_dividend", Day(item, "ex_date"), "alpaca", id) {
                     CashAmount = Decimal(item, "rate"), Currency = currency.Length == 0 ? "USD" : currency });
                  break;
               case "stock_dividend" or "stock_dividends":
                  actions.Add(new(Text(item, "symbol"), "stock_dividend", Day(item, "ex_date"), "alpaca", id) {
                     Ratio = 1 + Decimal(item, "rate") });   // rate 0.1 = +10 %
                  break;
               case "name_changes" or "name_change":
                  // Name changes are keyed by the old symbol and dated by process_date rather than
                  // ex_date.
                  actions.Add(new(Text(item, "old_symbol"), "symbol_change", Day(item, "process_date"),
                     "alpaca", id) { NewSymbol = Text(item, "new_symbol") });
                  break;
            }
         }
      }
      return actions;
   }

   // ----- flusso IEX dal vivo ----------------------------------------------------

   public async IAsyncEnumerable<MarketEvent> StreamAsync(IReadOnlyCollection<string> symbols,
      [EnumeratorCancellation] CancellationToken cancellationToken) {
      ArgumentNullException.ThrowIfNull(symbols);
      // In this async iterator the credential and count checks run on the first MoveNextAsync, not
      // at the call, and credentials are checked even for an empty list.
      var credentials = RequireCredentials();
      if (symbols.Count > _options.MaxStreamSymbols)
         throw new MarketDataException($"Alpaca: il piano gratuito segue al massimo {_options.MaxStreamSymbols} titoli dal vivo, ne sono stati chiesti {symbols.Count}.");
      if (symbols.Count == 0) yield break;
      // await using disposes the socket however enumeration ends, including when the consumer
      // stops early.
      await using var socket = _sockets();
      await socket.ConnectAsync(_options.StreamUrl, null, cancellationToken).ConfigureAwait(false);
      // Auth and subscribe go out back to back without waiting for a reply, and replies to either
      // arrive as ordinary messages.
      await socket.SendAsync(JsonSerializer.Serialize(new {
         action = "auth", key = credentials.KeyId, secret = credentials.Secret }), cancellationToken).ConfigureAwait(false);
      await socket.SendAsync(JsonSerializer.Serialize(new { action = "subscribe", bars = symbols, quotes = symbols }), cancellationToken).ConfigureAwait(false);
      while (true) {
         string? message;
         // Every receive failure but a stop surfaces as MarketDataException with the original as cause.
         try { message = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false); }
         catch (Exception exception) when (exception is not OperationCanceledException) { throw new MarketDataException("Alpaca: il flusso dal vivo è caduto.", inner: exception); }
         // A null message ends the stream normally, without an exception.
         if (message is null) break;
         // Events from one message are yielded in their array order.
         foreach (var evt in ParseStreamMessage(message)) yield return evt;
      }
   }

   /// <summary>
   /// The root must be a JSON array, and items whose T value matches no case add nothing.
   /// </summary>
   public static IReadOnlyList<MarketEvent> ParseStreamMessage(string message) {
      using var doc = JsonDocument.Parse(message);
      var events = new List<MarketEvent>();
      foreach (var item in doc.RootElement.EnumerateArray()) {
         switch (Text(item, "T")) {
            // Bars from the stream are always marked closed.
            case "b": events.Add(new BarEvent(Text(item, "S"), ReadBar(item), Closed: true)); break;
            case "q": events.Add(new QuoteEvent(ReadQuote(Text(item, "S"), item))); break;
            case "t": events.Add(new TradeEvent(Text(item, "S"), Moment(Text(item, "t")),
                      Decimal(item, "p"), Decimal(item, "s"))); break;
            case "error":
               // GetRawText keeps the code as written, so a numeric 406 becomes "406"; a missing
               // code shows as "?".
               var code = item.TryGetProperty("code", out var c) ? c.GetRawText() : "?";
               var text = $"Alpaca: errore del flusso {code}: {Text(item, "msg")}";
               // Only codes 406, 407 and 500 are marked retryable, and events already parsed from
               // this message are lost with the throw.
               throw new MarketDataException(text, inner: null,
                  retryable: code is "406" or "407" or "500");
         }
      }
      return events;
   }

   // ----- engine -----------------------------------------------------------------

   private async Task<Dictionary<string, List<Bar>>> BarsAsync(IReadOnlyCollection<string> symbols, string timeframe,
      string feed, string adjustment, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken) {
      var result = new Dictionary<string, List<Bar>>(StringComparer.Ordinal);
      // An empty range returns an empty dictionary without any request.
      if (end < start) return result;
      string? page = null;
      do {
         // Ascending sort lets later pages be appended in time order.
         var query = $"/v2/stocks/bars?symbols={Uri.EscapeDataString(string.Join(',', symbols))}&timeframe={timeframe}" +
                     $"&start={Rfc3339(start)}&end={Rfc3339(end)}&feed={feed}&adjustment={adjustment}&limit=10000&sort=asc" +
                     (page is null ? "" : "&page_token=" + Uri.EscapeDataString(page));
         using var doc = await GetAsync(_options.DataUrl, query, cancellationToken).ConfigureAwait(false);
         if (doc.RootElement.TryGetProperty("bars", out var group) && group.ValueKind == JsonValueKind.Object)
            foreach (var property in group.EnumerateObject()) {
               // A symbol can span several pages, so its bars go onto the list made on the first
               // page.
               if (!result.TryGetValue(property.Name, out var bars)) result[property.Name] = bars = [];
               bars.AddRange(property.Value.EnumerateArray().Select(ReadBar));
            }
         page = NextPage(doc.RootElement);
      } while (page is not null);
      return result;
   }

   private async Task<JsonDocument> GetAsync(Uri host, string pathAndQuery, CancellationToken cancellationToken) {
      var credentials = RequireCredentials();
      var headers = new Dictionary<string, string> {
         ["APCA-API-KEY-ID"] = credentials.KeyId, ["APCA-API-SECRET-KEY"] = credentials.Secret };
      // The headers are built again for each call and passed with the shared limiter to ApiHttp.
      return JsonDocument.Parse(await _http.GetStringAsync(new Uri(host, pathAndQuery), _limiter, headers, cancellationToken).ConfigureAwait(false));
   }

   private AlpacaCredentials RequireCredentials() => _credentials
      ?? throw new MarketDataException("Alpaca: mancano le chiavi. La parte azionaria resta in attesa finché non le inserisci.");

   // ----- parsing ----------------------------------------------------------------

   internal static Bar ReadBar(JsonElement item) => new(
      Moment(Text(item, "t")), item.GetProperty("o").GetDouble(), item.GetProperty("h").GetDouble(),
      item.GetProperty("l").GetDouble(), item.GetProperty("c").GetDouble(), item.GetProperty("v").GetDouble());

   /// <summary>
   /// Missing price or size fields read as 0 through Decimal.
   /// </summary>
   private static Quote ReadQuote(string symbol, JsonElement item) => new(symbol,
      Decimal(item, "bp"), Decimal(item, "ap"), Moment(Text(item, "t"))) {
      BidSize = Decimal(item, "bs"), AskSize = Decimal(item, "as") };

   /// <summary>Giorno di borsa della barra: il suo istante letto nel fuso di New York.</summary>
   public static DateOnly NewYorkDay(DateTimeOffset moment) =>
      DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, NewYork).DateTime);

   /// <summary>
   /// Midnight in New York as UTC, with the offset taken for that local time: 05:00 UTC in winter,
   /// 04:00 UTC in summer.
   /// </summary>
   private static DateTimeOffset DayStart(DateOnly day) {
      var local = day.ToDateTime(TimeOnly.MinValue);
      return new DateTimeOffset(local, NewYork.GetUtcOffset(local)).ToUniversalTime();
   }

   /// <summary>
   /// "09:30" on a winter day becomes 14:30 UTC, and a "13:00" close becomes 18:00 UTC.
   /// </summary>
   private static DateTimeOffset NewYorkMoment(DateOnly day, string time) {
      var local = day.ToDateTime(TimeOnly.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture));
      return new DateTimeOffset(local, NewYork.GetUtcOffset(local)).ToUniversalTime();
   }

   /// <summary>
   /// Seven fractional digits with a Z suffix, then escaped so the colons are safe inside the query
   /// string.
   /// </summary>
   private static string Rfc3339(DateTimeOffset moment) => Uri.EscapeDataString(
      moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));

   /// <summary>
   /// A missing, non-string or empty token counts as the last page.
   /// </summary>
   private static string? NextPage(JsonElement root) =>
      root.TryGetProperty("next_page_token", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() is { Length: > 0 } page ? page : null;

   /// <summary>
   /// Text without an offset is taken as UTC, and the result always has offset zero.
   /// </summary>
   private static DateTimeOffset Moment(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
   /// <summary>
   /// A missing field gives an empty string, which ParseExact rejects with a FormatException.
   /// </summary>
   private static DateOnly Day(JsonElement item, string name) => DateOnly.ParseExact(Text(item, name), "yyyy-MM-dd", CultureInfo.InvariantCulture);
   /// <summary>
   /// A missing or non-string property reads as an empty string.
   /// </summary>
   private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
   /// <summary>
   /// A missing or non-number property reads as 0.
   /// </summary>
   private static decimal Decimal(JsonElement item, string name) =>
      item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : 0;
}
