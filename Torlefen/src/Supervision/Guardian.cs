using Torlefen.Core;
using Torlefen.Trading;
using Microsoft.Extensions.Logging;

namespace Torlefen.Supervision;

/// The engine's bodyguard. It watches the heartbeat the engine reports and, when the engine goes
/// quiet, crashes or stalls while starting, stops it by force, brings positions and hard stops
/// into line with what the broker holds, restarts it, and tells the user what it did.
///
/// Thread-safety contract: `Stage` is read under the one lock this type owns, as are the
/// heartbeat state and the keys that the engine's callback can change at any time. Everything
/// else (`RoundAsync` and what it calls) is driven only from the one thread that called
/// `RunAsync` and must not be called concurrently with itself or with `RunAsync` itself.
public sealed partial class Guardian
{
    private readonly GuardPaths _paths;

    private readonly IClock _clock;

    private readonly GuardOptions _options;

    private readonly Func<EngineStart, IEngineProcess> _start;

    private readonly Func<GuardAccount, IReadOnlyList<GuardKeys>, IBrokerAccount?> _brokers;

    private readonly Func<string, IReadOnlyList<GuardKeys>, CancellationToken, Task> _alert;

    private readonly ILogger _logger;

    private readonly Lock _gate = new();

    private readonly List<DateTimeOffset> _forced = [];

    private IEngineProcess? _engine;

    private string _stage = "starting";

    private string? _step;

    private DateTimeOffset _lastBeat;

    private DateTimeOffset _stepSince;

    private bool _announced;

    // Guarded by _gate: bumped in StartEngine, checked in Receive. Each engine incarnation gets a
    // callback bound to the value it was launched under, so messages from a process that has
    // since been replaced do not land in this Guardian's heartbeat state.
    private int _generation;

    private IReadOnlyList<GuardKeys> _keys = [];

    private DateTimeOffset _lastRound;

    private DateTimeOffset? _downSince;

    private DateTimeOffset? _nextDownAlert;

    private DateTimeOffset? _restartAt;

    private int _crashes;

    private readonly List<GuardNote> _notes = [];

    public Guardian(
        GuardPaths paths,
        IClock clock,
        GuardOptions options,
        Func<EngineStart, IEngineProcess> start,
        Func<GuardAccount, IReadOnlyList<GuardKeys>, IBrokerAccount?> brokers,
        Func<string, IReadOnlyList<GuardKeys>, CancellationToken, Task> alert,
        ILogger logger)
    {
        _paths = paths;
        _clock = clock;
        _options = options;
        _start = start;
        _brokers = brokers;
        _alert = alert;
        _logger = logger;
    }

    /// The last stage the engine reported, or starting until it has reported one.
    public string Stage
    {
        get
        {
            lock (_gate)
            {
                return _stage;
            }
        }
    }

    /// How many times the engine has had to be stopped by force.
    public int Interventions { get; private set; }

    /// Whether an engine process this Guardian started is currently running: reads the state of
    /// its `Exited` task, so a process that exited on its own is already false here.
    public bool EngineAlive => _engine?.Exited is { } exited && !exited.IsCompleted;

    /// Everything this has done about stops, newest last: the same notes the panel shows.
    public IReadOnlyList<GuardNote> Notes
    {
        get
        {
            return [.. _notes];
        }
    }

    /// Starts the engine; `fault` is passed on to it for the drill.
    public void Start(bool fault = false) => StartEngine(fault);

    /// Hands the Guardian a message on behalf of the engine currently running.
    public void Receive(GuardMessage message)
    {
        // The public overload binds whatever generation is current when it is called.
        int generation;
        lock (_gate)
        {
            generation = _generation;
        }

        Receive(generation, message);
    }

    private void Receive(int generation, GuardMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var now = _clock.UtcNow;

        lock (_gate)
        {
            // Compared under the same lock that StartEngine bumps it under, so a stale message
            // cannot slip in between.
            if (generation != _generation)
            {
                return;
            }

            switch (message.Type)
            {
                case "beat":
                    {
                        // A heartbeat without a stage is a pulse: the engine can be busy inside one
                        // step for more than its window.
                        var stage = message.Stage ?? _stage;
                        // The step clock restarts only when the stage or the step changes. A start
                        // that keeps beating on the same step still ages toward StalledStart.
                        if (stage != _stage || message.Step != _step)
                        {
                            _stepSince = now;
                        }

                        _stage = stage;
                        _step = message.Step;
                        _lastBeat = now;

                        // A run that reaches running (or even just waiting) is a new one and forgets
                        // the old count, so a later, unrelated exit starts back at one pause rather
                        // than inheriting how many there had been before.
                        if (stage is "running" or "waiting")
                        {
                            _downSince = null;
                            _nextDownAlert = null;
                            _crashes = 0;
                        }

                        break;
                    }

                case "keys":
                    // A null key list clears the keys that were held.
                    _keys = message.Keys ?? [];

                    // Every key value is registered so it is hidden wherever text is redacted.
                    foreach (var unlocked in _keys.SelectMany(keys => keys.Values))
                    {
                        Redactor.Register(unlocked);
                    }

                    break;

                case "stopping":
                    // A declared stop: no pause, no intervention.
                    _announced = true;
                    LogAnnounced(_logger, message.Reason ?? "-");
                    break;
            }
        }
    }

    /// Runs until `shutdown` is cancelled: checks the engine once a round, intervenes when it has
    /// gone quiet, restarts it when due, and stops it - gracefully, with a time limit, then by
    /// force - when it is being ended.
    public async Task<int> RunAsync(CancellationToken shutdown)
    {
        // Start may already have launched the engine, or a crash pause may be pending. In either
        // case the loop takes over without launching again.
        if (_engine is null && _restartAt is null)
        {
            StartEngine();
        }

        while (true)
        {
            var exited = _engine?.Exited ?? Task.FromResult(0);
            // Cancelling the delay throws here. The exception is swallowed, and the check below
            // decides whether to stop.
            try
            {
                var sleep = Task.Delay(_options.Poll, shutdown);
                // With no engine, only the poll or shutdown ends the wait, because the infinite
                // delay completes only on cancellation. With an engine, its exit wakes the loop
                // before the poll ends.
                await Task.WhenAny(sleep, _engine is null ? Task.Delay(Timeout.Infinite, shutdown) : exited).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            if (shutdown.IsCancellationRequested)
            {
                return await StopAsync().ConfigureAwait(false);
            }

            var code = await RoundAsync(shutdown).ConfigureAwait(false);
            if (code is not null)
            {
                return code.Value;
            }
        }
    }

    /// One pass over what the engine process says about itself: returns the engine's exit code
    /// when it ended after announcing its stop, otherwise null.
    public async Task<int?> RoundAsync(CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;

        // Time that passed without the Guardian running - the machine slept, or something stopped
        // the process for a long time - is not the engine going quiet on its own, so the counters
        // start over and nobody is paged for it.
        if (_lastRound != default && now - _lastRound > _options.ClockJump)
        {
            lock (_gate)
            {
                _lastBeat = now;
                _stepSince = now;
            }
        }

        _lastRound = now;

        if (_engine is null)
        {
            // Waiting out the pause after a crash: the restart happens once it is due.
            if (_restartAt is { } due && now >= due)
            {
                _restartAt = null;
                StartEngine();
            }

            await DownAlertAsync(now, cancellationToken).ConfigureAwait(false);
            return null;
        }

        if (_engine.Exited.IsCompleted)
        {
            // Already completed, so this only reads the exit code.
            var code = await _engine.Exited.ConfigureAwait(false);

            // An announced stop ends the run with the engine's own code.
            bool announced;
            lock (_gate)
            {
                announced = _announced;
            }

            // Set by a stopping message or by StopAsync. It is cleared on every StartEngine.
            if (announced)
            {
                LogEnded(_logger, code);
                return code;
            }

            // A crash with no warning is an intervention even when the engine gave up rather than
            // hanging.
            await InterveneAsync("crash", cancellationToken).ConfigureAwait(false);
            return null;
        }

        string stage;
        string? step;
        DateTimeOffset heartbeat;
        DateTimeOffset since;
        lock (_gate)
        {
            stage = _stage;
            step = _step;
            heartbeat = _lastBeat;
            since = _stepSince;
        }

        // Silence is judged only while running, and a stall only while starting. In any other
        // stage neither check fires.
        if (stage == "running" && now - heartbeat > _options.Silence)
        {
            await InterveneAsync("silence", cancellationToken).ConfigureAwait(false);
        }
        else if (stage == "starting" && now - since > _options.StalledStart)
        {
            // Stuck in one step of its start for too long.
            await InterveneAsync("stalled", cancellationToken, step).ConfigureAwait(false);
        }

        await DownAlertAsync(now, cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// Ends the engine on the way out: asks it to stop, waits the graceful window, and kills it
    /// when it has not ended by then.
    public async Task<int> StopAsync()
    {
        // Whatever is about to happen reaches the panel as a stop rather than as a gap to interpret.
        lock (_gate)
        {
            // Set before the stop request, so a round that sees the exit treats it as announced.
            _announced = true;
        }

        var engine = _engine;
        if (engine is null)
        {
            // Nothing to stop, for example during a crash pause.
            return 0;
        }

        try
        {
            // The request gets five seconds at most. The graceful window below still applies
            // afterwards.
            using var asking = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await engine.RequestStopAsync(asking.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // It vanished between the beat and this write: the graceful window below is what
            // settles that.
        }

        // The graceful window is not tied to any token, so it always runs its full length unless
        // the engine exits first.
        if (await Task.WhenAny(engine.Exited, Task.Delay(_options.GracefulStop)).ConfigureAwait(false) != engine.Exited)
        {
            LogKilledAtStop(_logger);
            engine.Kill();
        }

        // After Kill this waits without a limit.
        return await engine.Exited.ConfigureAwait(false);
    }

    private void StartEngine(bool fault = false)
    {
        // In InterveneAsync the engine was already disposed and set to null, so this matters only
        // when StartEngine replaces a live engine.
        _engine?.Dispose();

        // The handler captures this incarnation's number: once the engine is replaced, messages
        // from the old process no longer match _generation and are dropped in Receive.
        var now = _clock.UtcNow;
        int generation;
        lock (_gate)
        {
            // The number is bumped before the process is launched. The new callback therefore
            // matches from its first message, and the old one stops matching at once.
            generation = ++_generation;
            _stage = "starting";
            _step = null;
            _lastBeat = now;
            _stepSince = now;
            _announced = false;
        }

        // Starting counts as a round, so the clock-jump check measures from the launch.
        _lastRound = now;
        _engine = _start(new EngineStart(fault, message => Receive(generation, message)));
        LogStarted(_logger, fault);
    }

    /// Stops a quiet or hung process by force, brings it into line with what the broker holds,
    /// gives the panel a note (and an alert when there is one), and restarts it. `step` rides
    /// along for a stalled start: it is the only thing that says where the wait was.
    private async Task InterveneAsync(string reason, CancellationToken cancellationToken, string? step = null)
    {
        // Called only from RoundAsync after _engine was found set.
        var engine = _engine!;
        var when = _clock.UtcNow;
        Interventions++;
        LogIntervention(_logger, reason);

        // The wait uses CancellationToken.None so that shutdown cannot cut it short half-way.
        // After the timeout, the repair and restart go ahead even if the process is still alive.
        engine.Kill();
        try
        {
            await engine.Exited.WaitAsync(TimeSpan.FromSeconds(30), CancellationToken.None).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            LogStillAlive(_logger);
        }

        engine.Dispose();
        // With _engine null, RoundAsync takes the waiting branch until StartEngine runs again.
        _engine = null;

        var lines = new List<string>
        {
            this.Opening(reason, step),
        };

        List<PlacedStop> placed = [];

        IReadOnlyList<GuardKeys> keys;
        lock (_gate)
        {
            keys = _keys;
        }

        var state = GuardFiles.ReadState(_paths);
        // Without a state file no account is repaired. The note then carries just the opening and
        // this line.
        if (state is null)
        {
            lines.Add("Non ho trovato il file di stato del motore: posizioni e stop li rimette in ordine il motore alla ripartenza.");
        }
        else
        {
            // Only accounts with positions or orders need a look.
            foreach (var account in state.Accounts.Where(a => a.Positions.Count > 0 || a.Orders.Count > 0))
            {
                lines.AddRange(await this.RepairAsync(state, account, keys, placed, cancellationToken).ConfigureAwait(false));
            }
        }

        // Sliding window of forced restarts. Entries at least ForcedWindow old are dropped before
        // this one is added. With a one-hour window and a limit of 3, restarts at 0:00, 0:20 and
        // 0:50 give up. A fourth at 1:10 drops 0:00 but still counts three.
        _forced.RemoveAll(t => when - t >= _options.ForcedWindow);
        _forced.Add(when);
        var gaveUp = _forced.Count >= _options.ForcedLimit;
        if (gaveUp)
        {
            // Written before the note is built so that StopFileCreated reflects the attempt. A
            // write failure is only logged.
            this.WriteStopFile(when);
            lines.Add("È il terzo riavvio forzato in un'ora: il motore riparte in \"Ferma tutto\". Per ripartire togli il file STOP e conferma dall'interfaccia.");
        }

        var note = new GuardNote(when, reason, lines, placed)
        {
            StopFileCreated = gaveUp,
        };

        // A note that cannot be written is still kept in memory and sent as an alert.
        try
        {
            GuardFiles.WriteNote(_paths, note);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogNoteFailed(_logger, exception);
        }

        _notes.Add(note);

        await this.AlertAsync(string.Join(Environment.NewLine, lines), cancellationToken).ConfigureAwait(false);

        // ??= keeps the time of the first intervention across later ones. Downtime is counted from
        // there until a running or waiting beat clears both fields.
        _downSince ??= when;
        _nextDownAlert ??= when + _options.DownAlertEvery;

        var wait = TimeSpan.Zero;
        if (reason == "crash")
        {
            _crashes++;
            // _crashes counts from one, so the first crash takes the first pause. Math.Min clamps
            // it, so every crash past the end of the list reuses the last pause. With pauses [0s,
            // 30s, 5m], the fourth crash waits 5m. CrashPauses must hold at least one entry, or
            // the index is -1.
            wait = _options.CrashPauses[Math.Min(_crashes, _options.CrashPauses.Count) - 1];
        }

        // Silence and stalled never set a pause, so they restart at once, as does a crash whose
        // pause is zero. Otherwise RoundAsync restarts the engine once _restartAt is due.
        if (wait <= TimeSpan.Zero)
        {
            StartEngine();
        }
        else
        {
            _restartAt = when + wait;
        }
    }

    /// Brings one account's positions and stops into line with what the broker holds; the
    /// internal simulator and accounts that cannot be reached are left to the engine's restart.
    private async Task<List<string>> RepairAsync(GuardState state, GuardAccount account, IReadOnlyList<GuardKeys> keys, List<PlacedStop> placed, CancellationToken cancellationToken)
    {
        if (account.Environment == "simulation")
        {
            return ["" + account.Name + " è il simulatore interno: posizioni e stop li rimette in ordine il motore alla ripartenza."];
        }

        IBrokerAccount? broker;
        try
        {
            // Any factory failure except cancellation becomes a line in the note. Cancellation
            // propagates out of InterveneAsync, and the restart below does not run.
            broker = _brokers(account, keys);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The message is redacted because it may quote key values registered in Receive.
            return ["" + account.Name + ": non riesco a collegarmi al conto (" + Redactor.Redact(exception.Message) + "): ci pensa il motore alla ripartenza."];
        }

        if (broker is null)
        {
            return ["" + account.Name + ": non ho le chiavi del conto, quindi non posso intervenire: ci pensa il motore alla ripartenza."];
        }

        try
        {
            var outcome = await GuardRepair.RunAsync(state, account, broker, _clock, cancellationToken).ConfigureAwait(false);
            // Stops are collected across accounts into the note's one list.
            placed.AddRange(outcome.Placed);
            return [.. outcome.Lines];
        }
        catch (BrokerException exception)
        {
            return ["" + account.Name + ": non raggiungo il conto (" + Redactor.Redact(exception.Message) + "): ci pensa il motore alla ripartenza."];
        }
        finally
        {
            (broker as IDisposable)?.Dispose();
        }
    }

    /// Says the engine is still down, no more often than the next window - the alert the user gets
    /// while the restart itself is not happening, rather than only once per intervention.
    private async Task DownAlertAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Nothing is sent until an intervention has set both fields.
        if (_downSince is not { } downSince || _nextDownAlert is not { } next || now < next)
        {
            return;
        }

        // The next window is counted from the previous due time rather than from now, so the
        // cadence stays fixed.
        _nextDownAlert = next + _options.DownAlertEvery;

        await this.AlertAsync("Il motore non riparte da " + DiaryText.Duration(now - downSince) + ". Le posizioni hanno gli stop che ho rimesso io; quelli giornalieri sulle frazioni di azione scadono a fine seduta e senza il motore nessuno li rimette domani.", cancellationToken).ConfigureAwait(false);
    }

    /// Sends the alert with the keys the engine has handed over; a failure is logged, not thrown.
    private async Task AlertAsync(string text, CancellationToken cancellationToken)
    {
        IReadOnlyList<GuardKeys> keys;
        lock (_gate)
        {
            keys = _keys;
        }

        try
        {
            await _alert(text, keys, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogAlertFailed(_logger, exception);
        }
    }

    /// Creates the STOP file in the data area after too many forced restarts.
    private void WriteStopFile(DateTimeOffset now)
    {
        try
        {
            Directory.CreateDirectory(_paths.DataRoot);
            // The data folder is created first so the write does not fail on a missing folder.
            File.WriteAllText(
                _paths.StopFile,
                $"Creato dalla guardia il {now:yyyy-MM-dd HH:mm} UTC: terzo riavvio forzato in un'ora.{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogNoteFailed(_logger, exception);
        }
    }

    /// What the change sheet says first: what the Guardian found and what it did about it.
    private string Opening(string reason, string? step) => reason switch
    {
        "silence" => "La guardia è intervenuta: il motore non dava segni di vita da " + DiaryText.Duration(_options.Silence) + ". L'ho fermato, ho controllato i conti e l'ho riavviato.",
        "stalled" => "La guardia è intervenuta: l'avvio del motore era fermo da " + DiaryText.Duration(_options.StalledStart) + (step is null ? "" : " al passo \"" + step + "\"") + ". L'ho fermato, ho controllato i conti e l'ho riavviato.",
        _ => "La guardia è intervenuta: il motore si è chiuso senza avvisare. Ho controllato i conti e l'ho riavviato.",
    };

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine started (drill fault: {Fault})")]
    private static partial void LogStarted(ILogger logger, bool fault);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Guard intervention: {Reason}")]
    private static partial void LogIntervention(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine announced its stop: {Reason}")]
    private static partial void LogAnnounced(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine ended with code {Code}")]
    private static partial void LogEnded(ILogger logger, int code);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Engine did not stop in time: ended")]
    private static partial void LogKilledAtStop(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Engine still alive after being ended")]
    private static partial void LogStillAlive(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Guard note or STOP file not written")]
    private static partial void LogNoteFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Guard alert not sent")]
    private static partial void LogAlertFailed(ILogger logger, Exception exception);
}
