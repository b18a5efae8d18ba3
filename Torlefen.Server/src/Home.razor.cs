using Torlefen.Core;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>
/// The landing page read-out. Fully computed in one pass over <c>equity_snapshots</c>, the
/// tables it summarises and the run schedule, then handed to the .razor file as plain data.
/// </summary>
internal sealed record Overview(
    IReadOnlyList<EquityPoint> Points,           // the whole history, for the chart
    IReadOnlyList<EquityPoint> Series,           // the chosen period, for the table and autofit
    PeriodResult Result,
    DateOnly From, decimal FromEquity,           // where the chosen period starts
    IReadOnlyList<PeriodResult> Cells,
    int Positions, int PositionsWithoutStop, int OpenOrders,
    IReadOnlyList<NextMove> Next,
    IReadOnlyList<LastAction> Last,
    bool CapitalSet = true,
    DateTimeOffset? NextDecision = null)
{
    public static readonly IReadOnlyList<(string Value, string Label)> Periods = new[]
    {
        ("avvio", "Dall'avvio"), ("30", "30 giorni"), ("7", "7 giorni"), ("oggi", "Oggi"),
    };

    /// <summary>True once there is at least one snapshot. An empty bot should read as empty.</summary>
    public bool HasData => Points.Count > 0;

    /// <summary>Reads every snapshot and keeps one line per calendar day in the user's zone.</summary>
    public static async Task<Overview> LoadAsync(AppServices services, string period, DateTimeOffset now, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        var db = await services.Db.ReadAsync(async s =>
        {
            var environments = await s.QueryAsync("SELECT environment FROM accounts", r => r.Text("environment")).ConfigureAwait(false);
            // A single real account switches the whole page to the real world.
            var world = environments.Any(e => TradingEnvironments.World(e) == "real") ? "real" : "simulated";
            // The IN list holds only names from this fixed list that map to the chosen world.
            var mine = string.Join(", ", new[] { "simulation", "demo", "live" }
                .Where(e => TradingEnvironments.World(e) == world).Select(e => "'" + e + "'"));

            var snapshots = await s.QueryAsync("SELECT taken_at, equity, benchmark, flows, twr_index FROM equity_snapshots WHERE scope = 'total' AND world = @w ORDER BY taken_at",
                r => (Instant: r.Moment("taken_at"), Equity: r.Money("equity"), Benchmark: r.MoneyOrNull("benchmark"),
                      Flows: r.MoneyOrNull("flows") ?? 0, Twr: r.MoneyOrNull("twr_index")), ("w", world)).ConfigureAwait(false);

            var positions = await s.QueryAsync($"SELECT p.quantity, p.stop_price FROM positions p JOIN accounts a ON a.id = p.account_id WHERE a.environment IN ({mine})",
                r => (Quantity: r.Money("quantity"), Stop: r.MoneyOrNull("stop_price"))).ConfigureAwait(false);
            // Zero and negative quantities are not counted as held.
            var held = positions.Where(x => x.Quantity > 0).ToList();

            // A NULL purpose must be tested separately, because NULL <> 'stop' is not true in SQL
            // and those orders would drop out.
            var open = await s.CountAsync($"SELECT COUNT(*) FROM orders o JOIN accounts a ON a.id = o.account_id WHERE a.environment IN ({mine}) AND o.status IN ('created', 'submitted', 'partially_filled') AND (o.purpose IS NULL OR o.purpose <> 'stop')").ConfigureAwait(false);

            var journal = await s.QueryAsync("SELECT occurred_at, message FROM journal ORDER BY occurred_at DESC LIMIT 3",
                r => (At: r.Moment("occurred_at"), Text: r.Text("message"))).ConfigureAwait(false);

            var capitalChanges = await s.CountAsync("SELECT COUNT(*) FROM capital_changes").ConfigureAwait(false);
            return (snapshots, heldCount: held.Count, noStop: held.Count(x => x.Stop is null), open, journal, capital: capitalChanges > 0);
        }, cancellationToken).ConfigureAwait(false);

        var (snapshots, heldCount, noStop, open, journal, capital) = db;

        // One line per calendar day, using the last snapshot taken that day, and the day is
        // the user's, not the server's: a 10pm tick in New York is not Wednesday in Rome.
        var daily = snapshots
            .Select(p => new EquityPoint(p.Instant, DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(p.Instant, zone).DateTime),
                p.Equity, p.Benchmark, p.Flows, p.Twr))
            .GroupBy(p => p.Day).Select(g => g.Last()).ToList();

        // Moves are picked only from the first 200 scheduled entries, so fewer than five may
        // appear.
        var upcoming = services.Upcoming(200)
            .Where(u => u.IsMove).Take(5)
            .ToList();
        var next = upcoming
            .Select(u => new NextMove(TimeZoneInfo.ConvertTime(u.DueUtc, zone).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), u.Description))
            .ToList();
        DateTimeOffset? nextDecision = upcoming.Count > 0 ? upcoming[0].DueUtc : null;
        var last = journal.Select(j => new LastAction(Today(Core.Format.ShortDate(j.At, now, zone, true)), j.Text)).ToList();

        if (daily.Count == 0)
            return new Overview([], [], new PeriodResult("", 0, 0), default, 0, [], heldCount, noStop, (int)open, next, last,
                                capital, nextDecision);

        var latest = daily[^1];
        // Finds the last day at or before latest minus the given days. With shorter history it
        // falls back to the first day, so "7" on a three-day bot equals the whole history.
        EquityPoint SnapshotDays(int days) => daily.LastOrDefault(p => p.Day <= latest.Day.AddDays(-days)) ?? daily[0];
        // An unknown period value falls through to the whole history, as "avvio" does.
        var start = period switch { "30" => SnapshotDays(30), "7" => SnapshotDays(7), "oggi" => SnapshotDays(1), _ => daily[0] };

        // Growth compares twr_index at both ends, so money added or taken out is not counted as
        // profit. Where it is absent, the plain difference over the adjusted baseline is used.
        PeriodResult Result(string label, EquityPoint start)
        {
            // Net flows between the two ends are taken out, so deposits never count as gain. With
            // start 1000, latest 1300 and flows rising from 0 to 200, money is 100, baseline 1200
            // and the result 8.33%.
            var money = latest.Equity - start.Equity - (latest.Flows - start.Flows);
            var baseline = start.Equity + (latest.Flows - start.Flows);
            // The twr_index ratio is used only when the start index is positive and the latest one
            // is present. Otherwise the baseline fallback applies, and a zero baseline yields 0
            // instead of dividing.
            var pct = start.Twr is > 0 && latest.Twr is { } t
                ? (t / start.Twr.Value - 1) * 100
                : baseline == 0 ? 0 : money / baseline * 100;
            return new PeriodResult(label, money, pct);
        }

        var result = Result("", start);
        var series = daily.Where(p => p.Day >= start.Day).ToList();

        var cells = new List<PeriodResult>
        {
            Result("Oggi", SnapshotDays(1)), Result("Ultimi 7 giorni", SnapshotDays(7)), Result("Ultimi 30 giorni", SnapshotDays(30)),
        };
        // Buying and holding from the day the bot first traded. If there was nothing bought,
        // it is not shown at all.
        if (daily.FirstOrDefault(p => p.Benchmark is not null && p.Flows != 0) is { } begin && begin.Benchmark is { } b0 && latest.Benchmark is { } b1)
        {
            var flows = latest.Flows - begin.Flows;
            // Benchmark change since the first traded day, less the flows added since then.
            var alpha = (b1 - b0) - flows;
            var baseline = b0 + flows;
            cells.Add(new PeriodResult("Senza bot", alpha, baseline == 0 ? 0 : alpha / baseline * 100));
        }

        return new Overview(daily, series, result, start.Day, start.Equity, cells, heldCount, noStop, (int)open, next, last,
                            capital, nextDecision);
    }

    /// <summary>
    /// Drops the "Oggi " prefix and keeps only what follows it.
    /// </summary>
    private static string Today(string shortDate) => shortDate.StartsWith("Oggi ", StringComparison.Ordinal) ? shortDate["Oggi ".Length..] : shortDate;
}
