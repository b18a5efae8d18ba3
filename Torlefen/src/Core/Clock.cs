/*
 * Two IClock implementations. SystemClock reads the real UTC time and waits by sleeping one minute
 * at most per step, checking the time again after each step. ManualClock keeps a time that moves
 * only through Set or Advance. Each wait on it is stored as a due time with a completion source,
 * and a Set that reaches the due time completes it. One lock guards both the current time and the
 * waiter list, and completions run after the lock is released.
 */
namespace Torlefen.Core;

/// <summary>
/// Real time.
/// </summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public async Task WaitUntilAsync(DateTimeOffset dueUtc, CancellationToken cancellationToken)
    {
        // Poll in bounded steps rather than one long Task.Delay, so a suspended or
        // system-slept process catches up when it resumes instead of firing hours late.
        while (true)
        {
            var remaining = dueUtc - UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }
            // With 90 minutes left, this waits one minute and checks again. With 20 seconds left,
            // it waits exactly 20 seconds.
            var step = remaining < TimeSpan.FromMinutes(1) ? remaining : TimeSpan.FromMinutes(1);
            // A cancelled token makes Task.Delay throw TaskCanceledException, which ends the loop.
            await Task.Delay(step, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Deterministic, hand-advanced clock for tests and recovery simulation.
/// </summary>
public sealed class ManualClock : IClock
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Each entry stays here until Set reaches its due time or its token is cancelled.
    /// </summary>
    private readonly List<(DateTimeOffset Due, TaskCompletionSource Done)> _waiters = [];
    private DateTimeOffset _now;

    public ManualClock(DateTimeOffset start)
    {
        _now = start.ToUniversalTime();
    }

    public DateTimeOffset UtcNow
    {
        get { lock (_gate) return _now; }
    }

    public void Set(DateTimeOffset value)
    {
        List<TaskCompletionSource> due;
        lock (_gate)
        {
            _now = value.ToUniversalTime();
            // Moving the clock backwards completes nothing, because only entries due at or before
            // the new time are taken.
            due = _waiters.Where(w => w.Due <= _now).Select(w => w.Done).ToList();
            _waiters.RemoveAll(w => w.Due <= _now);
        }
        // Completion happens after the lock is released, so continuations never run while Set
        // holds it.
        foreach (var done in due)
        {
            done.TrySetResult();
        }
    }

    /// <summary>
    /// A negative span moves the clock back.
    /// </summary>
    public void Advance(TimeSpan by) => Set(UtcNow + by);

    /// <summary>Pending waits awaiting <see cref="Set"/>/<see cref="Advance"/>.</summary>
    public int Waiting { get { lock (_gate) return _waiters.Count; } }

    public Task WaitUntilAsync(DateTimeOffset dueUtc, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside Set's
        // completion loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // A due time that has already passed returns a finished task and registers nothing.
            if (dueUtc <= _now)
            {
                return Task.CompletedTask;
            }
            _waiters.Add((dueUtc, done));
        }
        // If the task has already completed, TrySetCanceled does nothing. If the token is already
        // cancelled, this callback runs at once.
        cancellationToken.Register(() =>
        {
            lock (_gate)
            {
                _waiters.RemoveAll(w => w.Done == done);
            }
            done.TrySetCanceled(cancellationToken);
        });
        return done.Task;
    }
}
