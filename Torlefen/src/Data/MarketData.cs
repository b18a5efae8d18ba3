using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Torlefen.Data;

// ---------------------------------------------------------------------------
// Uninstrumented market-data records: intraday bars and daily bars. These are
// unconditional (bar/daily_bar); no layered hypertable exists for either.
// ---------------------------------------------------------------------------

/// <summary>Shape per DATA_MODELS.md: bar. Unconditional (`bar`) — one intraday bar.</summary>
// Open/High/Low/Close are doubles here even though bar's columns are `numeric`
// (which Npgsql maps to `decimal`): adapters use semantic names (o/h/l/c) and
// the seam normalizer in Tasks 5-6 does the `(double)` conversion, so the
// storage-type decision lives in exactly one place.
public sealed record Bar( // maps to public.bar
  [property: JsonPropertyName("opensAt")] DateTimeOffset OpensAt,
  [property: JsonPropertyName("open")] double Open,
  [property: JsonPropertyName("high")] double High,
  [property: JsonPropertyName("low")] double Low,
  [property: JsonPropertyName("close")] double Close,
  [property: JsonPropertyName("volume")] double Volume
)
{
  /// <summary>
  /// Nullable, unlike Volume, so a bar without a quote-volume figure stays null rather than 0, and
  /// a missing value can be told apart from a real zero.
  /// </summary>
  [JsonPropertyName("quoteVolume")]
  public double? QuoteVolume { get; init; }
}

/// <summary>Shape per DATA_MODELS.md: daily_bar (`/history/daily`). Unconditional — one
/// day's bar, adapter-stamped with its quality at construction (Polygon = adjusted,
/// yfinance = ok).</summary>
// `quality` `?? "ok"` exactly as the replay-data-source module: a daily bar
// with no explicit quality renders as ok, not partial — the same default that
// module applies when reading back its own quality column.
public sealed record DailyBar( // maps to public.daily_bar
  [property: JsonPropertyName("day")] DateOnly Day,
  [property: JsonPropertyName("open")] double Open,
  [property: JsonPropertyName("high")] double High,
  [property: JsonPropertyName("low")] double Low,
  [property: JsonPropertyName("close")] double Close,
  [property: JsonPropertyName("volume")] double Volume
)
{
  /// <summary>
  /// Follows the same null-versus-zero rule as Bar.QuoteVolume.
  /// </summary>
  [JsonPropertyName("quoteVolume")]
  public double? QuoteVolume { get; init; }

  /// <summary>Split-adjusted prices when the venue supplies them (Polygon). Null for the raw frozen fallback.</summary>
  [JsonPropertyName("adjusted")]
  public Ohlc? Adjusted { get; init; }

  /// <summary>
  /// The property initializer supplies "ok" when the JSON omits quality, because System.Text.Json
  /// does not apply [DefaultValue] on read. An explicit null in the JSON is still assigned as null.
  /// </summary>
  [JsonPropertyName("quality")]
  [DefaultValue("ok")]
  public string Quality { get; init; } = "ok";

  /// <summary>The raw open/high/low/close of this bar.</summary>
  [JsonIgnore]
  public Ohlc Prices => new(Open, High, Low, Close);
}
