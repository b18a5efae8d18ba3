using System.Collections.Concurrent;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// A <see cref="IMarketCalendar"/> backed by the <c>market_calendar</c> table:
/// downloaded exchange sessions, remembered rather than refetched (V16).
/// </summary>
/// <remarks>
/// The calendar's questions — was this day traded, when did it close — are synchronous
/// and asked once per candidate. The stored calendar loads a market's days once into
/// memory, where it answers exactly as an eager day-list does, and writes each
/// download through.
/// </remarks>
public sealed class StoredMarketCalendar(
    Database db, IClock clock, string market) : IMarketCalendar
{
  /// <summary>
  /// A missing key means the day was never downloaded, while a null value means it was downloaded
  /// and not traded. SessionOn answers null for both, and Covers tells them apart.
  /// </summary>
  private readonly ConcurrentDictionary<DateOnly, MarketSession?> _days = new();

  /// <summary>The market whose days this holds.</summary>
  public string Market { get; } = market;

  /// <summary>The span the calendar holds downloaded days over, or null when it holds none.</summary>
  public (DateOnly First, DateOnly Last)? Coverage =>
    _days.IsEmpty ? null : (_days.Keys.Min(), _days.Keys.Max());

  /// <summary>A day's session, or null when the day was not traded.</summary>
  public MarketSession? SessionOn(DateOnly day) => _days.TryGetValue(day, out var s) ? s : null;

  /// <summary>True once a day has been downloaded — traded or not.</summary>
  public bool Covers(DateOnly day) => _days.ContainsKey(day);

  /// <summary>
  /// Stores the downloaded sessions for a span, traded days and non-trading days
  /// alike, and remembers them.
  /// </summary>
  public async Task SaveAsync(
    IReadOnlyCollection<MarketSession> sessions,
    DateOnly first, DateOnly last, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(sessions);
    // Sessions outside the span are ignored. Two sessions on the same date make ToDictionary throw
    // before anything is written.
    var byDay = sessions.Where(x => x.Date >= first && x.Date <= last).ToDictionary(x => x.Date);
    var now = clock.UtcNow;

    await db.WriteAsync(async session =>
    {
      // Every day of the span is stored, and a day with no session is stored closed with null
      // times. When first is after last, nothing is stored.
      for (var day = first; day <= last; day = day.AddDays(1))
      {
        var s = byDay.GetValueOrDefault(day);
        await session.ExecuteAsync(
          "INSERT INTO market_calendar (id, market, session_date, is_open, open_at, " +
          "close_at, created_at) VALUES (@id, @m, @d, @o, @oa, @ca, @now) " +
          "ON CONFLICT (market, session_date) DO UPDATE SET is_open = excluded.is_open, " +
          "open_at = excluded.open_at, close_at = excluded.close_at",
          cancellationToken,
          ("id", Ids.NewId(clock)),
          ("m", Market),
          ("d", BarStore.DayText(day)),
          ("o", s != null),
          ("oa", s?.OpenUtc),
          ("ca", s?.CloseUtc),
          ("now", now)).ConfigureAwait(false);
      }
    }, cancellationToken).ConfigureAwait(false);

    // Memory changes only after the write has completed, so a failed or cancelled write leaves it
    // as it was.
    for (var day = first; day <= last; day = day.AddDays(1))
    {
      _days[day] = byDay.GetValueOrDefault(day);
    }
  }

  /// <summary>
  /// Loads the stored days into memory. Called once before a market's series are
  /// aligned, so the calendar questions are answered without a store round trip each.
  /// </summary>
  public async Task LoadAsync(CancellationToken cancellationToken)
  {
    var rows = await db.ReadAsync(session => session.QueryAsync(
      "SELECT session_date, is_open, open_at, close_at FROM market_calendar " +
      "WHERE market = @m",
      reader =>
      {
        // The day is stored as text through BarStore.DayText and parsed back with the matching
        // ParseDay.
        var day = BarStore.ParseDay(reader.Text("session_date"));
        // Open and close times are read only for traded days, because closed days are stored with
        // null times.
        var open = reader.Bool("is_open")
          ? new MarketSession(day, reader.Moment("open_at"), reader.Moment("close_at"))
          : null;
        return (day, open);
      },
      ("m", Market)),
      cancellationToken).ConfigureAwait(false);

    foreach (var (day, session) in rows)
    {
      // Stored rows overwrite the days already in memory, and days held only in memory are kept.
      _days[day] = session;
    }
  }

  /// <summary>The traded sessions between two days, both included, oldest first.</summary>
  public IReadOnlyList<MarketSession> Sessions(DateOnly first, DateOnly last) =>
    _days.Where(d => d.Key >= first && d.Key <= last && d.Value != null)
      .Select(d => d.Value!)
      .OrderBy(x => x.Date)
      .ToList();
}
