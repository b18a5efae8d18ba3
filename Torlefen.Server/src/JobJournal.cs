using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Server;

/// <summary>
/// The jobs' journal: each finished run goes to <c>job_runs</c> and the job's last state to
/// <c>jobs</c>; a job registered again gets back the time its last run was due, so the scheduler
/// can catch up on what fell due while the program was off.
/// </summary>
internal sealed partial class JobJournal(Database db, IClock clock, EventBus bus, ILogger logger)
{
    /// <summary>Records the job and hands it to the scheduler with its last due time.</summary>
    public async Task AddAsync(Scheduler scheduler, ScheduledJob job, CancellationToken cancellationToken)
    {
        var lastDue = await db.WriteAsync(async s =>
        {
            var row = await s.FirstOrDefaultAsync("SELECT id, last_due_at FROM jobs WHERE name = @n",
                r => (Id: r.Id("id"), LastDue: r.MomentOrNull("last_due_at")), ("n", job.Name)).ConfigureAwait(false);
            if (row.Id == Guid.Empty)
            {
                await s.ExecuteAsync(
                    "INSERT INTO jobs (id, name, description, created_at, updated_at) VALUES (@id, @n, @d, @t, @t)",
                    cancellationToken, ("id", Ids.NewId(clock)), ("n", job.Name), ("d", job.Description),
                    ("t", clock.UtcNow)).ConfigureAwait(false);
                return null;
            }
            await s.ExecuteAsync("UPDATE jobs SET description = @d, updated_at = @t WHERE id = @id",
                cancellationToken, ("id", row.Id), ("d", job.Description), ("t", clock.UtcNow)).ConfigureAwait(false);
            return row.LastDue;
        }, cancellationToken).ConfigureAwait(false);
        scheduler.Add(job, lastDue);
    }

    /// <summary>
    /// Writes the runs until cancelled. The subscription is taken before this returns, so no run
    /// of a scheduler started afterwards is lost.
    /// </summary>
    public Task Start(CancellationToken cancellationToken)
    {
        var runs = bus.Subscribe<JobRun>();
        return Task.Run(async () =>
        {
            using (runs)
            {
                await foreach (var run in runs.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    try
                    {
                        await WriteAsync(run, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        LogWriteFailed(logger, ex, run.Name);
                    }
                }
            }
        }, CancellationToken.None);
    }

    private Task WriteAsync(JobRun run, CancellationToken cancellationToken)
    {
        // Stored lowercase: the diagnostics compare with "failed" and "skipped".
        var outcome = run.Outcome.ToString().ToLowerInvariant();
        var error = run.Error is null ? null : Redactor.Redact(run.Error);
        return db.WriteAsync(async s =>
        {
            await s.ExecuteAsync(
                "INSERT INTO job_runs (id, job, due_at, started_at, finished_at, outcome, missed, error, created_at) " +
                "VALUES (@id, @j, @due, @start, @end, @o, @m, @e, @t)",
                cancellationToken, ("id", Ids.NewId(clock)), ("j", run.Name), ("due", run.DueUtc),
                ("start", run.StartedUtc), ("end", run.FinishedUtc), ("o", outcome), ("m", run.Missed),
                ("e", error), ("t", clock.UtcNow)).ConfigureAwait(false);
            await s.ExecuteAsync(
                "UPDATE jobs SET last_due_at = @due, last_finished_at = @end, last_outcome = @o, last_error = @e, " +
                "updated_at = @t WHERE name = @j",
                cancellationToken, ("j", run.Name), ("due", run.DueUtc), ("end", run.FinishedUtc), ("o", outcome),
                ("e", error), ("t", clock.UtcNow)).ConfigureAwait(false);
        }, cancellationToken);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not record a run of job {Job}")]
    private static partial void LogWriteFailed(ILogger logger, Exception exception, string job);
}
