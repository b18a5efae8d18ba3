/*
 * Keeps a per-venue table of instruments in step with specs fetched from that venue, and answers
 * lookups against it. SyncAsync loads the venue's stored rows inside one write call. It inserts
 * symbols it has not seen and updates rows whose spec differs. Only when told the list is complete
 * does it mark leftover rows delisted. FindAsync, GetAsync and ListAsync share Columns and Read,
 * so rows map back to the same spec fields that Parameters writes. EnsureAsync chains a find, a
 * non-complete sync of one spec, and a second find.
 */
using System.Data.Common;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>Instrument reference data: refreshed from each venue,
/// change-detected on (venue, symbol) so the audit trail reads as a
/// lifecycle — added, edited, delisted — rather than a fresh row set.</summary>
public sealed class InstrumentCatalog(Database db, IClock clock)
{
    /// <summary>
    /// Status written to rows missing from a complete sync. Rows already carrying it are skipped,
    /// so they are not counted again.
    /// </summary>
    public const string Delisted = "delisted";

    /// <summary>
    /// Counts of rows inserted, changed and newly marked delisted by one SyncAsync call.
    /// </summary>
    public sealed record SyncResult(int Added, int Updated, int Delisted);

    public async Task<SyncResult> SyncAsync(
        string venue,
        IReadOnlyCollection<InstrumentSpec> specs,
        bool complete,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // Inserts take the venue argument and the existing-row query is scoped to it, so a spec
        // from another venue would be filed under the wrong venue.
        if (specs.Any(s => s.Venue != venue))
            throw new ArgumentException("Every instrument must belong to " + venue, nameof(specs));
        // Read once before the write, so every row touched in one sync gets the same updated_at,
        // and inserts get the same created_at.
        var now = clock.UtcNow;

        return await db.WriteAsync(async s =>
        {
            var rows = await s.QueryAsync("SELECT " + Columns + " FROM instruments WHERE venue = @v",
                Read, ("v", venue)).ConfigureAwait(false);
            // Keyed by symbol with ordinal comparison, so symbols differing only in case are
            // distinct. Whatever the loop does not Remove is the set absent from specs.
            var existing = rows.ToDictionary(i => i.Symbol, StringComparer.Ordinal);

            int added = 0, updated = 0;
            // DistinctBy keeps the first spec per symbol. A later duplicate would otherwise find
            // its row already removed from the dictionary and insert a second row.
            foreach (var spec in specs.DistinctBy(x => x.Symbol))
            {
                if (existing.Remove(spec.Symbol, out var row))
                {
                    // When the stored spec equals the incoming one, nothing is written and
                    // updated_at keeps its old value.
                    if (row.Spec == spec) continue;
                    await s.ExecuteAsync(
                        "UPDATE instruments SET name = @name, asset_class = @class, quote_currency = @quote," +
                        " base_currency = @base, exchange = @exchange, tick_size = @tick, lot_size = @lot," +
                        " min_size = @min, min_notional = @notional, status = @status," +
                        " fractionable = @fractionable, is_fund = @fund, listed_at = @listed, updated_at = @now" +
                        " WHERE id = @id",
                        cancellationToken, [.. Parameters(spec), ("now", now), ("id", row.Id)]).ConfigureAwait(false);
                    updated++;
                    continue;
                }
                // A new symbol gets a fresh id from Ids.NewId with the clock, and both created_at
                // and updated_at are set to now.
                await s.ExecuteAsync(
                    "INSERT INTO instruments (id, venue, symbol, name, asset_class, quote_currency," +
                    " base_currency, exchange, tick_size, lot_size, min_size, min_notional, status," +
                    " fractionable, is_fund, listed_at, updated_at, created_at)" +
                    " VALUES (@id, @venue, @symbol, @name, @class, @quote, @base, @exchange, @tick, @lot," +
                    " @min, @notional, @status, @fractionable, @fund, @listed, @now, @now)",
                    cancellationToken, [
                        .. Parameters(spec),
                        ("id", Ids.NewId(clock)), ("venue", venue), ("symbol", spec.Symbol),
                        ("now", now)]).ConfigureAwait(false);
                added++;
            }

            int delisted = 0;
            // Only a complete list proves that a symbol is gone. EnsureAsync passes false, so a
            // one-spec sync never delists the rest of the venue.
            if (complete)
                foreach (var gone in existing.Values.Where(i => i.Spec.Status != Delisted))
                {
                    // Only status and updated_at change here. The other columns keep their last
                    // synced values.
                    await s.ExecuteAsync("UPDATE instruments SET status = @status, updated_at = @now WHERE id = @id",
                        cancellationToken, ("status", Delisted), ("now", now), ("id", gone.Id)).ConfigureAwait(false);
                    delisted++;
                }

            return new SyncResult(added, updated, delisted);
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<Instrument?> FindAsync(string venue, string symbol, CancellationToken cancellationToken) =>
        db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT " + Columns + " FROM instruments WHERE venue = @v AND symbol = @s",
            Read, ("v", venue), ("s", symbol)), cancellationToken);

    public Task<Instrument?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT " + Columns + " FROM instruments WHERE id = @id", Read,
            ("id", id)), cancellationToken);

    /// <summary>
    /// A null venue lists every instrument, ordered by venue and then symbol. Otherwise it lists
    /// one venue, ordered by symbol.
    /// </summary>
    public async Task<IReadOnlyList<Instrument>> ListAsync(string? venue, CancellationToken cancellationToken) =>
        venue is null
            ? await db.ReadAsync(s => s.QueryAsync("SELECT " + Columns + " FROM instruments ORDER BY venue, symbol",
                Read), cancellationToken).ConfigureAwait(false)
            : await db.ReadAsync(s => s.QueryAsync("SELECT " + Columns + " FROM instruments WHERE venue = @v ORDER BY symbol",
                Read, ("v", venue)), cancellationToken).ConfigureAwait(false);

    /// <summary>Look up an instrument, materializing it from <paramref name="spec"/> on
    /// first sight.</summary>
    public async Task<Instrument> EnsureAsync(InstrumentSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var found = await FindAsync(spec.Venue, spec.Symbol, cancellationToken).ConfigureAwait(false);
        if (found is not null) return found;
        // Example: the first find for an unknown symbol returns null, so this sync inserts it with
        // Added=1, and the second find returns the new row.
        await SyncAsync(spec.Venue, [spec], complete: false, cancellationToken).ConfigureAwait(false);
        return (await FindAsync(spec.Venue, spec.Symbol, cancellationToken).ConfigureAwait(false))!;
    }

    private const string Columns =
        "id, venue, symbol, name, asset_class, quote_currency, base_currency, exchange," +
        " tick_size, lot_size, min_size, min_notional, status, fractionable, is_fund, listed_at, updated_at";

    /// <summary>
    /// These names must match the @-placeholders in both the insert and the update. The id, venue,
    /// symbol and now parameters are appended per statement.
    /// </summary>
    private static (string, object?)[] Parameters(InstrumentSpec spec) =>
    [
        ("name", spec.Name), ("class", spec.AssetClass), ("quote", spec.QuoteCurrency),
        ("base", spec.BaseCurrency), ("exchange", spec.Exchange), ("tick", spec.TickSize),
        ("lot", spec.LotSize), ("min", spec.MinSize), ("notional", spec.MinNotional),
        ("status", spec.Status), ("fractionable", spec.Fractionable), ("fund", spec.IsFund),
        ("listed", spec.ListedAt)
    ];

    private static Instrument Read(DbRow r)
    {
        // Nullable columns become null on the spec. The boolean flags check IsNull first, so a
        // missing value stays null instead of turning false.
        var spec = new InstrumentSpec(
            r.Text("venue"), r.Text("symbol"), r.Text("name"), r.Text("asset_class"), r.Text("quote_currency"))
        {
            BaseCurrency = r.TextOrNull("base_currency"),
            Exchange = r.TextOrNull("exchange"),
            TickSize = r.MoneyOrNull("tick_size"),
            LotSize = r.MoneyOrNull("lot_size"),
            MinSize = r.MoneyOrNull("min_size"),
            MinNotional = r.MoneyOrNull("min_notional"),
            Status = r.TextOrNull("status"),
            Fractionable = r.IsNull("fractionable") ? null : r.Bool("fractionable"),
            IsFund = r.IsNull("is_fund") ? null : r.Bool("is_fund"),
            ListedAt = r.MomentOrNull("listed_at")
        };
        return new Instrument(r.Id("id"), spec, r.MomentOrNull("updated_at"));
    }
}
