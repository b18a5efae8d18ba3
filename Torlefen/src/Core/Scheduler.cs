using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Torlefen.Core;

/// <summary>La prossima esecuzione di un lavoro, per la dashboard.</summary>
/// <param name="DueUtc">Instante (UTC) di scadenza prevista per l'esecuzione.</param>
public sealed record UpcomingRun(
    string Name,
    string? Description,
    DateTimeOffset DueUtc)
{
    /// <summary><c>true</c> per le riprogrammazioni della sessione, distinte dalla pulsazione.</summary>
    public bool IsMove { get; init; }

    /// <summary><c>true</c> per i lavori a frequenza fissa.</summary>
    public bool Periodic { get; init; }
}

/// <summary>
/// Scheduler singolo (Specifica 01 M1): il loop vive in foreground nel
/// processo e scandisce i lavori in modo cooperativo (Tech Deep-Dive 02).
/// Se un ciclo si protrae oltre la scadenza successiva, le esecuzioni
/// vengono coalizzate in una sola invece di essere accumulate. Il loop
/// dorme fino alla prossima scadenza, al più un minuto, o fino alla
/// registrazione di un nuovo lavoro.
/// </summary>
public sealed partial class Scheduler
{
    private readonly IClock _clock;
    private readonly EventBus _bus;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (ScheduledJob Job, DateTimeOffset? Next)> _jobs =
        new(StringComparer.Ordinal);

    // lavori recuperati con il precedente orario dovuto: eseguiti dal loop,
    // così una sessione che attende un turno non blocca la scadenza successiva
    private readonly Dictionary<string, DateTimeOffset> _recovering = new(StringComparer.Ordinal);

    // esecuzioni saltate alla registrazione (troppo in ritardo), attendono di
    // essere pubblicate dal loop (Specifica 04 RF-14)
    private readonly List<JobRun> _missed = [];

    // segnalata a ogni Add: il loop non attende la scadenza successiva per vedere un lavoro nuovo
    private TaskCompletionSource _changed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Istante dell'ultima scansione completata (per il probe, Specifica 01 NFR-04).</summary>
    public DateTimeOffset? LastBeatUtc { get; private set; }

    public Scheduler(IClock clock, EventBus bus, ILogger<Scheduler>? logger = null)
    {
        _clock = clock;
        _bus = bus;
        _logger = logger ?? NullLogger<Scheduler>.Instance;
    }

    /// <summary>Registra un lavoro nominale (pianificato a orario).</summary>
    public void Add(ScheduledJob job) => Add(job, lastDue: null);

    /// <summary>
    /// Registra un lavoro, ripristinando il suo stato da <paramref name="lastDue"/>
    /// fornito dal repository degli stati (Specifica 01 RF-04).
    /// </summary>
    public void Add(ScheduledJob job, DateTimeOffset? lastDue)
    {
        ArgumentNullException.ThrowIfNull(job);

        // One reading of now serves both the catch-up decision and the next slot, so the two
        // agree.
        var now = _clock.UtcNow;

        // L'orario dovuto va determinato FUORI dalla finestra d'esclusione del
        // gate: il calcolo delle scadenze non tocca lo stato condiviso e non
        // deve allungarla.
        DateTimeOffset? missed = job.CatchUpWithin is not null && lastDue is { } last
            ? LastMissed(job.Schedule, last, now)
            : null;

        using (_gate.EnterScope())
        {
            // Catch-up only when the missed slot is at most CatchUpWithin old. With due 09:00, now
            // 09:20 and a 30-minute window, the job runs at once. At 09:45 it is skipped and
            // reported instead.
            if (missed is { } due && now - due is { } age && age <= job.CatchUpWithin)
            {
                // in ritardo ma recuperabile: mentre il gate è ancora tenuto,
                // così il loop non può vedere l'inserimento a metà.
                _jobs[job.Name] = (job, now);
                // Next is set to now so the loop picks the job up on its next pass. The original
                // due time is kept here so the run is reported against that slot, not against now.
                _recovering[job.Name] = due;
            }
            else
            {
                _jobs[job.Name] = (job, job.Schedule.NextAfter(now));
                if (missed is { } skipped)
                {
                    // troppo in ritardo: non si esegue, ma si registra con una
                    // riga propria, visibile al posto di un silenzio (RF-14).
                    _missed.Add(new JobRun(job.Name, skipped, now, now, JobOutcome.Skipped,
                        "Saltato al riavvio: oltre l'orario utile.")
                    { Missed = true, Description = job.Description });
                }
            }
            _changed.TrySetResult();
        }
    }

    /// <summary>
    /// L'esecuzione dovuta non avuta mentre il servizio era fermo (Specifica 01 RF-04).
    /// <para>
    /// Avanza da <paramref name="last"/> lungo lo schedule fino a
    /// <paramref name="now"/> e restituisce l'ultima scadenza incontrata.
    /// Il tetto di passi limita il costo per uno schedule fitto rimasto
    /// fermo a lungo.
    /// </para>
    /// </summary>
    private static DateTimeOffset? LastMissed(Schedule schedule, DateTimeOffset last, DateTimeOffset now)
    {
        const int guard = 100_000;

        DateTimeOffset? missed = null;
        var cursor = schedule.NextAfter(last);
        // Stops at the first slot after now, when the schedule has no further slot, or after the
        // step cap. If the cap is hit, the result is the last slot reached, which can be earlier
        // than the true last miss.
        for (var i = 0; i < guard && cursor is { } c && c <= now; i++)
        {
            missed = c;
            cursor = schedule.NextAfter(c);
        }
        return missed;
    }

    /// <summary>Prossime esecuzioni dei lavori, dalla più vicina.</summary>
    public IReadOnlyList<UpcomingRun> Upcoming(int count = 10)
    {
        using (_gate.EnterScope())
        {
            return _jobs.Values
                .Where(j => j.Next is not null)
                .OrderBy(j => j.Next)
                .Take(count)
                .Select(j => new UpcomingRun(j.Job.Name, j.Job.Description, j.Next!.Value)
                {
                    IsMove = j.Job.IsMove,
                    Periodic = j.Job.Schedule is IntervalSchedule
                })
                .ToList();
        }
    }

    /// <summary>
    /// Scheduler singolo (Specifica 01 M1): il loop si risveglia alla prossima
    /// scadenza, al più dopo un minuto, o alla registrazione di un lavoro.
    /// Se un ciclo si protrae oltre la scadenza successiva, le esecuzioni
    /// vengono coalizzate in una sola.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Set before sleeping and running. A job that hangs inside RunDueAsync stops this
            // value from advancing.
            LastBeatUtc = _clock.UtcNow;

            // il prossimo evento pianificato, come risveglio del sonno
            DateTimeOffset? next;
            Task changed;
            using (_gate.EnterScope())
            {
                next = _jobs.Values
                    .Where(j => j.Next is not null)
                    .Min(j => j.Next);
                // The signal is read under the same lock as next. An Add made after this snapshot
                // completes this very task, so the wait below cannot miss it.
                changed = _changed.Task;
            }

            // Caps the sleep at one minute. When nothing is scheduled, next is null and the
            // one-minute wake applies. A slot already past gives an immediate wake.
            var wake = next is { } n && n < _clock.UtcNow.AddMinutes(1)
                ? n
                : _clock.UtcNow.AddMinutes(1);

            // Si attende la prossima scadenza o l'arrivo di lavori nuovi;
            // mentre si attende, un nuovo lavoro segnala il proprio istante.
            var sleepCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                var sleep = _clock.WaitUntilAsync(wake, sleepCts.Token);
                await Task.WhenAny(sleep, changed).ConfigureAwait(false);

                // Cancels the clock wait when the signal won, so it does not stay pending.
                // Awaiting it then observes that internal cancellation, while the caller's
                // cancellation still propagates.
                await sleepCts.CancelAsync().ConfigureAwait(false); // interrompi la parte in attesa

                try
                {
                    await sleep.ConfigureAwait(false);              // svuota l'esito annullato
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // annullamento interno al ciclo, non del chiamante
                }
            }
            finally
            {
                sleepCts.Dispose();
            }

            cancellationToken.ThrowIfCancellationRequested();

            // segnale consumato: se ne prepara uno nuovo per le aggiunte successive
            using (_gate.EnterScope())
            {
                // Replaced only once completed, so an Add that has not yet fired keeps its pending
                // signal. An Add that lands after the wait is still seen, because RunDueAsync
                // reads the jobs afterwards.
                if (_changed.Task.IsCompleted)
                {
                    _changed = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            await RunDueAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Esegue le scadenze già dovute. Gli orari sono spostati in avanti
    /// PRIMA di eseguire: le scadenze perse durante l'esecuzione (stesso
    /// metodo invocato esplicitamente, tick coalizzati) non vengono
    /// recuperate in rafala.
    /// </summary>
    public async Task RunDueAsync(CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;

        List<(ScheduledJob Job, DateTimeOffset Due)> due;
        List<JobRun> missed;
        using (_gate.EnterScope())
        {
            // le scadenze saltate al registro (Add) sono pubblicate qui:
            // entrano nello stesso canale delle altre esecuzioni, così la
            // dashboard non distingue dove sono state individuate.
            missed = [.. _missed];
            _missed.Clear();

            // A schedule that had no slot when it was added (a market calendar still empty on a
            // first start) is asked again on each pass, so it starts once the calendar is filled.
            foreach (var (name, entry) in _jobs.Where(j => j.Value.Next is null).ToList())
                _jobs[name] = (entry.Job, entry.Job.Schedule.NextAfter(now));

            due = _jobs.Values
                .Where(j => j.Next is not null && j.Next <= now)
                .Select(j => (j.Job, Due: j.Next!.Value))
                .OrderBy(j => j.Due)
                .ToList();

            foreach (var (job, _) in due)
            {
                // Next is advanced from now, not from the old due time. Several slots that passed
                // during a long sleep or run therefore collapse into one run, and the next run is
                // the first slot after now.
                _jobs[job.Name] = (job, job.Schedule.NextAfter(now));
            }
        }

        // Skipped-at-registration rows are published before this batch's runs.
        foreach (var run in missed)
        {
            _bus.Publish(run);
        }

        foreach (var (job, dueAt) in due)
        {
            var started = _clock.UtcNow;

            // un lavoro recuperato al riavvio riporta il proprio orario dovuto
            // originale; il gate è tenuto solo per la lettura, non durante
            // l'esecuzione (Tech Deep-Dive 02).
            DateTimeOffset? recoveredDue;
            using (_gate.EnterScope())
            {
                // Removing the entry means only the first run after recovery is marked Missed.
                recoveredDue = _recovering.Remove(job.Name, out var d) ? d : null;
            }

            // Recovered jobs bypass the MaxLateness check below. Their lateness was already judged
            // against CatchUpWithin when they were added.
            if (recoveredDue is { } recovered)
            {
                await RecoverAsync(job, recovered, started, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Lateness is measured from when this job starts, not from when the batch started. A
            // slow job earlier in the same batch can push a later one past MaxLateness.
            if (started - dueAt > job.MaxLateness)
            {
                LogSkipped(_logger, job.Name, dueAt);
                _bus.Publish(new JobRun(job.Name, dueAt, started, started,
                    JobOutcome.Skipped, "Orario superato di troppo: il lavoro non è stato eseguito."));
                continue;
            }

            // Only cancellation by the caller escapes. That aborts the rest of the batch, and
            // those jobs are not retried because their Next was already advanced. Any other
            // exception, including a cancellation not caused by the caller's token, is reported as
            // Failed.
            try
            {
                await job.Run(cancellationToken).ConfigureAwait(false);
                _bus.Publish(new JobRun(
                    job.Name, dueAt, started, _clock.UtcNow, JobOutcome.Completed, null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       || !cancellationToken.IsCancellationRequested)
            {
                LogFailed(_logger, ex, job.Name);
                _bus.Publish(new JobRun(
                    job.Name, dueAt, started, _clock.UtcNow, JobOutcome.Failed, ex.Message));
            }
        }
    }

    /// <summary>Esecuzione di un lavoro recuperato, segnalata come tale.</summary>
    private async Task RecoverAsync(
        ScheduledJob job, DateTimeOffset dueAt, DateTimeOffset started, CancellationToken cancellationToken)
    {
        try
        {
            await job.Run(cancellationToken).ConfigureAwait(false);
            _bus.Publish(new JobRun(job.Name, dueAt, started, _clock.UtcNow, JobOutcome.Completed, null)
            { Missed = true, Description = job.Description });
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   || !cancellationToken.IsCancellationRequested)
        {
            LogFailed(_logger, ex, job.Name);
            _bus.Publish(new JobRun(job.Name, dueAt, started, _clock.UtcNow, JobOutcome.Failed, ex.Message)
            { Missed = true, Description = job.Description });
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Job {Job} skipped: it was due at {Due} and is too late to run")]
    private static partial void LogSkipped(ILogger logger, string job, DateTimeOffset due);

    [LoggerMessage(Level = LogLevel.Error, Message = "Job {Job} failed")]
    private static partial void LogFailed(ILogger logger, Exception exception, string job);
}
