using System.Text.Json.Serialization;

namespace Torlefen.Data;

// ---------------------------------------------------------------------------
// The venue-neutral instrument model: the seam Plan 5's universe and Plan 1's
// UniverseProvider build on. `InstrumentSpec` wraps the `instrument` row; the
// `Instrument` record adds the row's identity and synthesized properties.
// ---------------------------------------------------------------------------

// Shape per DATA_MODELS.md: instrument.
public sealed record InstrumentSpec( // maps to public.instrument
  [property: JsonPropertyName("venue")] string Venue,
  [property: JsonPropertyName("symbol")] string Symbol,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("assetClass")] string AssetClass,
  [property: JsonPropertyName("quoteCurrency")] string QuoteCurrency
)
{
  [JsonPropertyName("baseCurrency")]
  public string? BaseCurrency { get; init; }

  [JsonPropertyName("exchange")]
  public string? Exchange { get; init; }

  /// <summary>
  /// The size fields are decimal rather than double so a venue increment such as 0.01 keeps its
  /// exact value, which a double cannot represent.
  /// </summary>
  [JsonPropertyName("tickSize")]
  public decimal? TickSize { get; init; }

  [JsonPropertyName("lotSize")]
  public decimal? LotSize { get; init; }

  [JsonPropertyName("minSize")]
  public decimal? MinSize { get; init; }

  [JsonPropertyName("minNotional")]
  public decimal? MinNotional { get; init; }

  /// <summary>
  /// Read by Instrument.IsLive, which compares case-sensitively: only null, "live", "LIVE" or
  /// "active" count as tradeable, and any other value or spelling counts as not live.
  /// </summary>
  [JsonPropertyName("status")]
  public string? Status { get; init; }

  /// <summary>Only meaningful for stocks. No fractional stocks on Schwab -> false.</summary>
  [JsonPropertyName("fractionable")]
  public bool? Fractionable { get; init; }

  /// <summary>Funds and ETFs are structurally exempt from the settlement rule.</summary>
  [JsonPropertyName("isFund")]
  public bool? IsFund { get; init; }

  [JsonPropertyName("listedAt")]
  public DateTimeOffset? ListedAt { get; init; }
}

// Shape per DATA_MODELS.md: instrument. The DB row's identity plus the adapter's RefreshReference view.
public sealed record Instrument( // maps to public.instrument
  [property: JsonPropertyName("id")] Guid Id,
  [property: JsonPropertyName("spec")] InstrumentSpec Spec,
  [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt
)
{
  // Collapses the seam closure: no caller needs `_ = instrument.IsCrypto;
  // _ = ctx;` just to thread a marker through. Four projections of `Spec`, no
  // new state. `IsCrypto` is the seed's CRYPTO_SYMBOLS closed set, generalized
  // to AssetClass so the normalizer's routing gate is no longer hardcoded.
  [JsonIgnore]
  public string Venue => Spec.Venue;

  [JsonIgnore]
  public string Symbol => Spec.Symbol;

  [JsonIgnore]
  public string AssetClass => Spec.AssetClass;

  /// <summary>
  /// Exact, case-sensitive string match, so an AssetClass of "Crypto" or "CRYPTO" yields false.
  /// </summary>
  [JsonIgnore]
  public bool IsCrypto => Spec.AssetClass == "crypto";

  /// <summary>Whether the venue currently reports the instrument as tradeable. `null`
  /// status (universe rows predate the `status` column being wired) counts as live.</summary>
  // `LIVE` (replay catalog status) and `active` (alpaca.md:181 and the live-DB
  // census) are synonyms for the same venue-reported tradeable state; ingest
  // filters `universe->>'status'` to one of exactly these two.
  [JsonIgnore]
  public bool IsLive => Spec.Status is null or "live" or "LIVE" or "active";
}
