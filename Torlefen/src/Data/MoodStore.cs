using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// One observation of a market mood indicator.
/// </summary>
/// <param name="Indicator">Which indicator — Fear &amp; Greed, VIX, a funding rate.</param>
/// <param name="AsOf">When the value was observed.</param>
/// <param name="Value">The value. Finite.</param>
/// <param name="Label">The classification the source gave it ("paura estrema"), when it did.</param>
/// <param name="Source">Which source observed it.</param>
public sealed record MoodReading(
    string Indicator,
    DateTimeOffset AsOf,
    double Value,
    string? Label,
    string Source);

/// <summary>
/// The interpretation Torlefen itself puts on a number an exchange or the alternative.me index
/// publishes bare. Pure function of the value.
/// </summary>
public static class MoodLabels
{
  /// <summary>The Fear &amp; Greed band, in Italian: "paura estrema" to 24, then
  /// "paura" to 44, "neutro" to 55, "avidità" to 75, beyond that "avidità estrema".</summary>
  public static string FearGreed(double value)
  {
    // Each bound is inclusive. For example, 24 is "paura estrema", 24.5 is "paura" and 55 is still
    // "neutro".
    if (value <= 24) return "paura estrema";
    if (value <= 44) return "paura";
    if (value <= 55) return "neutro";
    if (value <= 75) return "avidità";
    return "avidità estrema";
  }

  /// <summary>The VIX band: below 20 the market is calm, to 30 it is nervous, beyond it is
  /// in panic.</summary>
  public static string Vix(double value)
  {
    // Exactly 20 already counts as "nervoso", and exactly 30 still does.
    if (value < 20) return "calmo";
    if (value <= 30) return "nervoso";
    return "panico";
  }

  /// <summary>Funding, as an 8-hour rate: above 0.02% longs are paying shorts a great deal
  /// (a crowded long), below −0.02% shorts are paying longs, between is routine.</summary>
  public static string Funding(double rate, TimeSpan interval)
  {
    // Scales the rate to an 8-hour equivalent. For example, 0.0001 per 1-hour interval becomes
    // 0.0008, which is a crowded long. A zero or negative interval means the rate is taken as
    // already 8-hourly.
    var eightHourly = interval > TimeSpan.Zero ? rate * (TimeSpan.FromHours(8) / interval) : rate;
    // The thresholds are strict, so exactly ±0.0002 stays "nella norma".
    if (eightHourly > 0.0002) return "troppi al rialzo";
    if (eightHourly < -0.0002) return "troppi al ribasso";
    return "nella norma";
  }
}

/// <summary>Persists the market mood the desk keeps beside its indicators (V19).</summary>
public sealed class MoodStore(Database db, IClock clock)
{
  /// <summary>
  /// Stores readings, keyed on indicator and instant: a re-read of the same hour refreshes
  /// it rather than duplicating, and a later hour stores alongside — the history a person
  /// reads reversal from.
  /// </summary>
  public async Task<int> UpsertAsync(
    IEnumerable<MoodReading> readings, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(readings);
    // Non-finite values are dropped without error. Duplicates are kept, so two readings for the
    // same indicator and instant both run, and the later one wins.
    var batch = readings.Where(r => double.IsFinite(r.Value)).ToList();
    var now = clock.UtcNow;

    await db.WriteAsync(async session =>
    {
      foreach (var r in batch)
      {
        // A conflict replaces value, label and source. The first-stored id and created_at are
        // kept.
        await session.ExecuteAsync(
          "INSERT INTO market_mood (id, indicator, as_of, value, label, source, created_at) " +
          "VALUES (@id, @i, @a, @v, @l, @s, @now) ON CONFLICT (indicator, as_of) DO UPDATE " +
          "SET value = excluded.value, label = excluded.label, source = excluded.source",
          cancellationToken,
          ("id", Ids.NewId(clock)),
          ("i", r.Indicator),
          ("a", r.AsOf),
          ("v", r.Value),
          ("l", r.Label),
          ("s", r.Source),
          ("now", now)).ConfigureAwait(false);
      }
    }, cancellationToken).ConfigureAwait(false);

    // The count excludes readings dropped as non-finite.
    return batch.Count;
  }

  /// <summary>The newest reading of an indicator, or null when none has been stored.</summary>
  public Task<MoodReading?> LatestAsync(string indicator, CancellationToken cancellationToken)
  {
    // Newest first, so the first row is the latest reading. The conflict key on indicator and
    // instant leaves no ties.
    return db.ReadAsync(
      session => session.FirstOrDefaultAsync(
        "SELECT indicator, as_of, value, label, source FROM market_mood WHERE indicator = @i " +
        "ORDER BY as_of DESC",
        reader => new MoodReading(
            reader.Text("indicator"), reader.Moment("as_of"), reader.Measure("value"),
            reader.TextOrNull("label"), reader.Text("source")),
        ("i", indicator)),
      cancellationToken);
  }
}
