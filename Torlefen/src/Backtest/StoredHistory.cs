using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Backtest;

/// <summary>
/// One instrument's collected daily history as a backtest replays it: the catalog entry, its
/// daily bars and, for equities, the corporate actions in the span. The live engine and the
/// laboratory's <c>database</c> source read the collected bars through here.
/// </summary>
public sealed class StoredHistory(Database db, IClock clock)
{
    /// <summary>The source named on every instrument loaded from the collected bars.</summary>
    public const string Source = "barre raccolte";

    private readonly InstrumentCatalog _catalog = new(db, clock);
    private readonly BarStore _bars = new(db, clock);
    private readonly CorporateActionStore _actions = new(db, clock);

    /// <summary>
    /// Null when the venue does not list the symbol, or lists it in another currency than
    /// <paramref name="currency"/> (null takes any). Both ends of the span are inclusive; the
    /// actions are those after <paramref name="from"/> up to <paramref name="to"/>.
    /// </summary>
    public async Task<(Instrument Instrument, List<DailyBar> Bars, List<CorporateAction> Actions)?> LoadAsync(
        string venue, string symbol, string? currency, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var instrument = await _catalog.FindAsync(venue, symbol, cancellationToken).ConfigureAwait(false);
        if (instrument is null || (currency is not null && instrument.Spec.QuoteCurrency != currency))
            return null;
        var bars = (await _bars.DailyAsync(instrument.Id, from, to, cancellationToken).ConfigureAwait(false)).ToList();
        var actions = instrument.IsCrypto
            ? new List<CorporateAction>()
            : (await _actions.ForSymbolAsync(symbol, cancellationToken).ConfigureAwait(false))
                .Where(a => a.ExDate > from && a.ExDate <= to)
                .ToList();
        return (instrument, bars, actions);
    }
}
