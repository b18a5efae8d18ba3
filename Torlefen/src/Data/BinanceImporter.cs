using System.Globalization;
using Torlefen.Brokers;
using Torlefen.Core;

namespace Torlefen.Data;

/// <summary>What an import left the store with.</summary>
/// <remarks><paramref name="Notes"/> says why a window stopped early; a month that is not yet
/// published is not a failure, the import has to stop somewhere and that is how it says it.</remarks>
public sealed record ImportResult(
    string Venue,
    string Symbol,
    string Timeframe,
    int Bars,
    DateTimeOffset? First,
    DateTimeOffset? Last,
    IReadOnlyList<string> Notes);

/// <summary>
/// Brings Binance's public history into the store, one month at a time, and checks every archive
/// against its own SHA-256 before a bar of it lands. Read from the file rather than the
/// <c>/api/v3/klines</c> endpoint because that endpoint hands back at most 1000 bars per call and
/// is rate-limited; the archive carries a month in one download.
/// </summary>
public sealed class BinanceImporter
{
    private readonly ApiHttp _http;
    private readonly ResearchStore _store;
    private readonly IClock _clock;
    private readonly RateLimiter _limiter;

    /// <summary>An importer into the research store at <paramref name="researchDir"/>, on the system clock.</summary>
    public BinanceImporter(string researchDir, ApiHttp http)
        : this(http, new ResearchStore(researchDir), new SystemClock())
    {
    }

    public BinanceImporter(ApiHttp http, ResearchStore store, IClock clock)
    {
        _http = http;
        _store = store;
        _clock = clock;
        // Each month spends two of these five requests per second: one for the archive and one for
        // its checksum.
        _limiter = new RateLimiter(_clock, maxPerWindow: 5, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Imports a symbol from <paramref name="fromYear"/>-<paramref name="fromMonth"/> up to the
    /// current one. Months of a year that is already on disk, together with the year after it,
    /// are skipped.
    /// </summary>
    /// <remarks>
    /// Missing months before any data has landed, other than the last two, are skipped rather
    /// than fatal: a symbol listed mid-window must still bring its history. Any other missing
    /// month ends the import and is recorded in <see cref="ImportResult.Notes"/>.
    /// </remarks>
    public async Task<ImportResult> ImportAsync(
        string symbol,
        string interval,
        int fromYear,
        int fromMonth,
        CancellationToken cancellationToken)
    {
        var timeframe = interval switch { "1m" => "1m", "1d" => "1d", _ => interval };

        var notes = new List<string>();
        var total = 0;
        DateTimeOffset? first = null, last = null;

        var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
        var have = _store.Years("binance", symbol, timeframe).ToHashSet();

        for (var month = new DateOnly(fromYear, fromMonth, 1); month <= today; month = month.AddMonths(1))
        {
            // Example: with 2021 and 2022 stored, 2021's months are skipped, and 2022's are
            // fetched because 2023 is absent.
            if (have.Contains(month.Year) && have.Contains(month.Year + 1))
                continue;   // Years are complete years only: never "covered" from the outside in.

            var bars = await MonthAsync(symbol, interval, month, cancellationToken).ConfigureAwait(false);
            // A null download is treated as an archive that is not there.
            if (bars is null)
            {
                // Before any month has landed, an older missing month predates the symbol's
                // listing and is skipped. Otherwise it is a month not yet published, and the
                // import stops there and says so.
                if (total == 0 && month < new DateOnly(today.Year, today.Month, 1).AddMonths(-1))
                    continue;
                notes.Add($"{month:yyyy-MM}: archivio non ancora pubblicato");
                break;
            }

            // An empty archive leaves total at zero, so the listing-gap rule still applies to the
            // months after it.
            if (bars.Count == 0)
                continue;

            await _store.WriteAsync("binance", symbol, timeframe, bars, cancellationToken).ConfigureAwait(false);
            total += bars.Count;
            // First is set only by the first month that writes bars. Last moves with every month
            // written.
            first ??= bars[0].OpensAt;
            last = bars[^1].OpensAt;
        }

        return new ImportResult("binance", symbol, timeframe, total, first, last, notes);
    }

    /// <summary>
    /// Imports the one month <paramref name="month"/> (<c>yyyy-MM</c>), whatever the store already
    /// holds. An archive that is not there is an error here, since that month was asked for.
    /// </summary>
    public async Task<ImportResult> ImportMonthAsync(string symbol, string interval, string month,
        CancellationToken cancellationToken = default)
    {
        if (!DateOnly.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first))
            throw new MarketDataException($"Binance: «{month}» non è un mese nella forma AAAA-MM.", retryable: false);
        var bars = await MonthAsync(symbol, interval, first, cancellationToken).ConfigureAwait(false)
            ?? throw new MarketDataException($"Binance: l'archivio {month} di {symbol} {interval} non c'è.", retryable: false);
        if (bars.Count > 0)
            await _store.WriteAsync("binance", symbol, interval, bars, cancellationToken).ConfigureAwait(false);
        return new ImportResult("binance", symbol, interval, bars.Count, bars.FirstOrDefault()?.OpensAt,
            bars.LastOrDefault()?.OpensAt, []);
    }

    /// <summary>The month's bars, checked against the archive's SHA-256; null when the archive is not there.</summary>
    private async Task<IReadOnlyList<ResearchBar>?> MonthAsync(string symbol, string interval, DateOnly month,
        CancellationToken cancellationToken)
    {
        var url = BinanceArchive.Monthly(symbol, interval, month.Year, month.Month);

        var zip = await _http.GetBytesAsync(url, _limiter, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (zip is null)
            return null;

        var expected = await _http.GetStringAsync(BinanceArchive.ChecksumOf(url), _limiter,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // The archive is checked before anything from it is parsed or stored. A mismatch
        // throws, and months already written stay in the store.
        if (!BinanceArchive.Verify(zip, expected))
            throw new MarketDataException(
                $"Binance: l'archivio {month:yyyy-MM} di {symbol} non corrisponde alla sua impronta SHA-256.",
                retryable: false);

        return BinanceArchive.ReadZip(zip);
    }
}
