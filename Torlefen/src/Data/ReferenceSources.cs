using System.Globalization;

using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// Il giro di rinfresco delle sorgenti di riferimento: BCE (cambio EUR/USD), calendario
/// (banche centrali + Forex Factory) e FRED. Ognuna nel proprio giro non troppo ravvicinato, tutte
/// annotate nelle sorgenti dati; una che cade non blocca le altre.
/// </summary>
public sealed class ReferenceSources
{
    /// <summary>
    /// One constant serves as both the MinInterval key and the recorded source name, so the two
    /// cannot drift apart.
    /// </summary>
    public const string OkxDerivatives = "okx_derivatives";

    /// <summary>Le valute di cui si tengono i cambi contro l'euro.</summary>
    public static readonly IReadOnlyList<string> Currencies = ["USD"];

    /// <summary>Il tempo minimo fra due interrogazioni di ciascuna sorgente.</summary>
    public static readonly IReadOnlyDictionary<string, TimeSpan> MinInterval =
        new Dictionary<string, TimeSpan>
        {
            ["ecb"] = TimeSpan.FromMinutes(30),
            ["forexfactory"] = TimeSpan.FromMinutes(55),
            ["fred"] = TimeSpan.FromHours(12),
            ["finnhub"] = TimeSpan.FromHours(12),
            ["alternative.me"] = TimeSpan.FromMinutes(55),
            ["cboe"] = TimeSpan.FromHours(6),
            [OkxDerivatives] = TimeSpan.FromMinutes(55),
            ["central_banks"] = TimeSpan.Zero,
        };

    private readonly ApiHttp _http;
    private readonly IClock _clock;
    private readonly SettingsStore _settings;
    private readonly Func<string, CancellationToken, Task<string?>> _secret;
    private readonly OkxClient? _okx;
    private readonly SourceStateStore _states;
    private readonly FxStore _fx;
    private readonly CalendarEventStore _calendar;
    private readonly MoodStore _mood;

    public ReferenceSources(
        ApiHttp http, Db.Database db, IClock clock, SettingsStore settings,
        Func<string, CancellationToken, Task<string?>> secret, OkxClient? okx = null)
    {
        _http = http;
        _clock = clock;
        _settings = settings;
        _secret = secret;
        _okx = okx;
        _states = new SourceStateStore(db, clock);
        _fx = new FxStore(db, clock);
        _calendar = new CalendarEventStore(db, clock);
        _mood = new MoodStore(db, clock);
    }

    /// <summary>Il cambio di riferimento BCE: la prima volta l'archivio storico, poi gli ultimi cambi.</summary>
    public Task<bool> RefreshFxAsync(CancellationToken cancellationToken) =>
        RunAsync("ecb", async () =>
        {
            var latest = await _fx.LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false);
            // The date is taken in UTC, so "today" does not depend on the server's time zone.
            var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);

            if (latest is null)
            {
                // Nessun cambio ancora salvato: si carica l'intero archivio storico.
                var history = await _http.GetBytesAsync(Ecb.History, cancellationToken: cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new MarketDataException("BCE: archivio storico dei cambi non trovato.", retryable: true);
                var csv = Ecb.ExtractHistoryCsv(history);
                var all = Ecb.ParseHistoryCsv(csv, Currencies);
                await _fx.UpsertAsync(all, cancellationToken).ConfigureAwait(false);
                return $"{all.Count} cambi";
            }

            // Con l'ultimo cambio più vecchio di quattro giorni si recuperano gli ultimi 90 giorni.
            var uri = latest.Date < today.AddDays(-4) ? Ecb.Last90Days : Ecb.Daily;
            var xml = await _http.GetStringAsync(uri, cancellationToken: cancellationToken).ConfigureAwait(false);
            var rates = Ecb.ParseXml(xml, Currencies);
            await _fx.UpsertAsync(rates, cancellationToken).ConfigureAwait(false);
            return $"{rates.Count} cambi";
        }, cancellationToken);

    /// <summary>Il calendario: le date deliberate delle banche centrali (dall'elenco nelle impostazioni) e la settimana dalla Forex Factory.</summary>
    public async Task<bool> RefreshCalendarAsync(CancellationToken cancellationToken)
    {
        // Both sources are awaited into separate variables before combining them. A failure of
        // central_banks therefore does not stop the forexfactory attempt, as a short-circuited &&
        // would.
        var banks = await RunAsync("central_banks", async () =>
        {
            var meetings = await _settings.GetAsync(SettingsStore.CentralBankMeetings.Key, cancellationToken)
                .ConfigureAwait(false);
            var events = CentralBanks.Parse(meetings.Value);
            await _calendar.UpsertAsync(events, cancellationToken).ConfigureAwait(false);

            // Se l'elenco delle riunioni finisce entro 60 giorni si avvisa di aggiungere
            // le date del nuovo anno nelle impostazioni.
            DateTimeOffset? lastDate = events.Count == 0 ? null : events.Max(e => e.OccursAt);
            var coverageEnds = lastDate;
            // The warning is stored as the note of a successful run, not as an error. Example: now
            // is 1 November and the last meeting is 15 December, which is before 31 December, so
            // the warning appears.
            return coverageEnds is { } end && end < _clock.UtcNow.AddDays(60)
                ? $"L'elenco delle riunioni finisce il {end:dd/MM/yyyy}: aggiungi le date del nuovo anno nelle impostazioni."
                : $"{events.Count} riunioni";
        }, cancellationToken).ConfigureAwait(false);

        var calendar = await RunAsync("forexfactory", async () =>
        {
            var xml = await _http.GetStringAsync(ForexFactory.ThisWeek, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var events = ForexFactory.Parse(xml);
            await _calendar.UpsertAsync(events, cancellationToken).ConfigureAwait(false);
            return $"{events.Count} eventi";
        }, cancellationToken).ConfigureAwait(false);

        return banks && calendar;
    }

    /// <summary>Le date di pubblicazione dei dati macro dalla FRED, entro 120 giorni.</summary>
    public async Task<bool> RefreshFredAsync(CancellationToken cancellationToken)
    {
        // With no key, the disabled state is written directly, outside RunAsync's interval check.
        // Every call rewrites it and returns false.
        var key = await _secret("FRED_API_KEY", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(key))
        {
            await _states.RecordAsync("fred", enabled: false, success: false, error: null,
                note: "Spento: manca la chiave FRED_API_KEY. Il calendario usa solo Forex Factory.",
                cancellationToken).ConfigureAwait(false);
            return false;
        }

        return await RunAsync("fred", async () =>
        {
            var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
            var count = 0;
            // An exception from one release ends the loop. Earlier releases stay stored, but the
            // run is recorded as failed.
            foreach (var (releaseId, title) in Fred.Releases)
            {
                var xml = await _http.GetStringAsync(Fred.ReleaseDates(releaseId, key, from: today),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                var events = Fred.Parse(xml, title, today);
                // The count is the sum of what UpsertAsync reports for each release. Events 120
                // days or more ahead are dropped.
                count += await _calendar.UpsertAsync(
                    events.Where(e => e.OccursAt < _clock.UtcNow.AddDays(120)), cancellationToken)
                    .ConfigureAwait(false);
            }
            return $"{count} date";
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>I rilasci trimestrali fra le azioni del registro.</summary>
    public async Task<bool> RefreshEarningsAsync(
        IReadOnlySet<string> symbols, CancellationToken cancellationToken)
    {
        var key = await _secret("FINNHUB_API_KEY", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(key))
        {
            await _states.RecordAsync("finnhub", enabled: false, success: false, error: null,
                note: "Spento: manca la chiave FINNHUB_API_KEY. Il filtro sulle trimestrali è disattivato.",
                cancellationToken).ConfigureAwait(false);
            return false;
        }

        return await RunAsync("finnhub", async () =>
        {
            var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
            // The window is today through 14 days ahead.
            var xml = await _http.GetStringAsync(
                Finnhub.Earnings(today, today.AddDays(14), key),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var events = Finnhub.Parse(xml, symbols);
            await _calendar.UpsertAsync(events, cancellationToken).ConfigureAwait(false);
            return $"{events.Count} trimestrali";
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Il filtro delle trimestrali vale solo con la sorgente attiva e aggiornata con successo
    /// da meno di due giorni.
    /// </summary>
    public async Task<bool> EarningsFilterActiveAsync(CancellationToken cancellationToken)
    {
        var states = await _states.ListAsync(cancellationToken).ConfigureAwait(false);
        var finnhub = states.FirstOrDefault(s => s.Source == "finnhub");
        // A missing key records Enabled false, which turns the filter off. Because failures keep
        // last_success_at, the filter stays on for up to two days after the last success.
        return finnhub is { Enabled: true, LastSuccessAt: { } recorded }
            && _clock.UtcNow - recorded < TimeSpan.FromDays(2);
    }

    /// <summary>L'umore del mercato: l'indice Fear &amp; Greed, la chiusura del VIX e, dal sorgente in app, il funding e l'open interest del perpetuo BTC.</summary>
    public async Task<bool> RefreshMoodAsync(CancellationToken cancellationToken)
    {
        var fng = await RunAsync("alternative.me", async () =>
        {
            // Senza letture salvate si chiede oltre un anno di storico, altrimenti solo le ultime.
            var empty = await _mood.LatestAsync("fear_greed", cancellationToken).ConfigureAwait(false) is null;
            // An empty store requests 400 readings to build history. Otherwise 2 readings cover
            // the latest values.
            var json = await _http.GetStringAsync(FearGreed.Latest(empty ? 400 : 2),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var readings = FearGreed.Parse(json);
            await _mood.UpsertAsync(readings, cancellationToken).ConfigureAwait(false);
            return "Indice di paura e avidità: alternative.me";
        }, cancellationToken).ConfigureAwait(false);
        var vix = await RunAsync("cboe", async () =>
        {
            // Only VIX closes from the last 400 days are kept from the full CSV.
            var from = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime).AddDays(-400);
            var csv = await _http.GetStringAsync(VixHistory.Csv, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var readings = VixHistory.Parse(csv, from);
            await _mood.UpsertAsync(readings, cancellationToken).ConfigureAwait(false);
            return $"{readings.Count} chiusure";
        }, cancellationToken).ConfigureAwait(false);

        // Without an OKX client the result depends only on the two other sources.
        if (_okx is null)
            return fng && vix;

        var okx = await RunAsync(OkxDerivatives, async () =>
        {
            const string instId = "BTC-USDT-SWAP";
            var rate = await _okx.FetchFundingRateAsync(instId, cancellationToken).ConfigureAwait(false);
            var open = await _okx.FetchOpenInterestAsync(instId, cancellationToken).ConfigureAwait(false);
            // Both readings are written together, only after both fetches succeed.
            await _mood.UpsertAsync(
            [
                new MoodReading("btc_funding", rate.At, rate.Rate,
                    MoodLabels.Funding(rate.Rate, rate.Interval), "okx"),
                new MoodReading("btc_open_interest", open.At, open.Usd, null, "okx"),
            ], cancellationToken).ConfigureAwait(false);
            // Example: a rate of 0.0001 formats as "0.0100 %".
            return $"funding {rate.Rate.ToString("P4", CultureInfo.InvariantCulture)}";
        }, cancellationToken).ConfigureAwait(false);

        return fng && vix && okx;
    }

    /// <summary>Lo stato delle sorgenti, per le impostazioni.</summary>
    public Task<IReadOnlyList<SourceState>> StatesAsync(CancellationToken cancellationToken) =>
        _states.ListAsync(cancellationToken);

    private async Task<bool> RunAsync(
        string source, Func<Task<string>> work, CancellationToken cancellationToken)
    {
        // Un giro non troppo ravvicinato: ogni sorgente si interroga al più una volta nel suo
        // tempo minimo (MinInterval, cinque minuti se non indicato).
        var states = await _states.ListAsync(cancellationToken).ConfigureAwait(false);
        // LastRequestAt is also set on failure, so a failing source waits its interval too. A
        // skipped source returns true, so callers cannot tell a skip from a success. central_banks
        // has a zero interval, so it is never skipped unless the clock moves backwards.
        if (states.FirstOrDefault(s => s.Source == source) is { LastRequestAt: { } last }
            && _clock.UtcNow - last < (MinInterval.GetValueOrDefault(source, TimeSpan.FromMinutes(5))))
            return true; // interrogata da poco: nessun aggiornamento

        try
        {
            var outcome = await work().ConfigureAwait(false);
            await _states.RecordAsync(source, enabled: true, success: true, error: null,
                note: outcome, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is MarketDataException or HttpRequestException or FormatException
            or System.Text.Json.JsonException or System.Xml.XmlException
            or TaskCanceledException or InvalidDataException
            or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            // A requested cancellation propagates and is not recorded. A TaskCanceledException
            // without a requested cancellation, such as an HTTP timeout, is recorded as a failure.
            if (cancellationToken.IsCancellationRequested)
                throw;
            // The note from before the failure is kept, so a failed attempt does not erase the
            // last success summary. The error text passes through Redactor before it is stored.
            await _states.RecordAsync(source, enabled: true, success: false,
                error: Redactor.Redact(ex.Message),
                note: states.FirstOrDefault(s => s.Source == source)?.Note,
                cancellationToken).ConfigureAwait(false);
            return false;
        }
    }
}
