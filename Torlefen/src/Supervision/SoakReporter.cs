using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Supervision;

/// <summary>
/// The report of a soak test, built once from the database.
///
/// A soak test runs the program unattended for a while. This reads back what the program
/// recorded during the test window and turns it into a page a person can read: a list of
/// checks that pass or fail, and a list of plain facts.
///
/// Plain counts and plain hours. Numbers a person can read are kept as written in the
/// database, nothing is re-decided.
/// </summary>
public static class SoakReporter
{
    /// <summary>
    /// How long the bot may be silent at either end of the window and still count as
    /// having worked from the start or until the end of it. Also how recent an account's
    /// last reconciliation must be at the end of the window.
    /// </summary>
    public static readonly TimeSpan MaxSilence = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long after a daily close its decision is allowed to land: a close later than
    /// this before the end of the window is not counted by <see cref="DailyCloses"/>.
    /// </summary>
    public static readonly TimeSpan DecisionTime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Builds the report for the window from <paramref name="from"/> to
    /// <paramref name="to"/>, for a run that ran for at least
    /// <paramref name="minimum"/>.
    ///
    /// <paramref name="zone"/> is used only to print the times in — the file holds none,
    /// every time is an instant, so a report could be built in any zone.
    /// </summary>
    public static async Task<SoakReport> BuildAsync(
        Database db,
        DateTimeOffset from,
        DateTimeOffset to,
        TimeSpan minimum,
        TimeZoneInfo zone,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(zone);
        // An empty or reversed window is refused here, so every span and count below works on a
        // window of positive length.
        if (to <= from) throw new ArgumentException("La fine della prova deve venire dopo l'inizio.", nameof(to));

        // All the queries run in the one read session, so the checks and facts are all built from
        // the same database.
        return await db.ReadAsync(async s =>
        {
            var checks = new List<SoakCheck>();
            var facts = new List<string>();
            (string, object)[] window = [("from", from), ("to", to)];

            // Both ends are taken over every job, not just those in the window; either is null
            // when there are no jobs or none has ever finished.
            var jobs = await s.FirstOrDefaultAsync("SELECT MIN(created_at) AS first, MAX(last_finished_at) AS last FROM jobs",
                _ => (first: _.IsNull("first") ? (DateTimeOffset?) null : _.Moment("first"),
                      last: _.IsNull("last") ? (DateTimeOffset?) null : _.Moment("last"))).ConfigureAwait(false);
            // The absences that overlap the window.
            var absences = await s.QueryAsync("SELECT started_at, ended_at FROM absences"
                + " WHERE ended_at >= @from AND started_at <= @to ORDER BY started_at",
                _ => (start: _.Moment("started_at"), end: _.Moment("ended_at")), window).ConfigureAwait(false);

            // The covered span starts at the window's start, or at the first job where that
            // came more than MaxSilence later, and ends likewise at the window's end or the
            // last finished job. The parts of it spent absent are taken off.
            var start = jobs.first is { } first && first > from + MaxSilence ? first : from;
            // A last finish within MaxSilence of the window's end counts as working until the end.
            var end = jobs.last is { } last && last < to - MaxSilence ? last : to;
            // With both ends known, each absence counts only the part inside the covered span.
            // Example: span 00:20–24:00 (23h40) with an absence 10:00–10:30 gives 23h10.
            var gap = jobs.first is not null && jobs.last is not null && end > start
                ? end - start - absences.Aggregate(TimeSpan.Zero,
                    (sum, a) => sum + (Min(a.end, end) - Max(a.start, start) is var covered && covered > TimeSpan.Zero ? covered : TimeSpan.Zero))
                : TimeSpan.Zero;
            checks.Add(new SoakCheck($"Durata coperta dal lavoro del bot: {SoakReport.Hours(gap)} (servono almeno {SoakReport.Hours(minimum)}).",
                gap >= minimum));
            // A first job created before the window still counts as started, since only the upper
            // bound is checked.
            var started = jobs.first is { } a && a <= from + MaxSilence;
            var ended = jobs.last is { } z && z >= to - MaxSilence;
            checks.Add(new SoakCheck(
                jobs.first is not null && jobs.last is not null ? (!started ? "Il bot ha cominciato a lavorare solo il " + SoakReport.Moment(jobs.first.Value, zone) + "."
                    : !ended ? "L'ultimo lavoro in programma è finito il " + SoakReport.Moment(jobs.last.Value, zone) + ": da allora il bot tace."
                    : "Al lavoro dall'inizio alla fine della finestra.")
                    : "Nessun lavoro in programma è mai finito.",
                started && ended));

            // Not one order, execution or engine run recorded twice.
            var doubled = await s.CountAsync("SELECT COUNT(*) FROM (SELECT client_order_id FROM orders GROUP BY client_order_id HAVING COUNT(*) > 1) d")
                + await s.CountAsync("SELECT COUNT(*) FROM (SELECT order_key FROM executions GROUP BY order_key HAVING COUNT(*) > 1) d");
            // The duplicate counts cover the whole tables, not just the window, and any duplicate
            // fails the check.
            var runs = await s.CountAsync("SELECT COUNT(*) FROM (SELECT run_key FROM engine_runs GROUP BY run_key HAVING COUNT(*) > 1) d");
            checks.Add(new SoakCheck(doubled + runs == 0 ? "Nessun ordine né decisione doppia." : $"Ordini o decisioni doppie: {doubled + runs}.", doubled + runs == 0));

            // Reconciliations in the window, by account and by outcome.
            var outcomes = await s.QueryAsync("SELECT a.name AS account, r.outcome AS outcome, COUNT(*) AS n FROM reconciliations r"
                + " JOIN accounts a ON a.id = r.account_id WHERE r.occurred_at >= @from AND r.occurred_at <= @to"
                + " GROUP BY a.name, r.outcome ORDER BY a.name, r.outcome", _ => (account: _.Text("account"),
                    outcome: _.Text("outcome"), n: _.Number("n")), window);
            // Only "different" outcomes fail this check; "unreachable" and "healed" appear among
            // the facts and do not fail it.
            var differences = outcomes.Where(o => o.outcome == "different").Sum(o => o.n);
            checks.Add(new SoakCheck(differences == 0 ? "Nessuna differenza inspiegata tra registro e conti." : $"Riconciliazioni con differenze inspiegate: {differences}.", differences == 0));

            // Every account has to have been reconciled within MaxSilence of the window's
            // end and be in normal mode.
            var reconciledUntil = await s.QueryAsync("SELECT a.name AS account, st.mode AS mode, st.last_reconciled_at AS at"
                + " FROM account_status st JOIN accounts a ON a.id = st.account_id ORDER BY a.name",
                _ => (account: _.Text("account"), mode: _.Text("mode"),
                    at: _.IsNull("at") ? (DateTimeOffset?) null : _.Moment("at")));
            // An account fails with no reconciliation at all, with its last one earlier than
            // MaxSilence before the window's end, or in any mode other than "normal".
            var notReconciled = reconciledUntil.Where(a => a.at is not { } at || at < to - MaxSilence || a.mode != "normal").ToList();
            checks.Add(new SoakCheck(
                reconciledUntil.Count == 0 ? "Nessun conto riconciliato."
                    : notReconciled.Count == 0 ? "Ogni conto riconciliato fino alla fine e in regola: " + string.Join(", ", reconciledUntil.Select(a => a.account)) + "."
                    : "Conti non riconciliati fino alla fine o non in regola: " + string.Join(", ", notReconciled.Select(a => a.mode != "normal"
                        ? a.account + " in modalità " + (a.mode == "prudent" ? "prudente" : a.mode)
                        : a.account + " (ultima riconciliazione " + (a.at is { } at ? SoakReport.Moment(at, zone) : "mai") + ")")) + ".",
                reconciledUntil.Count > 0 && notReconciled.Count == 0));
            // The query already orders rows by account and outcome, so each account's line keeps
            // that order.
            foreach (var group in outcomes.GroupBy(o => o.account, StringComparer.Ordinal))
                facts.Add("Riconciliazioni di " + group.Key + ": " + string.Join(", ", group.Select(o => $"{o.n} {Outcome(o.outcome)}")) + ".");

            // Any absence at all fails this check, however short.
            checks.Add(new SoakCheck(
                absences.Count == 0 ? "Il bot non si è mai spento."
                    : "Spento: " + string.Join(", ", absences.Select(a => "dal " + SoakReport.Moment(a.start, zone) + " per " + Minutes(a.end - a.start))) + ".",
                absences.Count == 0));

            // Like the other window queries, both ends of the window are inclusive.
            var interventions = await s.CountAsync("SELECT COUNT(*) FROM journal WHERE code = 'guard_intervention' AND occurred_at >= @from AND occurred_at <= @to", window);
            checks.Add(new SoakCheck(interventions == 0 ? "La guardia non è mai dovuta intervenire." : $"Interventi della guardia: {interventions}.", interventions == 0));

            // Closes too near the window's end to have a decision yet are not counted.
            var closes = DailyCloses(from, to);
            var runKinds = await s.QueryAsync("SELECT strategy, mode, COUNT(*) AS n FROM engine_runs WHERE created_at >= @from AND created_at <= @to GROUP BY strategy, mode ORDER BY strategy, mode",
                _ => (strategy: _.Text("strategy"), mode: _.Text("mode"), n: _.Number("n")), window);
            // The test holds the strategy it was written for to one decision per daily close.
            var crypto = runKinds.Where(r => r.strategy == "crypto_trend").Sum(r => r.n);
            // More decisions than closes still pass; only too few fail.
            checks.Add(new SoakCheck($"Decisioni di crypto_trend: {crypto} su {closes} chiusure giornaliere.", crypto >= closes));
            facts.Add(runKinds.Count == 0 ? "Nessuna decisione del motore."
                : "Decisioni del motore: " + string.Join(", ", runKinds.Select(r => $"{r.strategy} {r.n} ({Mode(r.mode)})")) + ".");

            // What each kind of recorded thing ended up as in the window.
            facts.Add(Counted("Ordini", await GroupAsync(s, "SELECT status AS k, COUNT(*) AS n FROM orders WHERE created_at >= @from AND created_at <= @to GROUP BY status", window)));
            facts.Add(Counted("Esecuzioni", await GroupAsync(s, "SELECT status AS k, COUNT(*) AS n FROM executions WHERE created_at >= @from AND created_at <= @to GROUP BY status", window)));
            facts.Add(Counted("Ordini pianificati", await GroupAsync(s, "SELECT status AS k, COUNT(*) AS n FROM planned_orders WHERE created_at >= @from AND created_at <= @to GROUP BY status", window)));
            facts.Add(Counted("Righe del diario", await GroupAsync(s, "SELECT kind AS k, COUNT(*) AS n FROM journal WHERE occurred_at >= @from AND occurred_at <= @to GROUP BY kind", window)));
            facts.Add(Counted("Messaggi Telegram", await GroupAsync(s, "SELECT status AS k, COUNT(*) AS n FROM notifications WHERE created_at >= @from AND created_at <= @to GROUP BY status", window)));
            facts.Add(Counted("Eventi di rischio", await GroupAsync(s, "SELECT kind AS k, COUNT(*) AS n FROM risk_events WHERE occurred_at >= @from AND occurred_at <= @to GROUP BY kind", window)));
            // A null kind or status makes the joined key null, which GroupAsync prints as "?".
            facts.Add(Counted("Problemi nei dati", await GroupAsync(s, "SELECT kind || ' ' || status AS k, COUNT(*) AS n FROM data_issues WHERE created_at >= @from AND created_at <= @to GROUP BY kind, status", window)));

            // Only jobs whose last run, finished inside the window, left an error.
            var failed = await s.QueryAsync("SELECT name, last_error FROM jobs WHERE last_error IS NOT NULL AND last_finished_at >= @from ORDER BY name",
                // The stored error is redacted before it is printed.
                _ => _.Text("name") + " (" + Redactor.Redact(_.Text("last_error")) + ")", [("from", from)]);
            facts.Add(failed.Count == 0 ? "Nessun lavoro in programma è finito con un errore all'ultima esecuzione."
                : "Lavori con un errore all'ultima esecuzione: " + string.Join("; ", failed) + ".");

            return new SoakReport(from, to, checks, facts);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// How many daily closes (five past midnight UTC) fall inside the window early enough
    /// for their decision to have been recorded in it.
    /// </summary>
    public static int DailyCloses(DateTimeOffset from, DateTimeOffset to)
    {
        // A close counts only if it falls at least DecisionTime before the end. Example: window
        // from 00:00 on day 1 to 00:30 on day 3 gives the closes of day 1 and day 2, since day 3's
        // 00:05 is after 00:00.
        to -= DecisionTime;
        var closes = 0;
        // The walk starts at the UTC day the window's start falls in.
        for (var day = DateOnly.FromDateTime(from.UtcDateTime);; day = day.AddDays(1))
        {
            // The close of each UTC day is at 00:05 UTC.
            var close = new DateTimeOffset(day.ToDateTime(new TimeOnly(0, 5)), TimeSpan.Zero);
            // Closes grow by a day each pass, so the loop always ends once one passes the
            // shortened end.
            if (close > to) return closes;
            // The close on the start's own day is skipped when the window starts after 00:05.
            if (close >= from) closes++;
        }
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    /// <summary>
    /// A null group key is printed as "?".
    /// </summary>
    private static async Task<List<(string kind, long n)>> GroupAsync(DbSession s, string sql, (string, object)[] window)
        => await s.QueryAsync(sql, _ => (kind: _.TextOrNull("k") ?? "?", n: _.Number("n")), window);

    /// <summary>
    /// An empty result reads as "nessuno"; otherwise the total comes first, then each group.
    /// </summary>
    private static string Counted(string what, List<(string kind, long n)> groups)
        => groups.Count == 0 ? what + ": nessuno." : $"{what}: {groups.Sum(g => g.n)} ({string.Join(", ", groups.Select(g => $"{g.kind} {g.n}"))}).";

    /// <summary>
    /// Spans under two hours print as whole minutes, e.g. 90.4 minutes as "90 minuti"; longer ones
    /// print in hours.
    /// </summary>
    private static string Minutes(TimeSpan span)
        => span.TotalMinutes < 120 ? Core.Format.Number((decimal) Math.Round(span.TotalMinutes), 0, false) + " minuti" : SoakReport.Hours(span);

    // How a reconciliation outcome reads on the page, in Italian like the rest of it.
    private static string Outcome(string outcome) => outcome switch
    {
        "clean" => "in regola",
        "healed" => "sistemate da sole",
        "different" => "con differenze",
        "unreachable" => "conto non raggiungibile",
        _ => outcome,
    };

    /// <summary>
    /// An unknown mode is printed as stored.
    /// </summary>
    private static string Mode(string mode) => mode switch
    {
        "observation" => "in osservazione",
        "exits_only" => "solo uscite",
        "full" => "complete",
        _ => mode,
    };
}
