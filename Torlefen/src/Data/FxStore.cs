using Torlefen.Core;
using Torlefen.Db;
using Ids = Torlefen.Core.Ids;

namespace Torlefen.Data;

/// <summary>A daily reference rate, e.g. the ECB's EUR/USD.</summary>
public sealed record FxRate(string Base, string Quote, DateOnly Date, decimal Rate, string Source);

/// <summary>Daily reference rates, so money can be stated in the currency it was reported in.</summary>
public sealed class FxStore
{
	private Database db;
	private IClock clock;

	public FxStore(Database db, IClock clock)
	{
		this.db = db;
		this.clock = clock;
	}

	/// <summary>Idempotent: each rate is unique per pair and day.</summary>
	public async Task<int> UpsertAsync(IEnumerable<FxRate> rates, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(rates);
		// The rates are listed once, so the write callback never enumerates the caller's sequence
		// and the count returned matches the rows sent.
		var list = rates.ToList();
		var now = clock.UtcNow;
		await db.WriteAsync(async s =>
		{
			foreach (var r in list)
			{
				// On a clash of pair and day, only rate and source change. The existing id and
				// created_at are kept, and the freshly made id goes unused.
				await s.ExecuteAsync(
					"INSERT INTO fx_rates (id, base, quote, rate_date, rate, source, created_at) " +
					"VALUES (@id, @b, @q, @d, @r, @s, @now) " +
					"ON CONFLICT (base, quote, rate_date) DO UPDATE SET rate = excluded.rate, source = excluded.source",
					cancellationToken,
					("id", Ids.NewId(clock)), ("b", r.Base), ("q", r.Quote), ("d", BarStore.DayText(r.Date)),
					("r", r.Rate), ("s", r.Source), ("now", now)).ConfigureAwait(false);
			}
		}, cancellationToken).ConfigureAwait(false);
		// This is the number of rates submitted, not rows changed. A pair and day repeated in the
		// input counts twice, and the last one wins.
		return list.Count;
	}

	/// <summary>The rate on or before the date, e.g. Friday's fixing for a Saturday question.</summary>
	public Task<FxRate?> RateOnAsync(string baseCurrency, string quote, DateOnly day, CancellationToken cancellationToken) =>
		db.ReadAsync(s => s.FirstOrDefaultAsync(
			"SELECT base, quote, rate_date, rate, source FROM fx_rates " +
			"WHERE base = @b AND quote = @q AND rate_date <= @d ORDER BY rate_date DESC", Read,
			("b", baseCurrency), ("q", quote), ("d", BarStore.DayText(day))),
			cancellationToken);

	/// <summary>The most recent rate.</summary>
	public Task<FxRate?> LatestAsync(string baseCurrency, string quote, CancellationToken cancellationToken) =>
		RateOnAsync(baseCurrency, quote, DateOnly.MaxValue, cancellationToken);

	private static FxRate Read(DbRow r) => new(
		r.Text("base"), r.Text("quote"), BarStore.ParseDay(r.Text("rate_date")),
		r.Money("rate"), r.Text("source"));
}
