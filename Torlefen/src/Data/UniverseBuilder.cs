using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// The tradeable universe, rebuilt and stored per day. Builders read point-in-time data, so a
/// universe is reproducible and a backtest sees what was tradeable then — not survivors.
/// </summary>
public sealed class UniverseBuilder
{
    private readonly InstrumentCatalog _catalog;
    private readonly BarStore _bars;
    private readonly UniverseStore _store;

    public UniverseBuilder(Database db, IClock clock)
    {
        _catalog = new InstrumentCatalog(db, clock);
        _bars = new BarStore(db, clock);
        _store = new UniverseStore(db, clock);
    }

    /// <summary>The equity universe as of a day.</summary>
    public async Task<IReadOnlyList<UniverseMember>> EquityAsync(
        DateOnly asOf, CancellationToken cancellationToken)
    {
        var instruments = await _catalog.ListAsync("alpaca", cancellationToken).ConfigureAwait(false);
        var candidates = new List<UniverseCandidate>();
        foreach (var instrument in instruments.Where(i => EquityUniverse.Eligible(i.Spec)))
        {
            // Bars end at asOf, so selection sees nothing after that day and the universe stays
            // point-in-time.
            var bars = await _bars.DailyAsync(instrument.Id,
                asOf.AddDays(-450), asOf, cancellationToken).ConfigureAwait(false);
            candidates.Add(new UniverseCandidate(instrument, bars));
        }
        var members = EquityUniverse.Select(asOf, candidates, 150);
        // Saved before returning, so a failed save surfaces as an exception and no list is
        // returned.
        await _store.SaveAsync("equity_us", asOf, members, cancellationToken).ConfigureAwait(false);
        return members;
    }

    /// <summary>The crypto universe as of a day, from current EUR pairs plus their spread history.</summary>
    public async Task<IReadOnlyList<UniverseMember>> CryptoAsync(
        DateOnly asOf, Func<Instrument, Task<double?>> currentSpread, CancellationToken cancellationToken)
    {
        // Checked up front because it is only invoked for candidates lacking spread history, so a
        // null might otherwise go unnoticed.
        ArgumentNullException.ThrowIfNull(currentSpread);
        var candidates = new List<UniverseCandidate>();
        // Spread samples are stamped at midnight UTC, so the window end reaches past today's
        // midnight: a window ending at the same instant as the newest sample would cut it out.
        var spreadWindowEndUtc = QualityChecks.Midnight(asOf.AddDays(1));
        var instruments = await _catalog.ListAsync("okx", cancellationToken).ConfigureAwait(false);
        foreach (var instrument in instruments.Where(i =>
                     i.IsCrypto && i.Spec.QuoteCurrency == "EUR" && !CryptoUniverse.Excluded(i.Spec.BaseCurrency ?? "")))
        {
            // Only 60 days of bars are loaded here, against 450 for equities.
            var bars = await _bars.DailyAsync(instrument.Id, asOf.AddDays(-60), asOf, cancellationToken).ConfigureAwait(false);
            // The window spans 30 days back from midnight after asOf. The coverage test compares
            // the first returned sample with end minus 29 days, which is midnight of asOf minus
            // 28.
            var spreads = await _store.SpreadsAsync(instrument.Id, spreadWindowEndUtc.AddDays(-30), spreadWindowEndUtc,
                cancellationToken).ConfigureAwait(false);
            // Without spread history covering the window, fall back to one live read.
            candidates.Add(new UniverseCandidate(instrument, bars)
            {
                Spreads = spreads,
                CurrentSpreadBp = spreads.Count > 0 && spreads[0].Item1 <= spreadWindowEndUtc.AddDays(-29)
                    ? null
                    : await currentSpread(instrument).ConfigureAwait(false),
            });
        }
        var members = CryptoUniverse.Select(asOf, candidates, 10);
        await _store.SaveAsync("crypto_eur", asOf, members, cancellationToken).ConfigureAwait(false);
        return members;
    }
}
