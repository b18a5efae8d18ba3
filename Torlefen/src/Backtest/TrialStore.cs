using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Backtest;

/// <summary>
/// Records backtest trials. A trial is recorded before anything runs against it.
///
/// The plan and its hash go in together so a result can always be traced to what was asked,
/// and counting prior trials is what keeps an honest Sharpe honest.
/// </summary>
public sealed class TrialStore(Database db, IClock clock)
{
    /// <summary>
    /// The report column is left out on purpose, so lists stay light. ReportJsonAsync fetches the
    /// report alone.
    /// </summary>
    private const string Columns =
        "id, strategy, strategy_version, plan, plan_hash, variants, status, verdict, data_fingerprint, "
        + "summary, error, created_at, started_at, finished_at";

    /// <summary>Record a trial before anything runs against it.</summary>
    public async Task<Trial> PlanAsync(TrialPlan plan, int variants, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var id = Ids.NewId(clock);
        // The plan is serialised once, and the same text feeds both the plan column and its hash.
        // Re-serialising for the hash could produce different text and break PlanIntact on rows
        // that were never touched.
        var json = plan.ToJson();
        var now = clock.UtcNow;

        await db.WriteAsync(
            async s => await s.ExecuteAsync(
                "INSERT INTO backtest_trials "
                + "(id, strategy, strategy_version, plan, plan_hash, variants, status, created_at) "
                + "VALUES (@id, @s, @v, @p, @h, @n, @st, @now)",
                cancellationToken,
                ("id", id),
                ("s", plan.Strategy),
                ("v", plan.StrategyVersion),
                ("p", new DbJson(json)),
                ("h", TrialPlan.Hash(json)),
                ("n", variants),
                ("st", "planned"),
                ("now", now)).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // The row is read back through the same path as every other read, so the caller gets
        // PlanIntact and the stored timestamps. The null-forgiving operator relies on the row just
        // written being readable.
        return (await GetAsync(id, cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>Get a trial by id.</summary>
    public Task<Trial?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        db.ReadAsync(
            async s => await s.FirstOrDefaultAsync(
                $"SELECT {Columns} FROM backtest_trials WHERE id = @id",
                Read,
                ("id", id)).ConfigureAwait(false),
            cancellationToken);

    /// <summary>List trials, most recent first.</summary>
    public async Task<IReadOnlyList<Trial>> ListAsync(int limit, CancellationToken cancellationToken) =>
        await db.ReadAsync(
            async s => await s.QueryAsync(
                $"SELECT {Columns} FROM backtest_trials ORDER BY created_at DESC, id DESC LIMIT @n",
                Read,
                ("n", limit)).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

    /// <summary>The stored JSON report of a trial, or null when it has none.</summary>
    public Task<string?> ReportJsonAsync(Guid id, CancellationToken cancellationToken) =>
        db.ReadAsync(
            async s => await s.FirstOrDefaultAsync(
                "SELECT report FROM backtest_trials WHERE id = @id AND report IS NOT NULL",
                r => r.Json("report").Text,
                ("id", id)).ConfigureAwait(false),
            cancellationToken);

    /// <summary>Mark a trial as running. False if it is not planned.</summary>
    public async Task<bool> StartAsync(Guid id, CancellationToken cancellationToken)
    {
        // The status guard in the WHERE clause lets only one caller move a trial from planned to
        // running. Another caller finds no matching row.
        var changed = await db.WriteAsync(
            async s => await s.ExecuteAsync(
                "UPDATE backtest_trials SET status = @r, started_at = @now "
                + "WHERE id = @id AND status = @p",
                cancellationToken,
                ("r", "running"),
                ("now", clock.UtcNow),
                ("id", id),
                ("p", "planned")).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // Zero rows means the id is unknown, or the trial is already running or finished.
        return changed == 1;
    }

    /// <summary>Store the result of a finished trial.</summary>
    public Task FinishAsync(
        Guid id,
        string fingerprint,
        TrialSummary summary,
        string reportJson,
        bool passed,
        CancellationToken cancellationToken) =>
        db.WriteAsync(
            async s => await s.ExecuteAsync(
                "UPDATE backtest_trials SET status = @d, verdict = @v, data_fingerprint = @f, summary = @s, "
                + "report = @rep, finished_at = @now WHERE id = @id AND status = @r",
                cancellationToken,
                ("d", "done"),
                ("v", passed ? "passed" : "rejected"),
                ("f", fingerprint),
                ("s", new DbJson(JsonSerializer.Serialize(summary, TrialPlan.Json))),
                ("rep", new DbJson(reportJson)),
                ("now", clock.UtcNow),
                ("id", id),
                ("r", "running")).ConfigureAwait(false),
            cancellationToken);

    /// <summary>Mark a trial as failed.</summary>
    public Task FailAsync(Guid id, string error, CancellationToken cancellationToken) =>
        db.WriteAsync(
            async s => await s.ExecuteAsync(
                "UPDATE backtest_trials SET status = @f, error = @e, finished_at = @now "
                + "WHERE id = @id AND status IN (@p, @r)",
                cancellationToken,
                ("f", "failed"),
                ("e", error),
                ("now", clock.UtcNow),
                ("id", id),
                ("p", "planned"),
                ("r", "running")).ConfigureAwait(false),
            cancellationToken);

    /// <summary>
    /// Return interrupted trials to the queue.
    ///
    /// Called on startup: a trial left in <c>running</c> means the process died, and an
    /// unrecoverable trial would never be counted again.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ResumeAsync(CancellationToken cancellationToken)
    {
        return await db.WriteAsync(
            async s =>
            {
                // Clearing started_at makes a reset trial look the same as one that never started.
                await s.ExecuteAsync(
                    "UPDATE backtest_trials SET status = @p, started_at = NULL WHERE status = @r",
                    cancellationToken,
                    ("p", "planned"),
                    ("r", "running")).ConfigureAwait(false);

                // Both steps run in one write, so the list holds the reset trials together with
                // trials that were never started, oldest first.
                return await s.QueryAsync(
                    "SELECT id FROM backtest_trials WHERE status = @p ORDER BY created_at, id",
                    r => r.Id("id"),
                    ("p", "planned")).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// What has been tried on this strategy before the given trial.
    ///
    /// Finished runs are counted regardless of verdict, because a rejected run and a
    /// passed one are the same search.
    /// </summary>
    public async Task<PriorTrials> PriorAsync(string strategy, Guid except, CancellationToken cancellationToken)
    {
        // Only rows with status done are counted, passed or rejected alike. Failed and unfinished
        // runs and the excluded trial itself are left out.
        var rows = await db.ReadAsync(
            async s => await s.QueryAsync(
                "SELECT variants, summary FROM backtest_trials "
                + "WHERE strategy = @s AND id <> @id AND status = @d",
                r => (Variants: (int)r.Number("variants"),
                      Summary: r.IsNull("summary")
                          ? null
                          : JsonSerializer.Deserialize<TrialSummary>(r.Json("summary").Text, TrialPlan.Json)),
                ("s", strategy),
                ("id", except),
                ("d", "done")).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var sharpes = new List<double>();
        foreach (var row in rows)
        {
            // A done row with no summary, or no variant Sharpes, still counts towards the trial
            // and variant totals. Example: two prior runs with 3 and 5 variants, where only the
            // first has 3 Sharpes, give 2 trials, 8 variants and 3 Sharpes.
            if (row.Summary?.VariantSharpes is { } xs)
            {
                sharpes.AddRange(xs);
            }
        }

        return new PriorTrials(rows.Count, rows.Sum(r => r.Variants), sharpes.AsReadOnly());
    }

    /// <summary>
    /// Read one trial row.
    ///
    /// The plan is re-hashed on the way out so a row that was edited afterwards is visible on
    /// <see cref="Trial.PlanIntact"/> rather than silently trusted.
    /// </summary>
    private static Trial Read(DbRow r)
    {
        // The text is read once, so the parsed plan and the integrity check both come from the
        // same value.
        var planJson = r.Json("plan").Text;
        return new Trial(
            r.Id("id"),
            r.Text("strategy"),
            r.Text("strategy_version"),
            TrialPlan.FromJson(planJson)!,
            r.Text("plan_hash"),
            (int)r.Number("variants"),
            r.Text("status"),
            r.TextOrNull("verdict"),
            r.TextOrNull("data_fingerprint"),
            r.IsNull("summary") ? null : JsonSerializer.Deserialize<TrialSummary>(r.Json("summary").Text, TrialPlan.Json),
            r.TextOrNull("error"),
            r.Moment("created_at"),
            r.MomentOrNull("started_at"),
            r.MomentOrNull("finished_at"))
        {
            // The hash is recomputed from the plan text exactly as stored and compared with the
            // stored hash. A change to either column after insertion makes this false, and the row
            // is still returned rather than rejected.
            PlanIntact = TrialPlan.Hash(planJson) == r.Text("plan_hash"),
        };
    }
}
