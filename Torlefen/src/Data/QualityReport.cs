/*
 * Builds a snapshot of stored market data and its open problems over a trailing period, then
 * renders it as Italian Markdown. BuildAsync takes the period's end from the clock, reads issues
 * recorded since the period's start and all open issues through DataIssueStore, counts daily and
 * minute bars per instrument, and reads source states from SourceStateStore. It merges these into
 * one InstrumentQuality row per instrument. ToMarkdown only formats the lists already held by the
 * record and does no database work.
 */
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>What the database holds and which data problems remain open.</summary>
public sealed record QualityReport(
	DateTimeOffset From,
	DateTimeOffset To,
	IReadOnlyList<InstrumentQuality> Instruments,
	IReadOnlyList<DataIssue> OpenIssues,
	IReadOnlyList<SourceState> Sources)
{
	/// <summary>
	/// The window ends at the clock's current UTC time; e.g. a seven-day period asked at noon on a
	/// Monday starts at noon the previous Monday.
	/// </summary>
	public static async Task<QualityReport> BuildAsync(
		Database db, IClock clock, TimeSpan period, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(db);
		ArgumentNullException.ThrowIfNull(clock);

		var to = clock.UtcNow;
		var from = to - period;

		var issues = new DataIssueStore(db, clock);
		var recent = await issues.SinceAsync(from, cancellationToken).ConfigureAwait(false);
		// Open issues are not limited to the period, so the Open column and the open-issue list
		// can include issues older than From, unlike the other counts, which come from recent.
		var open = await issues.OpenAsync(null, cancellationToken).ConfigureAwait(false);

		// Each instrument gets correlated subqueries; MIN and MAX give null when it has no daily
		// bars, hence TextOrNull here and the null checks below.
		var instruments = await db.ReadAsync(s => s.QueryAsync(
			"SELECT i.id, i.venue, i.symbol, " +
			"(SELECT COUNT(*) FROM bars_1d b WHERE b.instrument_id = i.id) AS days, " +
			"(SELECT MIN(day) FROM bars_1d b WHERE b.instrument_id = i.id) AS first_day, " +
			"(SELECT MAX(day) FROM bars_1d b WHERE b.instrument_id = i.id) AS last_day, " +
			"(SELECT COUNT(*) FROM bars_1m m WHERE m.instrument_id = i.id) AS minutes " +
			"FROM instruments i ORDER BY i.venue, i.symbol",
			r => (Id: r.Id("id"), Venue: r.Text("venue"), Symbol: r.Text("symbol"),
				Days: r.Number("days"), FirstDay: r.TextOrNull("first_day"),
				LastDay: r.TextOrNull("last_day"), Minutes: r.Number("minutes"))),
			cancellationToken).ConfigureAwait(false);

		var quality = new List<InstrumentQuality>();
		foreach (var row in instruments)
		{
			var mine = recent.Where(i => i.InstrumentId == row.Id).ToList();
			// Instruments with no bars of either kind and no issues in the period are left out, so
			// the summary's instrument count covers only these rows.
			if (row.Days == 0 && row.Minutes == 0 && mine.Count == 0)
			{
				continue;
			}
			// Each column counts matches separately, so one issue can add to several columns, e.g.
			// a gap with status recovered adds to both Gaps and Recovered.
			int Count(Func<DataIssue, bool> match) => mine.Count(match);

			quality.Add(new InstrumentQuality(
				row.Venue, row.Symbol, row.Days,
				row.FirstDay is null ? null : BarStore.ParseDay(row.FirstDay),
				row.LastDay is null ? null : BarStore.ParseDay(row.LastDay),
				row.Minutes,
				Gaps:         Count(i => i.Kind == "gap"),
				Recovered:    Count(i => i.Status == "recovered"),
				Unrecoverable: Count(i => i.Status == "unrecoverable"),
				Suspect:      Count(i => IssueKinds.MakesSuspect(i.Kind)),
				Confirmed:    Count(i => i.Status == "confirmed"),
				Corrected:    Count(i => i.Status == "corrected"),
				Open:         open.Count(i => i.InstrumentId == row.Id)));
		}

		var states = await new SourceStateStore(db, clock).ListAsync(cancellationToken).ConfigureAwait(false);
		return new QualityReport(from, to, quality, open, states);
	}

	/// <summary>Markdown for the archive: instrument quality first, then open issues and sources.</summary>
	public string ToMarkdown()
	{
		// A fixed it-IT culture makes N0 use Italian digit grouping whatever the machine's
		// culture; the dates use explicit patterns.
		var it = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
		var sb = new System.Text.StringBuilder();
		sb.AppendLine(it, $"# Qualità dei dati");
		sb.AppendLine();
		sb.AppendLine(it, $"Periodo: dal {From:dd/MM/yyyy HH:mm} al {To:dd/MM/yyyy HH:mm} (UTC).");
		sb.AppendLine();
		var totals = (Gaps: Instruments.Sum(i => i.Gaps), Recovered: Instruments.Sum(i => i.Recovered),
			Lost: Instruments.Sum(i => i.Unrecoverable), Suspect: Instruments.Sum(i => i.Suspect),
			Confirmed: Instruments.Sum(i => i.Confirmed), Corrected: Instruments.Sum(i => i.Corrected));
		sb.AppendLine(it, $"In sintesi: {Instruments.Count} strumenti con dati, {totals.Gaps} buchi " +
			$"({totals.Recovered} recuperati, {totals.Lost} non recuperabili), {totals.Suspect} dati anomali " +
			$"({totals.Confirmed} confermati, {totals.Corrected} corretti dalla seconda lettura), " +
			$"{OpenIssues.Count} problemi ancora aperti.");
		sb.AppendLine();
		sb.AppendLine("## Strumenti");
		sb.AppendLine();
		sb.AppendLine("| Mercato | Strumento | Giorni | Dal | Al | Minuti | Buchi | Recuperati | Persi | Anomali | Confermati | Corretti | Aperti |");
		sb.AppendLine("|---|---|---:|---|---|---:|---:|---:|---:|---:|---:|---:|---:|");
		foreach (var i in Instruments)
		{
			// A null first or last day formats as an empty cell.
			sb.AppendLine(it, $"| {i.Venue} | {i.Symbol} | {i.DailyBars:N0} | {i.FirstDay:dd/MM/yyyy} | {i.LastDay:dd/MM/yyyy} | {i.MinuteBars:N0} | {i.Gaps} | {i.Recovered} | {i.Unrecoverable} | {i.Suspect} | {i.Confirmed} | {i.Corrected} | {i.Open} |");
		}
		sb.AppendLine();
		sb.AppendLine("## Problemi aperti");
		sb.AppendLine();
		if (OpenIssues.Count == 0)
		{
			sb.AppendLine("Nessuno.");
		}
		// Only the first 50 open issues are listed, in the order they were read, while the summary
		// line counts all of them.
		foreach (var i in OpenIssues.Take(50))
		{
			sb.AppendLine(it, $"- {i.StartsAt:dd/MM/yyyy HH:mm} {i.Timeframe} {i.Kind}: {i.Detail}");
		}
		sb.AppendLine();
		sb.AppendLine("## Fonti");
		sb.AppendLine();
		sb.AppendLine("| Fonte | Attiva | Ultima risposta | Ultimo errore | Nota |");
		sb.AppendLine("|---|---|---|---|---|");
		foreach (var s in Sources)
		{
			sb.AppendLine(it, $"| {s.Source} | {(s.Enabled ? "sì" : "no")} | {s.LastSuccessAt:dd/MM/yyyy HH:mm} | {s.LastError} | {s.Note} |");
		}
		return sb.ToString();
	}
}
