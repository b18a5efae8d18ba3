using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// One scheduled calendar event — an economic release or a company's earnings call
/// (V18).
/// </summary>
/// <param name="Kind">One of <see cref="CalendarEventKind"/>.</param>
/// <param name="Title">What the event is — a release name, or a company.</param>
/// <param name="OccursAt">When the event happens.</param>
/// <param name="TimeKnown">true when the time of day is real; false for a date-only event.</param>
/// <param name="Source">Which provider supplied the event.</param>
/// <param name="SourceKey">Stable identity used to upsert re-pulled events.</param>
public sealed record CalendarEvent(
    string Kind,
    string Title,
    DateTimeOffset OccursAt,
    bool TimeKnown,
    string Source,
    string SourceKey)
{
  /// <summary>The economy an economic event belongs to; null for a company.</summary>
  public string? Currency { get; init; }

  /// <summary>The instrument an earnings event belongs to; null for an economic event.</summary>
  public string? Symbol { get; init; }

  /// <summary>How precisely the time is known ("08:30 ET", "prima apertura").</summary>
  public string? TimeHint { get; init; }

  /// <summary>How much the release is expected to move markets.</summary>
  public string? Impact { get; init; }

  /// <summary>The consensus forecast, when one is published.</summary>
  public string? Forecast { get; init; }

  /// <summary>The previously reported value, when there was one.</summary>
  public string? Previous { get; init; }
}

/// <summary>Persists the economic and earnings calendar (V18).</summary>
public sealed class CalendarEventStore(Database db, IClock clock)
{
  /// <summary>
  /// Column list read back by name in BetweenAsync. The id, created_at and updated_at columns are
  /// written but never read into an event.
  /// </summary>
  private const string Columns =
    "kind, title, currency, symbol, occurs_at, time_known, time_hint, impact, " +
    "forecast, previous, source, source_key";

  /// <summary>
  /// Stores the events, keyed on their source key: a re-pull refreshes the time and
  /// values of an event already held, and inserts the ones the provider added since
  /// (an unscheduled meeting, a date that moved).
  /// </summary>
  public async Task<int> UpsertAsync(
    IEnumerable<CalendarEvent> events, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(events);
    // When a batch repeats a source key, only the first event with that key is kept and the later
    // ones are dropped. ToList also enumerates the input once, before the write starts.
    var batch = events.DistinctBy(e => e.SourceKey).ToList();
    // One timestamp covers the whole batch, so a new row gets the same created_at and updated_at.
    var now = clock.UtcNow;

    await db.WriteAsync(async session =>
    {
      foreach (var e in batch)
      {
        // On a conflict the stored id, source and created_at stay as they are, and every other
        // column is replaced. The id generated for the row is then discarded. An event re-pulled
        // under the same key from a different provider keeps its first source.
        await session.ExecuteAsync(
          "INSERT INTO calendar_events (id, kind, title, currency, symbol, occurs_at, " +
          "time_known, time_hint, impact, forecast, previous, source, source_key, " +
          "created_at, updated_at) VALUES (@id, @kind, @title, @ccy, @sym, @at, @known, " +
          "@hint, @impact, @forecast, @previous, @source, @key, @now, @now) " +
          "ON CONFLICT (source_key) DO UPDATE SET kind = excluded.kind, " +
          "title = excluded.title, currency = excluded.currency, symbol = excluded.symbol, " +
          "occurs_at = excluded.occurs_at, time_known = excluded.time_known, " +
          "time_hint = excluded.time_hint, impact = excluded.impact, " +
          "forecast = excluded.forecast, previous = excluded.previous, " +
          "updated_at = excluded.updated_at",
          cancellationToken,
          ("id", Ids.NewId(clock)),
          ("kind", e.Kind),
          ("title", e.Title),
          ("ccy", e.Currency),
          ("sym", e.Symbol),
          ("at", e.OccursAt),
          ("known", e.TimeKnown),
          ("hint", e.TimeHint),
          ("impact", e.Impact),
          ("forecast", e.Forecast),
          ("previous", e.Previous),
          ("source", e.Source),
          ("key", e.SourceKey),
          ("now", now)).ConfigureAwait(false);
      }
    }, cancellationToken).ConfigureAwait(false);

    // Counts distinct keys written, whether inserted or updated. An empty input writes nothing and
    // returns 0.
    return batch.Count;
  }

  /// <summary>The events in a window, soonest first.</summary>
  public async Task<IReadOnlyList<CalendarEvent>> BetweenAsync(
    DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
  {
    // The window is half-open, from included and to excluded, so adjacent windows never return the
    // same event. Events at the same instant come back ordered by title.
    return await db.ReadAsync(session => session.QueryAsync(
      $"SELECT {Columns} FROM calendar_events WHERE occurs_at >= @f AND occurs_at < @t " +
      "ORDER BY occurs_at, title",
      reader => new CalendarEvent(
          reader.Text("kind"), reader.Text("title"), reader.Moment("occurs_at"),
          reader.Bool("time_known"), reader.Text("source"), reader.Text("source_key"))
      {
        Currency = reader.TextOrNull("currency"),
        Symbol = reader.TextOrNull("symbol"),
        TimeHint = reader.TextOrNull("time_hint"),
        Impact = reader.TextOrNull("impact"),
        Forecast = reader.TextOrNull("forecast"),
        Previous = reader.TextOrNull("previous"),
      },
      ("f", from), ("t", to)),
      cancellationToken).ConfigureAwait(false);
  }
}
