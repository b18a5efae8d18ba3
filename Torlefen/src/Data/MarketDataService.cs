using Microsoft.Extensions.Logging;
using Torlefen.Backtest;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Trading;

namespace Torlefen.Data;

/// <summary>
/// The collection of market data: it schedules the pieces of <c>Data/</c> that fetch, check and
/// store (instruments, daily history, universes, reference sources, research archives) and keeps
/// the live streams that feed the freshness watch, the minute bars and the quotes. The schedule
/// lives in <see cref="Jobs"/>, the streams in <see cref="RunAsync"/>.
/// </summary>
public sealed partial class MarketDataService
{
    /// <summary>The crypto pairs followed and decided on even before a universe exists.</summary>
    public static readonly IReadOnlyCollection<string> CoreCrypto = ["BTC-EUR", "ETH-EUR", "SOL-EUR"];

    /// <summary>The first day of the daily crypto history, the studies' common start.</summary>
    public static readonly DateOnly HistoryFrom = CryptoTrendProtocol.From;

    /// <summary>The days of equity history a new instrument starts with: enough for its universe measures.</summary>
    private const int EquityDays = 450;

    /// <summary>The days before new bars that are checked again with them, enough for the jump check.</summary>
    private const int CheckedDays = QualityChecks.JumpWindow + 1;

    private readonly Database _db;
    private readonly IClock _clock;
    private readonly EventBus _bus;
    private readonly SecretStore _secrets;
    private readonly HttpClient _http;
    private readonly AlpacaOptions _alpacaOptions;
    private readonly Func<IWebSocketTransport>? _sockets;
    private readonly string _research;
    private readonly ILogger _logger;
    private readonly OkxClient _okx;
    private readonly ApiHttp _web;
    private readonly ReferenceSources _reference;
    private readonly InstrumentCatalog _catalog;
    private readonly BarStore _bars;
    private readonly DataIssueStore _issues;
    private readonly SourceStateStore _states;
    private readonly UniverseStore _universes;
    private readonly UniverseBuilder _builder;
    private readonly SemaphoreSlim _collecting = new(1, 1);
    private CancellationTokenSource _resubscribe = new();
    private volatile bool _live;

    public MarketDataService(Database db, IClock clock, EventBus bus, SettingsStore settings, SecretStore secrets,
        HttpMessageHandler? handler, OkxOptions? okx, AlpacaOptions? alpaca, string researchRoot, ILogger logger,
        Func<IWebSocketTransport>? sockets = null)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        // A handler given stays its owner's; the calls travel on it as they would on the network.
        var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _db = db;
        _clock = clock;
        _bus = bus;
        _secrets = secrets;
        _http = http;
        _alpacaOptions = alpaca ?? new();
        _sockets = sockets;
        _research = researchRoot;
        _logger = logger;
        _okx = new OkxClient(http, clock, okx, sockets);
        _web = new ApiHttp(http, clock, "Rete");
        _reference = new ReferenceSources(_web, db, clock, settings, secrets.RevealAsync, _okx);
        _catalog = new InstrumentCatalog(db, clock);
        _bars = new BarStore(db, clock);
        _issues = new DataIssueStore(db, clock);
        _states = new SourceStateStore(db, clock);
        _universes = new UniverseStore(db, clock);
        _builder = new UniverseBuilder(db, clock);
        Freshness = new FreshnessMonitor(clock, bus);
        UsCalendar = new StoredMarketCalendar(db, clock, "us");
        Quotes = new QuoteBook(clock, FetchQuoteAsync);
    }

    /// <summary>Whether the OKX stream is delivering prices right now.</summary>
    public bool LiveConnected => _live;

    /// <summary>When the daily history last finished a round, since the start.</summary>
    public DateTimeOffset? LastHistoryRun { get; private set; }

    /// <summary>How old the streamed prices of each followed instrument are.</summary>
    public FreshnessMonitor Freshness { get; }

    /// <summary>The US sessions as downloaded; load it with <see cref="StoredMarketCalendar.LoadAsync"/> before use.</summary>
    public StoredMarketCalendar UsCalendar { get; }

    /// <summary>The latest quote of each streamed symbol, asked of the venue when it is old.</summary>
    public QuoteBook Quotes { get; }

    /// <summary>The collection jobs, for <see cref="Scheduler"/>.</summary>
    public IReadOnlyList<ScheduledJob> Jobs() =>
    [
        new("dati-strumenti", "Elenco degli strumenti di OKX e Alpaca",
            Schedule.Daily(new TimeOnly(4, 0), TimeZoneInfo.Utc), InstrumentsAsync) { CatchUpWithin = TimeSpan.FromDays(1) },
        new("dati-storico", "Storico giornaliero e universo delle crypto",
            Schedule.Daily(new TimeOnly(0, 10), TimeZoneInfo.Utc), CryptoAsync) { CatchUpWithin = TimeSpan.FromDays(1) },
        new("dati-storico-azioni", "Storico giornaliero, calendario e universo delle azioni",
            Schedule.Daily(new TimeOnly(22, 30), TimeZoneInfo.Utc), EquitiesAsync) { CatchUpWithin = TimeSpan.FromDays(1) },
        new("dati-riferimento", "Cambi, calendario economico e umore del mercato",
            Schedule.Every(TimeSpan.FromMinutes(10)), ReferenceAsync),
        new("dati-ricerca", "Archivi storici di Binance per la ricerca",
            Schedule.Daily(new TimeOnly(3, 0), TimeZoneInfo.Utc), ResearchAsync) { CatchUpWithin = TimeSpan.FromDays(1) },
        new("dati-pulizia", "Pulizia dei minuti e degli spread vecchi",
            Schedule.Daily(new TimeOnly(2, 30), TimeZoneInfo.Utc), PruneAsync),
        new("dati-freschezza", "Controllo della freschezza dei prezzi",
            Schedule.Every(TimeSpan.FromMinutes(1)), _ => { Freshness.Check(); return Task.CompletedTask; }),
    ];

    /// <summary>Collects the daily history now, for <c>LiveEngine.WantData</c>.</summary>
    public async Task CollectNowAsync(CancellationToken cancellationToken)
    {
        await CryptoAsync(cancellationToken).ConfigureAwait(false);
        await EquitiesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The live streams, reconnected until cancelled. Alongside them the history is brought up to
    /// date at the start, after the instruments when a venue's catalog is still empty.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await UsCalendar.LoadAsync(cancellationToken).ConfigureAwait(false);
        var first = Task.Run(async () =>
        {
            // Alpaca's catalog counts once its keys exist: saved after a first start, they restart this service.
            if ((await _catalog.ListAsync(Venues.Okx, cancellationToken).ConfigureAwait(false)).Count == 0
                || ((await _catalog.ListAsync(Venues.Alpaca, cancellationToken).ConfigureAwait(false)).Count == 0
                    && await AlpacaAsync(null, cancellationToken).ConfigureAwait(false) is not null))
                await InstrumentsAsync(cancellationToken).ConfigureAwait(false);
            await CollectNowAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
        await Task.WhenAll(first,
            StreamAsync(Venues.Okx, CryptoSymbolsAsync, cancellationToken),
            StreamAsync(Venues.Alpaca, EquitySymbolsAsync, cancellationToken)).ConfigureAwait(false);
    }

    // ----- instruments -------------------------------------------------------------------------

    private async Task InstrumentsAsync(CancellationToken cancellationToken)
    {
        await RecordAsync(Venues.Okx, async () =>
        {
            var specs = await _okx.ListInstrumentsAsync(cancellationToken).ConfigureAwait(false);
            var result = await _catalog.SyncAsync(Venues.Okx, specs, complete: true, cancellationToken).ConfigureAwait(false);
            return $"{specs.Count} strumenti, {result.Added} nuovi, {result.Delisted} tolti";
        }, cancellationToken).ConfigureAwait(false);

        if (await AlpacaAsync(Venues.Alpaca, cancellationToken).ConfigureAwait(false) is not { } alpaca)
            return;
        await RecordAsync(Venues.Alpaca, async () =>
        {
            var specs = await alpaca.ListInstrumentsAsync(cancellationToken).ConfigureAwait(false);
            // The Nasdaq directory marks the funds the asset list does not tell apart.
            var listed = NasdaqTraded.Parse(await _web.GetStringAsync(NasdaqTraded.File,
                cancellationToken: cancellationToken).ConfigureAwait(false));
            var result = await _catalog.SyncAsync(Venues.Alpaca, NasdaqTraded.MarkFunds(specs, listed), complete: true,
                cancellationToken).ConfigureAwait(false);
            return $"{specs.Count} titoli, {result.Added} nuovi, {result.Delisted} tolti";
        }, cancellationToken).ConfigureAwait(false);
    }

    // ----- daily history -----------------------------------------------------------------------

    private async Task CryptoAsync(CancellationToken cancellationToken)
    {
        await _collecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ok = await RecordAsync("storico", async () =>
            {
                var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
                // Yesterday is the last day whose candle has closed.
                var last = today.AddDays(-1);
                var stored = 0;
                var spreads = new Dictionary<Guid, double?>();
                var instruments = (await _catalog.ListAsync(Venues.Okx, cancellationToken).ConfigureAwait(false))
                    .Where(i => i.IsCrypto && i.Spec.QuoteCurrency == "EUR" && !CryptoUniverse.Excluded(i.Spec.BaseCurrency ?? ""));
                foreach (var instrument in instruments)
                {
                    var from = (await _bars.LastDayAsync(instrument.Id, cancellationToken).ConfigureAwait(false))?.AddDays(1) ?? HistoryFrom;
                    if (from <= last)
                    {
                        var bars = await _okx.FetchDailyBarsAsync(instrument.Symbol, from, last, cancellationToken).ConfigureAwait(false);
                        stored += await _bars.UpsertDailyAsync(instrument.Id, bars, Venues.Okx, cancellationToken).ConfigureAwait(false);
                        await CheckDailyAsync(_okx, instrument, from.AddDays(-CheckedDays), last,
                            QualityChecks.EveryDay(from.AddDays(-CheckedDays), last), cancellationToken).ConfigureAwait(false);
                    }
                    // One spread sample a day, stamped at midnight, for the universe's spread measure.
                    spreads[instrument.Id] = (await _okx.FetchQuoteAsync(instrument.Symbol, cancellationToken).ConfigureAwait(false)).SpreadBp;
                    if (spreads[instrument.Id] is { } bp)
                        await _universes.AddSpreadAsync(instrument.Id, QualityChecks.Midnight(today), bp, cancellationToken).ConfigureAwait(false);
                }
                var members = await _builder.CryptoAsync(today, i => Task.FromResult(spreads.GetValueOrDefault(i.Id)),
                    cancellationToken).ConfigureAwait(false);
                return $"{stored} barre, universo di {members.Count}";
            }, cancellationToken).ConfigureAwait(false);
            if (ok)
            {
                LastHistoryRun = _clock.UtcNow;
                // The stream takes up the new universe.
                await Interlocked.Exchange(ref _resubscribe, new()).CancelAsync().ConfigureAwait(false);
            }
        }
        finally { _collecting.Release(); }
    }

    private async Task EquitiesAsync(CancellationToken cancellationToken)
    {
        if (await AlpacaAsync("storico_azioni", cancellationToken).ConfigureAwait(false) is not { } alpaca)
            return;
        await _collecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RecordAsync("storico_azioni", async () =>
            {
                var now = _clock.UtcNow;
                var today = AlpacaClient.NewYorkDay(now);
                var sessions = await alpaca.FetchCalendarAsync(today.AddDays(-EquityDays), today.AddDays(60), cancellationToken).ConfigureAwait(false);
                await UsCalendar.SaveAsync(sessions, today.AddDays(-EquityDays), today.AddDays(60), cancellationToken).ConfigureAwait(false);
                // The last session whose bars the free plan can read by now.
                var last = UsCalendar.Sessions(today.AddDays(-10), today)
                    .LastOrDefault(s => s.CloseUtc + _alpacaOptions.SipDelay <= now)?.Date;
                if (last is not { } lastDay)
                    return "nessuna seduta chiusa";

                // The market instrument is data for the engine even though no universe lists it.
                var instruments = (await _catalog.ListAsync(Venues.Alpaca, cancellationToken).ConfigureAwait(false))
                    .Where(i => EquityUniverse.Eligible(i.Spec) || i.Symbol == "SPY").ToList();
                var starts = new Dictionary<Instrument, DateOnly>();
                foreach (var instrument in instruments)
                    starts[instrument] = (await _bars.LastDayAsync(instrument.Id, cancellationToken).ConfigureAwait(false))?.AddDays(1)
                        ?? today.AddDays(-EquityDays);
                var stored = 0;
                // Instruments that start on the same day share their requests.
                foreach (var group in starts.Where(s => s.Value <= lastDay).GroupBy(s => s.Value, s => s.Key))
                {
                    var bySymbol = group.ToDictionary(i => i.Symbol, StringComparer.Ordinal);
                    var fetched = await alpaca.FetchDailyBarsAsync(bySymbol.Keys, group.Key, lastDay, cancellationToken).ConfigureAwait(false);
                    foreach (var (symbol, bars) in fetched)
                    {
                        var instrument = bySymbol[symbol];
                        stored += await _bars.UpsertDailyAsync(instrument.Id, bars, Venues.Alpaca, cancellationToken).ConfigureAwait(false);
                        var from = group.Key.AddDays(-CheckedDays);
                        await CheckDailyAsync(alpaca, instrument, from, lastDay,
                            UsCalendar.Sessions(from, lastDay).Select(s => s.Date), cancellationToken).ConfigureAwait(false);
                    }
                }

                var actions = await alpaca.FetchCorporateActionsAsync(instruments.Select(i => i.Symbol).ToList(),
                    today.AddDays(-30), today.AddDays(30), cancellationToken).ConfigureAwait(false);
                await new CorporateActionStore(_db, _clock).UpsertAsync(actions, cancellationToken).ConfigureAwait(false);
                var members = await _builder.EquityAsync(lastDay, cancellationToken).ConfigureAwait(false);
                return $"{stored} barre, {actions.Count} operazioni societarie, universo di {members.Count}";
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { _collecting.Release(); }
    }

    /// <summary>
    /// Checks the stored days of one instrument: each finding becomes a data issue, a gap is asked
    /// of the source once more, and the days an anomaly touches turn suspect.
    /// </summary>
    private async Task CheckDailyAsync(IMarketDataSource source, Instrument instrument, DateOnly from, DateOnly to,
        IEnumerable<DateOnly> expected, CancellationToken cancellationToken)
    {
        var bars = await _bars.DailyAsync(instrument.Id, from, to, cancellationToken).ConfigureAwait(false);
        foreach (var finding in QualityChecks.CheckDaily(bars, expected))
        {
            var id = await _issues.RecordAsync(instrument.Id, Timeframes.Day, finding, cancellationToken).ConfigureAwait(false);
            var first = DateOnly.FromDateTime(finding.StartsAt.UtcDateTime);
            var last = DateOnly.FromDateTime(finding.EndsAt.UtcDateTime);
            if (finding.Kind == IssueKinds.Gap)
            {
                var found = await source.FetchDailyBarsAsync(instrument.Symbol, first, last, cancellationToken).ConfigureAwait(false);
                if (await _bars.UpsertDailyAsync(instrument.Id, found, source.Venue, cancellationToken).ConfigureAwait(false) > 0)
                    await _issues.ResolveAsync(id, IssueStatus.Recovered, $"{found.Count} barre riprese", cancellationToken).ConfigureAwait(false);
                else
                    await _issues.AttemptAsync(id, cancellationToken).ConfigureAwait(false);
            }
            else if (IssueKinds.MakesSuspect(finding.Kind))
            {
                foreach (var day in QualityChecks.EveryDay(first, last))
                    await _bars.SetDailyQualityAsync(instrument.Id, day, BarQuality.Suspect, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    // ----- reference sources, research archives, pruning ---------------------------------------

    private async Task ReferenceAsync(CancellationToken cancellationToken)
    {
        // Each source keeps its own pace and records its own state; one that fails stops no other.
        await _reference.RefreshFxAsync(cancellationToken).ConfigureAwait(false);
        await _reference.RefreshCalendarAsync(cancellationToken).ConfigureAwait(false);
        await _reference.RefreshFredAsync(cancellationToken).ConfigureAwait(false);
        var equities = await _universes.AsOfAsync(Universes.Equity, DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime),
            cancellationToken).ConfigureAwait(false);
        await _reference.RefreshEarningsAsync(equities.Select(m => m.Symbol).ToHashSet(StringComparer.Ordinal),
            cancellationToken).ConfigureAwait(false);
        await _reference.RefreshMoodAsync(cancellationToken).ConfigureAwait(false);
    }

    private Task ResearchAsync(CancellationToken cancellationToken) =>
        RecordAsync(Venues.Binance, async () =>
        {
            var store = new ResearchStore(_research);
            var importer = new BinanceImporter(_web, store, _clock);
            var bars = 0;
            foreach (var symbol in CryptoTrendProtocol.Archives)
                bars += (await importer.ImportAsync(symbol, "1d", 2017, 8, cancellationToken).ConfigureAwait(false)).Bars;
            var rates = await _db.ReadAsync(s => s.QueryAsync(
                "SELECT rate_date, rate, source FROM fx_rates WHERE base = @b AND quote = @q ORDER BY rate_date",
                r => new FxRate("EUR", "USD", BarStore.ParseDay(r.Text("rate_date")), r.Money("rate"), r.Text("source")),
                ("b", "EUR"), ("q", "USD")), cancellationToken).ConfigureAwait(false);
            var written = await EuroHistory.ConvertAllAsync(store, rates, cancellationToken).ConfigureAwait(false);
            return $"{bars} barre nuove, {written.Count} serie in euro";
        }, cancellationToken);

    private async Task PruneAsync(CancellationToken cancellationToken)
    {
        await _bars.PruneMinutesAsync(cancellationToken).ConfigureAwait(false);
        await _universes.PruneSpreadsAsync(cancellationToken).ConfigureAwait(false);
    }

    // ----- live streams ------------------------------------------------------------------------

    private async Task<IReadOnlyList<Instrument>> CryptoSymbolsAsync(CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
        var symbols = (await _universes.AsOfAsync(Universes.Crypto, today, cancellationToken).ConfigureAwait(false))
            .Select(m => m.Symbol).Union(CoreCrypto);
        return await FindAsync(Venues.Okx, symbols, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<Instrument>> EquitySymbolsAsync(CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
        // The free plan follows a limited number of symbols: the best ranked.
        var symbols = (await _universes.AsOfAsync(Universes.Equity, today, cancellationToken).ConfigureAwait(false))
            .Select(m => m.Symbol).Take(_alpacaOptions.MaxStreamSymbols);
        return await FindAsync(Venues.Alpaca, symbols, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<Instrument>> FindAsync(string venue, IEnumerable<string> symbols, CancellationToken cancellationToken)
    {
        var found = new List<Instrument>();
        foreach (var symbol in symbols)
            if (await _catalog.FindAsync(venue, symbol, cancellationToken).ConfigureAwait(false) is { } instrument)
                found.Add(instrument);
        return found;
    }

    /// <summary>One venue's stream, opened again after each drop with a growing pause, and after each new universe.</summary>
    private async Task StreamAsync(string venue, Func<CancellationToken, Task<IReadOnlyList<Instrument>>> symbols,
        CancellationToken cancellationToken)
    {
        var pause = TimeSpan.FromSeconds(5);
        var followed = new HashSet<Guid>();
        while (!cancellationToken.IsCancellationRequested)
        {
            IMarketDataSource? source = venue == Venues.Okx ? _okx : await AlpacaAsync(null, cancellationToken).ConfigureAwait(false);
            var instruments = source is null ? [] : await symbols(cancellationToken).ConfigureAwait(false);
            if (source is null || instruments.Count == 0)
            {
                await _clock.WaitUntilAsync(_clock.UtcNow + TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                continue;
            }
            var bySymbol = instruments.ToDictionary(i => i.Symbol, StringComparer.Ordinal);
            foreach (var gone in followed.Except(instruments.Select(i => i.Id)))
                Freshness.Unfollow(gone);
            foreach (var instrument in instruments)
                Freshness.Follow(instrument.Id, instrument.Symbol);
            followed = instruments.Select(i => i.Id).ToHashSet();

            using var stream = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _resubscribe.Token);
            string? reason = null;
            try
            {
                await foreach (var marketEvent in source.StreamAsync(bySymbol.Keys, stream.Token).ConfigureAwait(false))
                {
                    if (venue == Venues.Okx && !_live)
                        Connected(venue, true, null);
                    pause = TimeSpan.FromSeconds(5);
                    if (bySymbol.TryGetValue(marketEvent.Symbol, out var instrument))
                        await TakeAsync(source, instrument, marketEvent, stream.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A new universe: open again at once with its symbols.
                pause = TimeSpan.Zero;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                reason = exception.Message;
                LogStreamFailed(_logger, venue, exception);
            }
            if (venue == Venues.Okx && _live)
                Connected(venue, false, reason);
            if (pause > TimeSpan.Zero)
                await _clock.WaitUntilAsync(_clock.UtcNow + pause, cancellationToken).ConfigureAwait(false);
            pause = TimeSpan.FromTicks(Math.Min(pause.Ticks * 2 + TimeSpan.FromSeconds(5).Ticks, TimeSpan.FromMinutes(5).Ticks));
        }
    }

    private void Connected(string venue, bool connected, string? reason)
    {
        _live = connected;
        _bus.Publish(new FeedChanged(venue, connected, _clock.UtcNow, reason));
    }

    /// <summary>
    /// One streamed event: it freshens its instrument, a quote goes to the book, a closed minute
    /// to the store, after the minutes missing before it are asked of the venue.
    /// </summary>
    private async Task TakeAsync(IMarketDataSource source, Instrument instrument, MarketEvent marketEvent,
        CancellationToken cancellationToken)
    {
        Freshness.Touch(instrument.Id, marketEvent.At);
        if (marketEvent is QuoteEvent quote)
            Quotes.Put(quote.Quote);
        if (marketEvent is not BarEvent { Closed: true } bar)
            return;

        var previous = await _bars.LastMinuteAsync(instrument.Id, cancellationToken).ConfigureAwait(false);
        await _bars.UpsertMinuteAsync(instrument.Id, [bar.Bar], source.Venue, BarQuality.Ok, cancellationToken).ConfigureAwait(false);
        if (previous is not { } last || bar.Bar.OpensAt - last <= TimeSpan.FromMinutes(1) || bar.Bar.OpensAt <= last)
            return;
        // A gap after a drop is filled from the venue, at most the last day of it.
        var from = last.AddMinutes(1) < bar.Bar.OpensAt.AddDays(-1) ? bar.Bar.OpensAt.AddDays(-1) : last.AddMinutes(1);
        var missing = await source.FetchMinuteBarsAsync(instrument.Symbol, from, bar.Bar.OpensAt, cancellationToken).ConfigureAwait(false);
        await _bars.UpsertMinuteAsync(instrument.Id, missing, source.Venue, BarQuality.Ok, cancellationToken).ConfigureAwait(false);
        // Crypto trades every minute; equity minutes without trades have no bar and are no gap.
        var stored = await _bars.MinuteAsync(instrument.Id, last, bar.Bar.OpensAt.AddMinutes(1), cancellationToken).ConfigureAwait(false);
        foreach (var finding in QualityChecks.CheckMinutes(stored,
                     instrument.IsCrypto ? QualityChecks.EveryMinute(last, bar.Bar.OpensAt) : null))
            await _issues.RecordAsync(instrument.Id, Timeframes.Minute, finding, cancellationToken).ConfigureAwait(false);
    }

    // ----- helpers -----------------------------------------------------------------------------

    /// <summary>The quote of a symbol from its venue: crypto pairs carry a dash, US tickers none.</summary>
    private async Task<Quote?> FetchQuoteAsync(string symbol, CancellationToken cancellationToken)
    {
        if (symbol.Contains('-'))
            return await _okx.FetchQuoteAsync(symbol, cancellationToken).ConfigureAwait(false);
        return await AlpacaAsync(null, cancellationToken).ConfigureAwait(false) is { } alpaca
            ? await alpaca.FetchQuoteAsync(symbol, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// An Alpaca client on the keys stored now, or null without them; then the source named, if
    /// any, is recorded as switched off.
    /// </summary>
    private async Task<AlpacaClient?> AlpacaAsync(string? source, CancellationToken cancellationToken)
    {
        var key = await _secrets.RevealAsync("ALPACA_API_KEY", cancellationToken).ConfigureAwait(false);
        var secret = await _secrets.RevealAsync("ALPACA_API_SECRET", cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(secret))
            return new AlpacaClient(_http, _clock, new AlpacaCredentials(key, secret), _alpacaOptions, _sockets);
        if (source is not null)
            await _states.RecordAsync(source, enabled: false, success: false, error: null,
                note: "Spento: mancano le chiavi ALPACA_API_KEY e ALPACA_API_SECRET del conto di prova.",
                cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>Runs one source's work and records how it went; a failure is recorded and logged, never thrown.</summary>
    private async Task<bool> RecordAsync(string source, Func<Task<string>> work, CancellationToken cancellationToken)
    {
        try
        {
            var note = await work().ConfigureAwait(false);
            await _states.RecordAsync(source, enabled: true, success: true, error: null, note, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSourceFailed(_logger, source, exception);
            await _states.RecordAsync(source, enabled: true, success: false, Redactor.Redact(exception.Message), null,
                cancellationToken).ConfigureAwait(false);
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Market data source {Source} failed")]
    private static partial void LogSourceFailed(ILogger logger, string source, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The {Venue} stream dropped")]
    private static partial void LogStreamFailed(ILogger logger, string venue, Exception exception);
}
