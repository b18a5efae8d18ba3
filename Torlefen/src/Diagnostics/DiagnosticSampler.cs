/*
 * Gathers a snapshot of process, GC and thread-pool counters, together with log counts, HTTP call
 * stats and database size, and stores it as one row of diagnostic_samples. TakeAsync builds the
 * record with Probe, then adds the database size, the log counts and the call stats. Inside one
 * db.WriteAsync call it inserts the row and, at most once a day per instance, deletes samples and
 * job_runs older than Keep. Job runs TakeAsync every Interval. The last prune time is kept only in
 * memory, so a new instance prunes on its first sample.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Diagnostics;

/// <summary>Un campione dello stato del processo.</summary>
public sealed record ProcessSample
{
    /// <summary>
    /// Comes from the caller's clock and is the base for the prune cutoff.
    /// </summary>
    public required DateTimeOffset TakenAt { get; init; }

    /// <summary>Da quando gira il processo: per i valori cumulativi (CPU, GC),
    /// che dipendono dalla vita del processo, non da quanto è vecchio il database.</summary>
    public required DateTimeOffset ProcessStartedAt { get; init; }

    /// <summary>
    /// The scheduled job passes "periodic"; other callers of TakeAsync choose their own value.
    /// </summary>
    public required string Kind { get; init; }
    public string Version { get; init; } = TorlefenInfo.Version;

    public long WorkingSet { get; init; }
    public long PrivateBytes { get; init; }
    public long ManagedHeap { get; init; }
    public long GcCommitted { get; init; }
    /// <summary>
    /// Gen0–Gen2, GcPauseMs, CpuMs and LockContentions grow from process start, so only samples
    /// with the same ProcessStartedAt can be subtracted from each other.
    /// </summary>
    public long Gen0 { get; init; }
    public long Gen1 { get; init; }
    public long Gen2 { get; init; }
    public double GcPauseMs { get; init; }
    public int Threads { get; init; }
    public int Handles { get; init; }
    public double CpuMs { get; init; }
    public int PoolThreads { get; init; }
    public long PoolPending { get; init; }
    public long LockContentions { get; init; }
    public long Exceptions { get; init; }

    /// <summary>SQLite: file del database. Postgres: pg_database_size.</summary>
    public long? DbBytes { get; init; }

    /// <summary>
    /// Probe leaves Warnings, Errors, DbBytes and Calls at their defaults; TakeAsync fills them
    /// afterwards.
    /// </summary>
    public int Warnings { get; init; }
    public int Errors { get; init; }
    /// <summary>
    /// An empty list is stored as a null calls column rather than "[]".
    /// </summary>
    public IReadOnlyList<HttpCallStats> Calls { get; init; } = [];
}

/// <summary>
/// Raccoglie il campione, lo scrive e basta. Non legge, non interpreta,
/// non manda niente da nessuna parte.
///
/// Funziona su una sola istanza: la pulizia dei dati vecchi si ricorda
/// in memoria quando è stata fatta l'ultima volta.
/// </summary>
public sealed class DiagnosticSampler
{
    public const string JobName = "diagnostica";
    /// <summary>
    /// Used both as the schedule period and as the job's MaxLateness.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// During a prune, rows in both tables with a time before TakenAt minus 30 days are deleted.
    /// </summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(30);

    private readonly Database db;
    private readonly IClock clock;
    private readonly HttpCallMeter meter;
    /// <summary>
    /// Null until the first prune, so the first sample taken by each instance always prunes.
    /// </summary>
    private DateTimeOffset? _lastPrune;
    /// <summary>
    /// Web defaults give camelCase property names in the stored calls JSON.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public DiagnosticSampler(Database db, IClock clock, HttpCallMeter meter)
    {
        this.db = db;
        this.clock = clock;
        this.meter = meter;
    }

    public ScheduledJob Job() => new(JobName, "Raccolta dei dati per l'analisi",
        Schedule.Every(Interval), ct => TakeAsync("periodic", ct))
    { MaxLateness = Interval };

    public async Task<ProcessSample> TakeAsync(string kind, CancellationToken cancellationToken)
    {
        // Read before the database size is awaited, so these counts belong to this sample.
        var (warnings, errors) = LogCounter.Take();
        var sample = Probe(clock.UtcNow, kind) with
        {
            DbBytes = await DatabaseBytesAsync(db, cancellationToken).ConfigureAwait(false),
            Warnings = warnings,
            Errors = errors,
            Calls = meter.Take(),
        };

        // Prune if there has been no prune yet or a day has passed. For example, a last prune at
        // 10:00 and a sample the next day at 09:55 gives 23h55m, so no prune. A sample at 10:00
        // prunes.
        var prune = _lastPrune is not { } last || sample.TakenAt - last >= TimeSpan.FromDays(1);
        await db.WriteAsync(async s =>
        {
            await WriteAsync(s, clock, sample, cancellationToken).ConfigureAwait(false);
            if (prune)
            {
                // A sample at 10:00 on day 31 deletes everything before 10:00 on day 1.
                var before = sample.TakenAt - Keep;
                await s.ExecuteAsync("DELETE FROM diagnostic_samples WHERE taken_at < @t",
                    cancellationToken, ("t", before)).ConfigureAwait(false);
                await s.ExecuteAsync("DELETE FROM job_runs WHERE started_at < @t",
                    cancellationToken, ("t", before)).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
        // Set only after the write succeeds, so if the write throws, the next sample tries the
        // prune again.
        if (prune) _lastPrune = sample.TakenAt;
        return sample;
    }

    public static ProcessSample Probe(DateTimeOffset now, string kind)
    {
        // The Process object is disposed here, so every value is read from it inside this method.
        using var process = Process.GetCurrentProcess();
        var gc = GC.GetGCMemoryInfo();
        // StartTime is local time and is converted to UTC with a zero offset. GetTotalMemory does
        // not force a collection, so probing does not trigger a GC.
        return new ProcessSample
        {
            TakenAt = now,
            ProcessStartedAt = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero),
            Kind = kind,
            WorkingSet = process.WorkingSet64,
            PrivateBytes = process.PrivateMemorySize64,
            ManagedHeap = GC.GetTotalMemory(forceFullCollection: false),
            GcCommitted = gc.TotalCommittedBytes,
            Gen0 = GC.CollectionCount(0),
            Gen1 = GC.CollectionCount(1),
            Gen2 = GC.CollectionCount(2),
            GcPauseMs = Math.Round(GC.GetTotalPauseDuration().TotalMilliseconds, 1),
            Threads = process.Threads.Count,
            Handles = process.HandleCount,
            CpuMs = Math.Round(process.TotalProcessorTime.TotalMilliseconds, 1),
            PoolThreads = ThreadPool.ThreadCount,
            PoolPending = ThreadPool.PendingWorkItemCount,
            LockContentions = Monitor.LockContentionCount,
            Exceptions = ExceptionCounter.Count,
        };
    }

    public static async Task WriteAsync(DbSession s, IClock clock, ProcessSample sample,
        CancellationToken cancellationToken)
    {
        // The database session and the sample must be present before the insert.
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(sample);

        // created_at is the clock at write time and can differ from taken_at. A null DbBytes is
        // stored as null.
        await s.ExecuteAsync("""
            INSERT INTO diagnostic_samples (id, taken_at, process_started_at, kind, version, working_set, private_bytes, managed_heap, gc_committed, gc_gen0, gc_gen1, gc_gen2, gc_pause_ms, threads, handles, cpu_ms, pool_threads, pool_pending, lock_contentions, exceptions, db_bytes, warnings, errors, calls, created_at) VALUES (@id, @t, @ps, @k, @v, @ws, @pb, @mh, @gcc, @g0, @g1, @g2, @gp, @th, @h, @cpu, @pt, @pp, @lc, @ex, @db, @w, @e, @calls, @now)
            """, cancellationToken,
            ("id", Ids.NewId(clock)),
            ("t", sample.TakenAt),
            ("ps", sample.ProcessStartedAt),
            ("k", sample.Kind),
            ("v", sample.Version),
            ("ws", sample.WorkingSet),
            ("pb", sample.PrivateBytes),
            ("mh", sample.ManagedHeap),
            ("gcc", sample.GcCommitted),
            ("g0", sample.Gen0),
            ("g1", sample.Gen1),
            ("g2", sample.Gen2),
            ("gp", sample.GcPauseMs),
            ("th", sample.Threads),
            ("h", sample.Handles),
            ("cpu", sample.CpuMs),
            ("pt", sample.PoolThreads),
            ("pp", sample.PoolPending),
            ("lc", sample.LockContentions),
            ("ex", sample.Exceptions),
            ("db", sample.DbBytes),
            ("w", sample.Warnings),
            ("e", sample.Errors),
            ("calls", sample.Calls.Count == 0 ? null : new DbJson(JsonSerializer.Serialize(sample.Calls, Json))),
            ("now", clock.UtcNow)).ConfigureAwait(false);
    }

    /// <summary>Byte: su SQLite il file più le scritture in sospeso (-wal, -shm),
    /// su Postgres lo spazio della base. null se non lo si sa.</summary>
    public static async Task<long?> DatabaseBytesAsync(Database db, CancellationToken cancellationToken)
    {
        // Only IO, access and database errors become null. Any other exception, including
        // cancellation, reaches the caller.
        ArgumentNullException.ThrowIfNull(db);
        try
        {
            if (db.Engine == Torlefen.Platform.DbEngine.Sqlite)
            {
                var path = db.SqlitePath;
                // Missing sidecar files are skipped, so a database with no -wal or -shm file
                // counts only the main file, and if none of the files exists the result is 0. A
                // null path gives null.
                return path is null ? null : new[] { path, path + "-wal", path + "-shm" }
                    .Where(File.Exists).Sum(f => new FileInfo(f).Length);
            }
            // Any engine other than SQLite takes this Postgres query.
            return await db.ReadAsync(s => s.CountAsync("SELECT pg_database_size(current_database())"),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
        {
            // La misura non deve far fallire la raccolta: un campione senza
            // questa cifra è comunque un campione.
            return null;
        }
    }
}
