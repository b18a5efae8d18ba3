/*
 * Persists per-instrument daily bars in bars_1d and minute bars in bars_1m through the Database
 * abstraction, sending writes through WriteAsync callbacks and reads through ReadAsync callbacks.
 * Days are stored as invariant yyyy-MM-dd text, so the range filters and MIN/MAX on the day column
 * compare strings, and every round trip has to go through DayText and ParseDay. Both upserts key
 * on instrument plus day or opens_at, so sending a bar again overwrites its prices, source and
 * quality instead of adding a row. The injected clock stamps the timestamps, mints the row ids and
 * sets the minute retention cutoff.
 */
using System.Globalization;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>Stores and reads calendar bars and the minute book. Code goes through the database
/// abstraction.</summary>
public sealed class BarStore
{
    /// <summary>
    /// Every SQL statement here runs inside a callback handed to ReadAsync or WriteAsync on this
    /// object.
    /// </summary>
    private readonly Database _database;
    /// <summary>
    /// The clock is read for created_at and updated_at, passed to Ids.NewId for each row, and used
    /// for the pruning cutoff.
    /// </summary>
    private readonly IClock _clock;

    public BarStore(Database db, IClock clock)
    {
        _database = db;
        _clock = clock;
    }

    /// <summary>ISO dates — they sort correctly as text.</summary>
    public const string DayFormat = "yyyy-MM-dd";

    /// <summary>
    /// The fixed-width, zero-padded year-month-day form makes text order match date order, which
    /// the day range queries and MIN/MAX depend on.
    /// </summary>
    public static string DayText(DateOnly day) => day.ToString(DayFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact throws FormatException on any text not in exactly DayFormat, so a stored day in
    /// another shape fails the read.
    /// </summary>
    public static DateOnly ParseDay(string text) =>
        DateOnly.ParseExact(text, DayFormat, CultureInfo.InvariantCulture);

    public async Task<int> UpsertDailyAsync(Guid instrumentId, IEnumerable<DailyBar> bars, string source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var list = bars.ToList();
        // An empty batch returns 0 without opening a write.
        if (list.Count == 0)
        {
            return 0;
        }

        // The time is captured once, so every row of the batch gets the same created_at and
        // updated_at.
        DateTimeOffset now = _clock.UtcNow;
        return await _database.WriteAsync(async s =>
        {
            // On conflict, id and created_at are left out of the SET list, so the id minted on the
            // first insert is kept and the new one is discarded. The four adjusted columns are
            // always overwritten, becoming null when the incoming bar has no Adjusted prices.
            const string sql =
                "INSERT INTO bars_1d (id, instrument_id, day, open, high, low, close, volume, quote_volume, " +
                "adj_open, adj_high, adj_low, adj_close, source, quality, created_at, updated_at) " +
                "VALUES (@id, @i, @d, @o, @h, @l, @c, @v, @qv, @ao, @ah, @al, @ac, @src, @q, @now, @now) " +
                "ON CONFLICT (instrument_id, day) DO UPDATE SET " +
                "open = excluded.open, high = excluded.high, low = excluded.low, close = excluded.close, " +
                "volume = excluded.volume, quote_volume = excluded.quote_volume, " +
                "adj_open = excluded.adj_open, adj_high = excluded.adj_high, adj_low = excluded.adj_low, " +
                "adj_close = excluded.adj_close, source = excluded.source, quality = excluded.quality, " +
                "updated_at = excluded.updated_at";

            // Each bar runs as its own statement inside the one write callback. If the batch holds
            // the same day twice, the later bar wins.
            foreach (var b in list)
            {
                await s.ExecuteAsync(sql, cancellationToken,
                    ("id", Ids.NewId(_clock)), ("i", instrumentId), ("d", DayText(b.Day)),
                    ("o", b.Open), ("h", b.High), ("l", b.Low), ("c", b.Close),
                    ("v", b.Volume), ("qv", b.QuoteVolume),
                    ("ao", b.Adjusted?.Open), ("ah", b.Adjusted?.High), ("al", b.Adjusted?.Low), ("ac", b.Adjusted?.Close),
                    ("src", source), ("q", b.Quality), ("now", now)).ConfigureAwait(false);
            }

            // The result is the input count, not the number of rows the database reports as
            // changed.
            return list.Count;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DailyBar>> DailyAsync(Guid instrumentId, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        // Both ends are inclusive, and the ORDER BY returns bars oldest first.
        return await _database.ReadAsync(s => s.QueryAsync(
            "SELECT day, open, high, low, close, volume, quote_volume, adj_open, adj_high, adj_low, adj_close, quality " +
            "FROM bars_1d WHERE instrument_id = @i AND day >= @f AND day <= @t ORDER BY day",
            ReadDaily, ("i", instrumentId), ("f", DayText(from)), ("t", DayText(to))), cancellationToken).ConfigureAwait(false);
    }

    public async Task<DateOnly?> LastDayAsync(Guid instrumentId, CancellationToken cancellationToken)
    {
        // MAX over the ISO text yields the latest day. With no rows the aggregate is null, and the
        // method returns null rather than parsing it.
        string? day = await _database.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT MAX(day) AS d FROM bars_1d WHERE instrument_id = @i", r => r.TextOrNull("d"), ("i", instrumentId)),
            cancellationToken).ConfigureAwait(false);
        return day is null ? null : ParseDay(day);
    }

    public async Task<DateOnly?> FirstDayAsync(Guid instrumentId, CancellationToken cancellationToken)
    {
        // Same as LastDayAsync, but MIN gives the earliest stored day.
        string? day = await _database.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT MIN(day) AS d FROM bars_1d WHERE instrument_id = @i", r => r.TextOrNull("d"), ("i", instrumentId)),
            cancellationToken).ConfigureAwait(false);
        return day is null ? null : ParseDay(day);
    }

    /// <summary>
    /// Counts all stored days for the instrument, ignoring quality and whether adjusted prices are
    /// present.
    /// </summary>
    public Task<long> CountDailyAsync(Guid instrumentId, CancellationToken cancellationToken)
        => _database.ReadAsync(s => s.CountAsync(
            "SELECT COUNT(*) FROM bars_1d WHERE instrument_id = @i", ("i", instrumentId)), cancellationToken);

    /// <summary>Multiply the adjusted prices of every bar on or before <paramref name="through"/> by one
    /// factor — the rebase that lets a fetch rooted at a different price level join the series already
    /// stored. Rows without adjusted prices are untouched.</summary>
    public Task<int> RescaleAdjustedAsync(Guid instrumentId, DateOnly through, double factor, CancellationToken cancellationToken)
        => _database.WriteAsync(s => s.ExecuteAsync(
            "UPDATE bars_1d SET adj_open = adj_open * @f, adj_high = adj_high * @f, adj_low = adj_low * @f, " +
            "adj_close = adj_close * @f, updated_at = @now " +
            "WHERE instrument_id = @i AND day <= @d AND adj_close IS NOT NULL",
            cancellationToken, ("f", factor), ("now", _clock.UtcNow), ("i", instrumentId), ("d", DayText(through))), cancellationToken);

    /// <summary>Re-grade one stored day.</summary>
    public Task SetDailyQualityAsync(Guid instrumentId, DateOnly day, string quality, CancellationToken cancellationToken)
        => _database.WriteAsync(s => s.ExecuteAsync(
            "UPDATE bars_1d SET quality = @q, updated_at = @now WHERE instrument_id = @i AND day = @d",
            cancellationToken, ("q", quality), ("now", _clock.UtcNow), ("i", instrumentId), ("d", DayText(day))), cancellationToken);

    /// <summary>Remove one stored day.</summary>
    public Task DeleteDailyAsync(Guid instrumentId, DateOnly day, CancellationToken cancellationToken)
        => _database.WriteAsync(s => s.ExecuteAsync(
            "DELETE FROM bars_1d WHERE instrument_id = @i AND day = @d",
            cancellationToken, ("i", instrumentId), ("d", DayText(day))), cancellationToken);

    /// <summary>How long the minute book keeps data.</summary>
    public static readonly TimeSpan MinuteRetention = TimeSpan.FromDays(400);

    /// <summary>Write collected minutes.</summary>
    public async Task<int> UpsertMinuteAsync(Guid instrumentId, IEnumerable<Bar> bars, string source, string quality, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var list = bars.ToList();
        // An empty batch returns 0 without opening a write.
        if (list.Count == 0)
        {
            return 0;
        }

        DateTimeOffset now = _clock.UtcNow;
        return await _database.WriteAsync(async s =>
        {
            // The minute table has no updated_at, so a re-sent minute keeps its created_at and id
            // and shows no sign of being rewritten. The same quality value applies to the whole
            // batch.
            const string sql =
                "INSERT INTO bars_1m (id, instrument_id, opens_at, open, high, low, close, volume, source, quality, created_at) " +
                "VALUES (@id, @i, @t, @o, @h, @l, @c, @v, @src, @q, @now) " +
                "ON CONFLICT (instrument_id, opens_at) DO UPDATE SET " +
                "open = excluded.open, high = excluded.high, low = excluded.low, close = excluded.close, " +
                "volume = excluded.volume, source = excluded.source, quality = excluded.quality";

            foreach (var b in list)
            {
                // opens_at is bound as a DateTimeOffset, not as formatted text, unlike the daily
                // day column.
                await s.ExecuteAsync(sql, cancellationToken,
                    ("id", Ids.NewId(_clock)), ("i", instrumentId), ("t", b.OpensAt),
                    ("o", b.Open), ("h", b.High), ("l", b.Low), ("c", b.Close), ("v", b.Volume),
                    ("src", source), ("q", quality), ("now", now)).ConfigureAwait(false);
            }

            // As with daily bars, the result is the input count, and duplicates within the batch
            // are counted twice.
            return list.Count;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Bar>> MinuteAsync(Guid instrumentId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // The window is half-open, with opens_at >= from and < to, so adjacent windows sharing a
        // boundary never return the same minute twice.
        return await _database.ReadAsync(s => s.QueryAsync(
            "SELECT opens_at, open, high, low, close, volume FROM bars_1m " +
            "WHERE instrument_id = @i AND opens_at >= @f AND opens_at < @t ORDER BY opens_at",
            r => new Bar(r.Moment("opens_at"), r.Measure("open"), r.Measure("high"), r.Measure("low"),
                r.Measure("close"), r.Measure("volume")),
            ("i", instrumentId), ("f", from), ("t", to)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only a row whose opens_at equals the given moment exactly is removed.
    /// </summary>
    public Task DeleteMinuteAsync(Guid instrumentId, DateTimeOffset opensAt, CancellationToken cancellationToken)
        => _database.WriteAsync(s => s.ExecuteAsync(
            "DELETE FROM bars_1m WHERE instrument_id = @i AND opens_at = @t",
            cancellationToken, ("i", instrumentId), ("t", opensAt)), cancellationToken);

    /// <summary>
    /// Descending order plus FirstOrDefaultAsync picks the newest minute. The nullable cast lets an
    /// instrument with no minutes come back as null.
    /// </summary>
    public Task<DateTimeOffset?> LastMinuteAsync(Guid instrumentId, CancellationToken cancellationToken)
        => _database.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT opens_at FROM bars_1m WHERE instrument_id = @i ORDER BY opens_at DESC",
            r => (DateTimeOffset?)r.Moment("opens_at"), ("i", instrumentId)), cancellationToken);

    /// <summary>Drop minutes older than the retention window.</summary>
    public Task<int> PruneMinutesAsync(CancellationToken cancellationToken)
        => _database.WriteAsync(s => s.ExecuteAsync(
            "DELETE FROM bars_1m WHERE opens_at < @t", cancellationToken, ("t", _clock.UtcNow - MinuteRetention)), cancellationToken);

    /// <summary>
    /// Maps a bars_1d row back to a DailyBar. Adjusted is built only when adj_close is non-null,
    /// and the other three adjusted columns are then read as present too, which holds for rows from
    /// UpsertDailyAsync because it writes all four from one Ohlc.
    /// </summary>
    private static DailyBar ReadDaily(DbRow r) => new(
        ParseDay(r.Text("day")),
        r.Measure("open"), r.Measure("high"), r.Measure("low"), r.Measure("close"), r.Measure("volume"))
    {
        // A null quote_volume stays null rather than reading as zero.
        QuoteVolume = r.IsNull("quote_volume") ? null : r.Measure("quote_volume"),
        Adjusted = r.IsNull("adj_close")
            ? null
            : new Ohlc(r.Measure("adj_open"), r.Measure("adj_high"), r.Measure("adj_low"), r.Measure("adj_close")),
        Quality = r.Text("quality")
    };
}
