using System.Text.RegularExpressions;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>A selected universe member.</summary>
/// <param name="InstrumentId">The instrument.</param>
/// <param name="Symbol">Its canonical symbol.</param>
/// <param name="Rank">One-based rank within the universe.</param>
/// <param name="Measure">The liquidity measure behind the rank.</param>
public sealed record UniverseMember(Guid InstrumentId, string Symbol, int Rank, double Measure);

/// <summary>An instrument with its trailing bars and spread observations, ready for selection.</summary>
/// <param name="Instrument">The instrument.</param>
/// <param name="Bars">Its daily bars, ascending.</param>
public sealed record UniverseCandidate(
    Instrument Instrument,
    IReadOnlyList<DailyBar> Bars)
{
    /// <summary>Spread observations as (observed at, spread bp).</summary>
    public IReadOnlyList<(DateTimeOffset At, double Bp)> Spreads { get; init; } = Array.Empty<(DateTimeOffset At, double Bp)>();

    /// <summary>A live quote's spread, used when the samples do not cover the window.</summary>
    public double? CurrentSpreadBp { get; init; }
}

/// <summary>
/// Equity universe selection. Eligibility from instrument metadata; then a 60-session
/// dollar-volume rank (never unit volume).
/// </summary>
public static class EquityUniverse
{
    /// <summary>The fixed size.</summary>
    public const int Size = 150;

    /// <summary>Minimum price.</summary>
    public const double MinPrice = 10;

    /// <summary>Minimum trailing sessions required.</summary>
    public const int MinSessions = 300;

    /// <summary>The liquidity window.</summary>
    public const int Window = 60;

    /// <summary>The eligible exchanges.</summary>
    public static readonly IReadOnlySet<string> Exchanges =
        new HashSet<string>(StringComparer.Ordinal) { "NYSE", "NASDAQ" };

    /// <summary>Whether an instrument is eligible as a common equity at all.</summary>
    public static bool Eligible(InstrumentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return spec.AssetClass == "equity" && spec.Exchange is not null
            && Exchanges.Contains(spec.Exchange)
            && spec.Fractionable == true
            && spec.IsFund != true;
    }

    /// <summary>Select the universe as of <paramref name="asOf"/> from eligible candidates.</summary>
    public static IReadOnlyList<UniverseMember> Select(
        DateOnly asOf, IEnumerable<UniverseCandidate> candidates, int size = Size)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var ranked = new List<(Instrument Instrument, double Measure)>();

        foreach (var candidate in candidates)
        {
            if (!Eligible(candidate.Instrument.Spec)) continue;
            var bars = UpTo(candidate.Bars, asOf);
            if (bars.Count < MinSessions) continue;
            // A last bar more than seven days before asOf marks the instrument stale; the week of
            // slack lets weekends and market holidays pass.
            if (bars[^1].Day < asOf.AddDays(-7)) continue;           // stale
            // The bound is strict, so a close of exactly 10 is excluded.
            if (bars[^1].Close <= MinPrice) continue;

            // The measure is the median of close × volume over the last 60 bars, so a single spike
            // day does not lift the rank. For example, daily values 1, 2 and 100 give 2.
            var measure = Median(bars.TakeLast(Window).Select(b => b.Close * b.Volume));
            ranked.Add((candidate.Instrument, measure));
        }

        return Rank(ranked, size);
    }

    internal static List<DailyBar> UpTo(IReadOnlyList<DailyBar> bars, DateOnly asOf) =>
        bars.Where(b => b.Day <= asOf).OrderBy(b => b.Day).ToList();

    internal static double Median(IEnumerable<double> values)
    {
        var ordered = values.Order().ToList();
        if (ordered.Count == 0) return 0;
        var middle = ordered.Count / 2;
        // An even count averages the two middle values, so 1, 2, 3, 4 gives 2.5. An empty input
        // gives 0.
        return ordered.Count % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    /// <summary>
    /// Ties on the measure fall back to ordinal symbol order, so the same input always ranks the
    /// same way. Ranks are assigned after the cut, so they run 1..size with no gaps.
    /// </summary>
    internal static IReadOnlyList<UniverseMember> Rank(
        List<(Instrument Instrument, double Measure)> ranked, int size) =>
        ranked.OrderByDescending(r => r.Measure)
            .ThenBy(r => r.Instrument.Symbol, StringComparer.Ordinal)
            .Take(size)
            .Select((r, i) => new UniverseMember(r.Instrument.Id, r.Instrument.Symbol, i + 1, r.Measure))
            .ToList();
}

/// <summary>
/// Crypto universe selection from evidence already held: EUR value, listing age and the
/// median sampled spread; non-EUR quotes excluded. Stablecoins, wrapped and leveraged
/// instruments are excluded. Where the samples do not cover the window, the live quote's
/// spread stands in.
/// </summary>
public static partial class CryptoUniverse
{
    /// <summary>The fixed size.</summary>
    public const int Size = 10;

    /// <summary>Minimum listing age in calendar days.</summary>
    public const int MinAgeDays = 400;

    /// <summary>Minimum median trailing value, EUR.</summary>
    public const double MinValueEur = 250_000;

    /// <summary>Maximum median trailing spread, basis points — elimination, not ranking.</summary>
    public const double MaxSpreadBp = 20;

    /// <summary>The liquidity window in days.</summary>
    public const int Window = 30;

    /// <summary>Stablecoin base currencies.</summary>
    public static readonly IReadOnlySet<string> Stablecoins =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "USDT", "USDC", "DAI", "EURC", "EUROC", "EURT", "EURS", "EURI", "EURQ",
            "EURR", "TUSD", "FDUSD", "PYUSD", "USDE", "USDS", "BUSD", "USDP", "GUSD",
            "FRAX", "LUSD", "USDD", "USD1", "RLUSD", "USDG", "USDQ", "USDR", "AEUR",
            "XAUT", "PAXG" /* gold tokens classified with stablecoins */,
        };

    /// <summary>Wrapped and reinvestment-of-collateral assets.</summary>
    public static readonly IReadOnlySet<string> Wrapped =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WBTC", "WETH", "WBETH", "STETH", "WSTETH", "CBBTC", "CBETH", "RETH", "WEETH",
            "EETH", "TBTC", "WBNB", "WSOL", "JITOSOL", "MSOL", "BBSOL", "STSOL", "WTRX",
            "WAVAX", "WMATIC", "WPOL", "WFTM", "WHBAR", "SAVAX", "OKSOL", "BETH", "LBTC",
        };

    /// <summary>
    /// The lazy prefix needs at least one character before the suffix. "BTC3L" therefore matches
    /// with suffix "3L", while a bare "UP" does not.
    /// </summary>
    [GeneratedRegex(@"^\w+?(\d+[LS]|UP|DOWN|BULL|BEAR)$", RegexOptions.IgnoreCase)]
    private static partial Regex LeveragedPattern();

    /// <summary>Whether a base currency is a stablecoin, wrapped asset or leveraged product.</summary>
    public static bool Excluded(string baseCurrency) =>
        Stablecoins.Contains(baseCurrency)
        || Wrapped.Contains(baseCurrency) || LeveragedPattern().IsMatch(baseCurrency);

    /// <summary>Select the crypto universe as of a date.</summary>
    public static IReadOnlyList<UniverseMember> Select(
        DateOnly asOf, IEnumerable<UniverseCandidate> candidates, int size = Size)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Midnight of the day after asOf is the exclusive upper bound, so spreads sampled at any
        // time on asOf still count.
        var cutoff = QualityChecks.Midnight(asOf.AddDays(1));
        var ranked = new List<(Instrument Instrument, double Measure)>();

        foreach (var candidate in candidates)
        {
            var spec = candidate.Instrument.Spec;
            // Without a base currency, the text before the first '-' of the symbol is used, e.g.
            // "BTC-EUR" gives "BTC".
            var baseCcy = spec.BaseCurrency ?? spec.Symbol.Split('-')[0];
            // The quote currency must be exactly "EUR" (ordinal and case-sensitive), unlike the
            // exclusion sets, which ignore case.
            if (spec.AssetClass != "crypto" || spec.QuoteCurrency != "EUR") continue;
            if (Excluded(baseCcy)) continue;

            var bars = EquityUniverse.UpTo(candidate.Bars, asOf);
            var firstBar = bars.Count > 0 ? bars[0].Day : asOf;
            // Without a listing timestamp, age is judged from the first bar held, which can only
            // understate the true age.
            var listed = spec.ListedAt is { } l ? DateOnly.FromDateTime(l.UtcDateTime) : firstBar;
            // This is checked before age, so the asOf fallback for an empty bar list never reaches
            // the age test.
            if (bars.Count < Window) continue;                        // insufficient trailing value coverage
            // The instrument must be listed at least 400 days before asOf.
            if (listed > asOf.AddDays(-MinAgeDays)) continue;
            // Crypto trades every day, so three days without a bar already counts as stale.
            if (bars[^1].Day < asOf.AddDays(-3)) continue;

            var medianValue = EquityUniverse.Median(
                bars.TakeLast(Window).Select(b => b.QuoteVolume ?? b.Close * b.Volume));

            // The window is the half-open 30 days before the cutoff. The samples count as covering
            // it only if the earliest lies at or before cutoff − 29 days, i.e. within the window's
            // first day.
            var spreads = candidate.Spreads.Where(s => s.At < cutoff && s.At >= cutoff.AddDays(-Window)).ToList();
            // Where the samples cover the window, their median counts; otherwise the live
            // quote's spread stands in.
            var spreadBp = spreads.Count > 0 && spreads.Min(s => s.At) <= cutoff.AddDays(-29)
                ? EquityUniverse.Median(spreads.Select(s => s.Bp))
                : candidate.CurrentSpreadBp;
            // Every bound here is strict: a value of exactly 250,000 or a spread of exactly 20 bp
            // is excluded, as is a candidate with no spread at all. Spread only eliminates;
            // ranking uses value alone.
            if (medianValue <= MinValueEur || spreadBp is null || spreadBp >= MaxSpreadBp) continue;

            ranked.Add((candidate.Instrument, medianValue));
        }

        return EquityUniverse.Rank(ranked, size);
    }
}

/// <summary>Persistence for universe membership and quote spread samples.</summary>
public sealed class UniverseStore(Database db, IClock clock)
{
    /// <summary>Replace the members of one (universe, as-of) snapshot.</summary>
    public async Task SaveAsync(
        string universe, DateOnly asOf, IReadOnlyList<UniverseMember> members, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(members);
        var now = clock.UtcNow;
        await db.WriteAsync(async s =>
        {
            // Deleting first makes a rerun for the same universe and date replace the snapshot.
            // Members missing from the new list are dropped rather than kept.
            await s.ExecuteAsync(
                "DELETE FROM universe_members WHERE universe = @u AND as_of = @d",
                cancellationToken, ("u", universe), ("d", BarStore.DayText(asOf))).ConfigureAwait(false);
            foreach (var member in members)
            {
                // The measure is not stored, so snapshots read back carry 0 for it.
                await s.ExecuteAsync("""
                    INSERT INTO universe_members (
                        id, universe, as_of, instrument_id, rank, created_at)
                    VALUES (
                        @id, @u, @d, @i, @r, @now)
                    """, cancellationToken,
                    ("id", Ids.NewId(clock)), ("u", universe), ("d", BarStore.DayText(asOf)),
                    ("i", member.InstrumentId), ("r", member.Rank), ("now", now)).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The most recent membership snapshot at or before a date, ranked. Empty before the first snapshot.</summary>
    public async Task<IReadOnlyList<UniverseMember>> AsOfAsync(
        string universe, DateOnly asOf, CancellationToken cancellationToken)
    {
        // Only the newest snapshot with as_of at or before the date is returned. Earlier snapshots
        // are ignored even if they hold other members.
        return await db.ReadAsync(s => s.QueryAsync(
            """
            SELECT m.instrument_id, i.symbol, m.rank FROM universe_members m
            JOIN instruments i ON i.id = m.instrument_id
            WHERE m.universe = @u AND m.as_of = (
                SELECT MAX(as_of) FROM universe_members WHERE universe = @u AND as_of <= @d)
            ORDER BY m.rank
            """, r => new UniverseMember(r.Id("instrument_id"), r.Text("symbol"), (int)r.Number("rank"), 0),
            ("u", universe), ("d", BarStore.DayText(asOf))), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Record one quote's spread (basis points).</summary>
    public Task AddSpreadAsync(
        Guid instrumentId, DateTimeOffset at, double bp, CancellationToken cancellationToken) =>
        db.WriteAsync(s => s.ExecuteAsync("""
            INSERT INTO spread_samples (id, instrument_id, sampled_at, spread_bp, created_at)
            VALUES (@id, @i, @t, @bp, @now)
            ON CONFLICT (instrument_id, sampled_at) DO UPDATE SET spread_bp = excluded.spread_bp
            """, cancellationToken, ("id", Ids.NewId(clock)), ("i", instrumentId),
               ("t", at), ("bp", bp), ("now", clock.UtcNow)),
            cancellationToken);

    /// <summary>Spread samples for an instrument within a half-open interval.</summary>
    public async Task<IReadOnlyList<(DateTimeOffset At, double Bp)>> SpreadsAsync(
        Guid instrumentId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // The lower bound is inclusive and the upper exclusive, so adjacent intervals never return
        // the same sample twice.
        return await db.ReadAsync(s => s.QueryAsync(
            """
            SELECT sampled_at, spread_bp FROM spread_samples
            WHERE instrument_id = @i AND sampled_at >= @f AND sampled_at < @t
            ORDER BY sampled_at
            """, r => (r.Moment("sampled_at"), r.Measure("spread_bp")),
            ("i", instrumentId), ("f", from), ("t", to)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Prune spread samples older than 90 days.</summary>
    public Task<int> PruneSpreadsAsync(CancellationToken cancellationToken) =>
        db.WriteAsync(s => s.ExecuteAsync(
            "DELETE FROM spread_samples WHERE sampled_at < @t",
            cancellationToken, ("t", clock.UtcNow.AddDays(-90))), cancellationToken);
}
