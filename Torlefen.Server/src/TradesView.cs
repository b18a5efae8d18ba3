/*
 * Builds the closed-trades report that viewers see. LoadAsync reads accounts and closed trades in
 * one database read, keeps only one world, applies the filter, and cuts a page. For each page row,
 * WhyAsync does a further read of executions, decisions and planned orders to explain why the
 * trade opened and closed. All summaries are computed in euro over every filtered trade, not just
 * the page. Csv only formats the Rows that LoadAsync already built.
 */
using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>Tutti i trade chiusi, nella forma con cui li si riporta: e le loro sintesi, intese per i viewer.</summary>
/// <remarks>
/// Si mostra un mondo solo: quello reale se c'è almeno un conto reale, altrimenti quello simulato.
/// Le sintesi sono in euro e riguardano i trade filtrati.
/// </remarks>
internal sealed record TradesView(IReadOnlyList<TradeRow> Rows, int Matching, int Total, DateTimeOffset? Since, decimal Gains, decimal Losses, int Winners, decimal Fees, IReadOnlyList<(DateTimeOffset At, decimal Amount, string Symbol)> Bars, IReadOnlyList<(Guid Id, string Name)> Accounts, IReadOnlyList<string> Strategies)
{
	/// <summary>I trade filtrati chiusi in perdita.</summary>
	public int Losers => Matching - Winners;

	/// <summary>Quanto si è guadagnato per ogni euro perso, se si è perso qualcosa.</summary>
	public decimal? PerEuroLost => Losses < 0m ? Gains / -Losses : null;

	/// <summary>Il risultato netto in euro.</summary>
	public decimal Net => Gains + Losses;

	/// <summary>Un trade chiuso come lo riporta la base dati.</summary>
	private sealed record Closed(Guid Id, Guid Account, Guid Instrument, string Strategy, DateTimeOffset OpenedAt, DateTimeOffset ClosedAt, decimal BoughtQuantity, decimal BoughtValue, decimal SoldQuantity, decimal SoldValue, decimal Fees, decimal Realized, string? ExitReason, string Symbol, string Name);

	/// <summary>Carica la pagina, <b>filtrata</b>, con le sue sintesi.</summary>
	public static async Task<TradesView> LoadAsync(AppServices services, IClock clock, TradeFilter filter, int? limit = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(services);
		ArgumentNullException.ThrowIfNull(filter);

		// USD amounts are divided by this rate. If no rate is stored it becomes 0m, and InEuro
		// then reports USD amounts as 0 instead of dividing by zero.
		var rate = (await new FxStore(services.Db, clock).LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false))?.Rate ?? 0m;

		var (accounts, closed) = await services.Db.ReadAsync(async s =>
		{
			var accounts = await s.QueryAsync(
				"SELECT id, name, environment, base_currency FROM accounts ORDER BY broker DESC, created_at",
				r => (Id: r.Id("id"), Name: r.Text("name"), Environment: r.Text("environment"), BaseCurrency: r.Text("base_currency"))).ConfigureAwait(false);

			var closed = await s.QueryAsync(
				"SELECT t.id, t.account_id, t.instrument_id, t.strategy, t.opened_at, t.closed_at, t.bought_quantity, t.bought_value, t.sold_quantity, t.sold_value, t.fees, t.realized, t.exit_reason, i.symbol, i.name FROM trades t JOIN instruments i ON i.id = t.instrument_id WHERE t.status = 'closed' ORDER BY t.closed_at DESC, t.id",
				r => new Closed(r.Id("id"), r.Id("account_id"), r.Id("instrument_id"), r.Text("strategy"), r.Moment("opened_at"), r.Moment("closed_at"), r.Money("bought_quantity"), r.Money("bought_value"), r.Money("sold_quantity"), r.Money("sold_value"), r.Money("fees"), r.Money("realized"), r.TextOrNull("exit_reason"), r.Text("symbol"), r.TextOrNull("name") ?? "")).ConfigureAwait(false);

			return (accounts, closed);
		}, cancellationToken).ConfigureAwait(false);

		// If even one account maps to the real world, every simulated account is hidden.
		var world = accounts.Any(a => TradingEnvironments.World(a.Environment) == "real") ? "real" : "simulated";
		// Gli importi dei conti in dollari si riportano in euro al cambio più recente.
		var shown = accounts.Where(a => TradingEnvironments.World(a.Environment) == world).ToDictionary(a => a.Id);
		// A USD account with rate 1.10 and 110 realized gives 100 euro, while other currencies
		// pass through unchanged. The dictionary lookup only succeeds for accounts in the shown
		// world, which is why callers only use trades from worldClosed.
		decimal InEuro(Guid account, decimal amount) => shown[account].BaseCurrency != "USD" ? amount : rate > 0m ? amount / rate : 0m;

		// Total counts these trades before filtering, so Matching never exceeds Total.
		var worldClosed = closed.Where(t => shown.ContainsKey(t.Account)).ToList();
		// Only the values "7", "30" and "90" set a lower bound on the closing time; any other
		// value means no time limit.
		var from = filter.Period switch { "7" => clock.UtcNow.AddDays(-7), "30" => clock.UtcNow.AddDays(-30), "90" => clock.UtcNow.AddDays(-90), _ => (DateTimeOffset?)null };
		// A null criterion is skipped. A Result of "guadagni" keeps trades with realized >= 0, so
		// break-even counts as a gain, and any other non-null value keeps losses. Search matches
		// symbol or name, ignoring case.
		var matching = worldClosed.Where(t => (filter.Account is not { } a || t.Account == a)
			&& (filter.Strategy is null || t.Strategy == filter.Strategy)
			&& (from is not { } f || t.ClosedAt >= f)
			&& (filter.Result is null || (filter.Result == "guadagni" ? t.Realized >= 0m : t.Realized < 0m))
			&& (filter.Search is null || t.Symbol.Contains(filter.Search, StringComparison.OrdinalIgnoreCase) || t.Name.Contains(filter.Search, StringComparison.OrdinalIgnoreCase))).ToList();

		var pageLimit = limit ?? TradeFilter.PageSize;
		// An explicit limit always takes the newest trades and ignores Page. Otherwise, Page 3
		// with 50 rows per page skips 100 trades.
		var page = (limit is not null) ? matching.Take(pageLimit).ToList() : matching.Skip((filter.Page - 1) * pageLimit).Take(pageLimit).ToList();
		var rows = new List<TradeRow>();
		foreach (var t in page)
		{
			// Each page row costs one extra database read.
			var (reasons, rejections, expected, slippage, stop) = await WhyAsync(services, t, cancellationToken).ConfigureAwait(false);
			var quantity = t.BoughtQuantity;
			// Prices are averages, value divided by quantity, and become 0 when a quantity is
			// zero. A stop reason found in the decisions takes the place of the stored exit
			// reason.
			rows.Add(new TradeRow(t.Id, t.Symbol, t.Name, t.Strategy, shown[t.Account].Name, shown[t.Account].BaseCurrency, t.OpenedAt, t.ClosedAt, quantity, quantity == 0 ? 0m : t.BoughtValue / quantity, t.SoldQuantity == 0 ? 0m : t.SoldValue / t.SoldQuantity, t.Realized, Math.Round(InEuro(t.Account, t.Realized), 2, MidpointRounding.AwayFromZero), t.Fees, ReasonTexts.Exit(stop ?? t.ExitReason), stop ?? t.ExitReason, reasons, rejections, expected, slippage));
		}

		// Bars cover all matching trades, oldest first, with euro amounts rounded to cents so the
		// chart and the totals agree.
		var bars = matching.OrderBy(t => t.ClosedAt).Select(t => (At: t.ClosedAt, Amount: Math.Round(InEuro(t.Account, t.Realized), 2, MidpointRounding.AwayFromZero), t.Symbol)).ToList();
		var accountNames = new List<(Guid, string)>();
		accountNames.AddRange(shown.Values.Select(a => (a.Id, a.Name)));
		var strategies = new List<string>();
		strategies.AddRange(worldClosed.Select(t => t.Strategy).Distinct().Order(StringComparer.Ordinal));
		// Since looks at every trade in the world and ignores the filter. Gains, Losses and
		// Winners come from the rounded bars, where a zero amount counts as a winner. Fees are
		// rounded per trade and then summed.
		return new TradesView(rows, matching.Count, worldClosed.Count, worldClosed.Count == 0 ? null : worldClosed.Min(t => t.ClosedAt), bars.Where(b => b.Amount >= 0m).Sum(b => b.Amount), bars.Where(b => b.Amount < 0m).Sum(b => b.Amount), bars.Count(b => b.Amount >= 0m), matching.Sum(t => Math.Round(InEuro(t.Account, t.Fees), 2, MidpointRounding.AwayFromZero)), bars, accountNames, strategies);
	}

	/// <summary>Perché un trade è stato aperto e chiuso: le decisioni registrate, lo scarto dai prezzi di riferimento e l'eventuale stop.</summary>
	private static async Task<(List<WhyLine> Reasons, List<WhyLine> Rejections, decimal? Expected, decimal? Slippage, string? Stop)> WhyAsync(AppServices services, Closed t, CancellationToken cancellationToken)
	{
		// Each table is read over its own time window: executions from 5 minutes before opening
		// until closing, decisions from one day before opening until 5 minutes after closing, and
		// planned orders from one day before opening until closing.
		var (recorded, decisions, planned) = await services.Db.ReadAsync(async s =>
		{
			var recorded = await s.QueryAsync(
				"SELECT side, order_key, reference_price, purpose, started_at FROM executions WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND started_at >= @f AND started_at <= @t ORDER BY started_at, id",
				r => (Side: r.Text("side"), Key: r.Text("order_key"), Reference: r.MoneyOrNull("reference_price"), Purpose: r.Text("purpose")),
				("a", t.Account), ("i", t.Instrument), ("s", t.Strategy), ("f", t.OpenedAt.AddMinutes(-5)), ("t", t.ClosedAt)).ConfigureAwait(false);

			var decisions = await s.QueryAsync(
				"SELECT decision_id, stage, outcome, reasons, data FROM decisions WHERE strategy = @s AND symbol = @sym AND created_at >= @f AND created_at <= @t ORDER BY created_at, id",
				r => (Group: r.Id("decision_id"), Stage: r.Text("stage"), Outcome: r.Text("outcome"), Reasons: r.Text("reasons"), Data: r.TextOrNull("data")),
				("s", t.Strategy), ("sym", t.Symbol), ("f", t.OpenedAt.AddDays(-1)), ("t", t.ClosedAt.AddMinutes(5))).ConfigureAwait(false);

			// A planned order goes out under its own key: its execution finds the decision through the planned order.
			var planned = await s.QueryAsync(
				"SELECT id, decision_id FROM planned_orders WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND created_at >= @f AND created_at <= @t",
				r => (Id: r.Id("id"), Decision: r.Id("decision_id")),
				("a", t.Account), ("i", t.Instrument), ("s", t.Strategy), ("f", t.OpenedAt.AddDays(-1)), ("t", t.ClosedAt)).ConfigureAwait(false);
			return (recorded, decisions, planned);
		}, cancellationToken).ConfigureAwait(false);

		// Decision rows are grouped per decision id and stored under the key derived from that id,
		// so an execution's order key can find its group.
		var byKey = decisions.GroupBy(r => r.Group).ToDictionary(g => ClientOrderIds.Key(g.Key), g => g.ToList(), StringComparer.Ordinal);
		foreach (var p in planned)
		{
			// The planned order's key points at the same rows as its decision. TryAdd leaves any
			// existing entry in place.
			if (byKey.TryGetValue(ClientOrderIds.Key(p.Decision), out var rows)) byKey.TryAdd(ClientOrderIds.Key(p.Id), rows);
		}
		// The first buy and last sell are used. When there are none, the tuple is default, so Key
		// and Reference are null and the derived values below come out null or empty.
		var buy = recorded.FirstOrDefault(e => e.Side == "buy");
		var sell = recorded.LastOrDefault(e => e.Side == "sell");
		var rejections = Reasons(sell.Key);
		// A sell whose key finds a decision group uses the first reason from its strategy stage,
		// which can be null. With no group, a sell purpose of stop or protective yields "stop".
		var stop = sell.Key is not null && byKey.TryGetValue(sell.Key, out var outcome)
			? outcome.Where(r => r.Stage == "strategy").SelectMany(r => JsonSerializer.Deserialize<List<string>>(r.Reasons) ?? []).FirstOrDefault()
			: sell.Purpose is "stop" or "protective" ? "stop" : null;

		// Returns one line per stage outcome of the decision group, or an empty list when the key
		// is missing or unknown.
		List<WhyLine> Reasons(string? key) => key is not null && byKey.TryGetValue(key, out var found)
			? found.SelectMany(r => ReasonTexts.Stage(r.Stage, r.Outcome, JsonSerializer.Deserialize<List<string>>(r.Reasons) ?? [], r.Data)).ToList() : [];

		// Both values are basis points against the reference price, and a positive value means a
		// worse fill. An average buy of 101 against 100 gives 100.0, and an average sell of 99.5
		// against 100 gives 50.0.
		var expected = buy.Reference is > 0m && t.BoughtQuantity > 0m ? Math.Round((t.BoughtValue / t.BoughtQuantity / buy.Reference.Value - 1m) * 10000m, 1) : (decimal?)null;
		var slippage = sell.Reference is > 0m && t.SoldQuantity > 0m ? Math.Round((1m - t.SoldValue / t.SoldQuantity / sell.Reference.Value) * 10000m, 1) : (decimal?)null;
		return (Reasons(buy.Key), rejections, expected, slippage, stop);
	}

	/// <summary>Le righe della pagina come testo separato da punto e virgola, con la virgola decimale e le date in UTC.</summary>
	public string Csv()
	{
		static string Moment(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		// Dividing by a one carrying 28 decimal places drops trailing zeros, so 1.50000000 prints
		// as "1,5".
		static string Number(decimal value) => (decimal.Round(value, 8) / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture).Replace('.', ',');
		// Semicolons and newlines would otherwise split a field into extra columns or rows.
		static string Clean(string value) => value.Replace(';', ',').Replace('\n', ' ');
		var text = new System.Text.StringBuilder("chiusa_il;aperta_il;strumento;nome;strategia;conto;quantita;prezzo_entrata;prezzo_uscita;valuta;risultato;risultato_eur;commissioni;motivo\n");
		// The fields follow the header's column order and each row ends with a newline.
		foreach (var t in Rows) text.Append(string.Join(';', [Moment(t.ClosedAt), Moment(t.OpenedAt), Clean(t.Symbol), Clean(t.Name), t.Strategy, Clean(t.Account), Number(t.Quantity), Number(t.EntryPrice), Number(t.ExitPrice), t.Currency, Number(t.Realized), Number(t.RealizedEur), Number(t.Fees), Clean(t.ExitReason)])).Append('\n');
		return text.ToString();
	}
}
