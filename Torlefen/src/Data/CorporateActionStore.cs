/*
 * Stores corporate_actions rows and reads them back as CorporateAction values. Upserts are keyed
 * on source_key, and each row is linked to the instrument id found for venue "alpaca" and its
 * symbol. Reads by symbol or by ex-date share one column list and the Read mapper. Ex-dates are
 * written as day text through BarStore.DayText and parsed back with BarStore.ParseDay.
 */
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// Recorded corporate actions (splits, dividends, symbol changes) by source key, with lookups by
/// symbol and by ex-date.
/// </summary>
public sealed class CorporateActionStore
{
    /// <summary>
    /// Both SELECTs use this list, so it must name every column that Read reads.
    /// </summary>
    private const string Columns = "symbol, kind, ex_date, ratio, cash_amount, currency, new_symbol, source, source_key";
    private readonly Database _db;
    private readonly IClock _clock;

    public CorporateActionStore(Database db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<int> UpsertAsync(
        IEnumerable<CorporateAction> actions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // DistinctBy keeps the first action for each SourceKey, so later duplicates in the same
        // batch are dropped before writing.
        var list = actions.DistinctBy(a => a.SourceKey).ToList();
        // One timestamp is taken before the loop, so every row in the batch gets the same
        // created_at.
        var now = _clock.UtcNow;
        await _db.WriteAsync(async s =>
        {
            foreach (var a in list)
            {
                // When the symbol has no instrument at venue "alpaca", instrumentId is null and
                // the row is still written without a link.
                var instrumentId = await s.FirstOrDefaultAsync<Guid?>(
                    "SELECT id FROM instruments WHERE venue = @v AND symbol = @s",
                    r => r.Id("id"), ("v", "alpaca"), ("s", a.Symbol)).ConfigureAwait(false);
                // On a source_key conflict, the freshly generated id is discarded, and id, symbol,
                // source and created_at keep their stored values. Only the listed columns are
                // overwritten.
                await s.ExecuteAsync(
                    """
                    INSERT INTO corporate_actions (id, instrument_id, symbol, kind, ex_date, ratio,
                        cash_amount, currency, new_symbol, source, source_key, created_at)
                    VALUES (@id, @i, @sym, @k, @d, @r, @c, @ccy, @n, @src, @key, @now)
                    ON CONFLICT (source_key) DO UPDATE SET instrument_id = excluded.instrument_id,
                        kind = excluded.kind, ex_date = excluded.ex_date, ratio = excluded.ratio,
                        cash_amount = excluded.cash_amount, currency = excluded.currency,
                        new_symbol = excluded.new_symbol
                    """,
                    cancellationToken,
                    ("id", Ids.NewId(_clock)),
                    ("i", instrumentId),
                    ("sym", a.Symbol),
                    ("k", a.Kind),
                    ("d", BarStore.DayText(a.ExDate)),
                    ("r", (object?)a.Ratio),
                    ("c", (object?)a.CashAmount),
                    ("ccy", (object?)a.Currency),
                    ("n", (object?)a.NewSymbol),
                    ("src", a.Source),
                    ("key", a.SourceKey),
                    ("now", now)).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
        // The count is the number of distinct source keys written, whether each row was inserted
        // or updated.
        return list.Count;
    }

    public async Task<IReadOnlyList<CorporateAction>> ForSymbolAsync(
        string symbol, CancellationToken cancellationToken)
    {
        // Rows come back sorted by the stored ex_date text.
        return await _db.ReadAsync(s => s.QueryAsync(
            $"SELECT {Columns} FROM corporate_actions WHERE symbol = @s ORDER BY ex_date", Read,
            ("s", symbol)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The actions whose ex-date is on a given day.</summary>
    public async Task<IReadOnlyList<CorporateAction>> OnAsync(DateOnly day, CancellationToken cancellationToken)
    {
        // The day is converted with the same DayText used on write, so equality matches the stored
        // text.
        return await _db.ReadAsync(s => s.QueryAsync(
            $"SELECT {Columns} FROM corporate_actions WHERE ex_date = @d ORDER BY symbol", Read,
            ("d", BarStore.DayText(day))), cancellationToken).ConfigureAwait(false);
    }

    private static CorporateAction Read(DbRow r) => new(
        r.Text("symbol"), r.Text("kind"), BarStore.ParseDay(r.Text("ex_date")), r.Text("source"), r.Text("source_key"))
    {
        // Ratio is read with the same nullable money reader as CashAmount, and a NULL column
        // leaves the property null.
        Ratio = r.MoneyOrNull("ratio"),
        CashAmount = r.MoneyOrNull("cash_amount"),
        Currency = r.TextOrNull("currency"),
        NewSymbol = r.TextOrNull("new_symbol"),
    };
}
