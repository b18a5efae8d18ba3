using Torlefen.Data;

namespace Torlefen.Backtest;

/// <summary>
/// Euro-value history: the USDT daily bars re-priced in EUR with a dated EUR/USD rate series,
/// written under their own venue beside the originals.
/// </summary>
public static class EuroHistory
{
    public const string Venue = "binance_eur";

    /// A EUR/USD print older than this many days is not the bar's rate; a bar without a newer
    /// print is skipped.
    public static readonly int MaxRateAgeDays = 7;

    /// A gap between consecutive bars longer than this many days means the feed stopped:
    /// the series ends at the last bar before the gap.
    public static readonly int MaxGapDays = 7;

    /// <summary>Euro Binance symbol for a USDT pair this universe trades.</summary>
    public static string SymbolOf(string usdtSymbol)
    {
        ArgumentNullException.ThrowIfNull(usdtSymbol);
        // A length above four rejects a bare "USDT", which would leave an empty base symbol.
        if (!usdtSymbol.EndsWith("USDT", StringComparison.Ordinal) || usdtSymbol.Length <= 4)
            throw new ArgumentException($"Not a USDT pair: {usdtSymbol}", nameof(usdtSymbol));
        return usdtSymbol[..^4] + "EUR";
    }

    /// <summary>USD prices re-based into EUR at the rate that applied when each bar was taken.</summary>
    public static IReadOnlyList<ResearchBar> Convert(
        IEnumerable<ResearchBar> bars, IReadOnlyList<FxRate> eurUsd)
    {
        ArgumentNullException.ThrowIfNull(bars);
        ArgumentNullException.ThrowIfNull(eurUsd);

        // Non-positive rates are dropped, so the divisions below never divide by zero.
        var rates = eurUsd
            .Where(r => r.Base == "EUR" && r.Quote == "USD" && r.Rate > 0)
            .OrderBy(r => r.Date).ToList();

        var output = new List<ResearchBar>();
        int current = -1;                      // last rate dated before the bar's day
        DateTimeOffset? previous = null;
        foreach (var bar in bars.OrderBy(b => b.OpensAt))
        {
            // A gap ends the whole series even if bars resume later. With bars on the 1st and the
            // 9th, only the 1st is kept.
            if (previous is { } prior && bar.OpensAt - prior > TimeSpan.FromDays(MaxGapDays))
                break;                          // the feed stopped; see MaxGapDays
            previous = bar.OpensAt;
            var day = DateOnly.FromDateTime(bar.OpensAt.UtcDateTime);

            while (current + 1 < rates.Count && rates[current + 1].Date < day) current++;
            // A rate dated seven days before the bar's day still applies. One dated eight days
            // before causes the bar to be skipped.
            if (current < 0 || rates[current].Date < day.AddDays(-MaxRateAgeDays)) continue;

            var rate = rates[current].Rate;
            // Prices are divided by EUR/USD, so a 110 USD close at rate 1.10 becomes 100 EUR. Base
            // volume stays unchanged.
            output.Add(new ResearchBar(
                bar.OpensAt,
                Round(bar.Open / rate), Round(bar.High / rate),
                Round(bar.Low / rate), Round(bar.Close / rate),
                bar.Volume)
            {
                QuoteVolume = bar.QuoteVolume is { } q ? Round(q / rate) : null,
                Trades = bar.Trades,
            });
        }
        return output;
    }

    /// <summary>Every USDT daily series of the binance venue in the store, re-based onto EUR
    /// and written under <see cref="Venue"/>. Returns the EUR symbols written.</summary>
    public static async Task<IReadOnlyList<string>> ConvertAllAsync(
        ResearchStore store, IReadOnlyList<FxRate> eurUsd, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        var written = new List<string>();
        foreach (var series in store.Series().Where(s =>
            s.Venue == "binance" && s.Timeframe == "1d" && s.Symbol.EndsWith("USDT", StringComparison.Ordinal)))
        {
            var bars = new List<ResearchBar>();
            await foreach (var bar in store.ReadAsync("binance", series.Symbol, "1d",
                               Ever.From, Ever.To, cancellationToken).ConfigureAwait(false))
                bars.Add(bar);
            var converted = Convert(bars, eurUsd);
            // A series with no convertible bars is neither written nor returned.
            if (converted.Count == 0) continue;
            await store.WriteAsync(Venue, SymbolOf(series.Symbol), "1d", converted, cancellationToken)
                .ConfigureAwait(false);
            written.Add(SymbolOf(series.Symbol));
        }
        return written;
    }

    private static class Ever
    {
        public static readonly DateTimeOffset From = new(2009, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public static readonly DateTimeOffset To = new(2100, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    private static decimal Round(decimal value) => Math.Round(value, 12, MidpointRounding.ToEven);
}
