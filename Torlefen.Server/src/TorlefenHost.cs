using Torlefen.Access;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Demo;
using Torlefen.Diagnostics;
using Torlefen.Platform;
using Torlefen.Supervision;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>
/// The background engine. It brings the installation up one step at a time - data folders,
/// configuration, first run, database, schema, identity, owner, services and jobs - and says in
/// <see cref="Status"/> where it stopped and why. A step that can clear on its own (a
/// configuration fixed on the desktop, a database coming back) is retried; the others wait for
/// <see cref="Wake"/>. Once Ready it keeps checking the database and goes back to waiting for it
/// when it is lost.
/// </summary>
internal sealed partial class TorlefenHost : BackgroundService
{
    private readonly ServerOptions _options;
    private readonly IReadOnlyDictionary<string, string?> _environment;
    private readonly EventBus _bus;
    private readonly ILogger<TorlefenHost> _logger;
    private readonly ServerOverrides? _overrides;
    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private readonly Lock _gate = new();
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _engine;
    private Task _scheduling = Task.CompletedTask;
    private Task _marketScheduling = Task.CompletedTask;
    private DateTimeOffset? _beaten;
    private Task _journaling = Task.CompletedTask;
    private Task _sending = Task.CompletedTask;
    private Task _researching = Task.CompletedTask;
    private Task _collecting = Task.CompletedTask;
    private Task _streaming = Task.CompletedTask;
    private Task _chatting = Task.CompletedTask;
    private TradingService? _trading;

    public TorlefenHost(ServerOptions options, StartupConfig config, IReadOnlyDictionary<string, string?> environment,
        IClock clock, EventBus bus, ILogger<TorlefenHost> logger, ServerOverrides? overrides)
    {
        _options = options;
        _environment = environment;
        _bus = bus;
        _logger = logger;
        _overrides = overrides;
        Config = config;
        Clock = clock;
        Status = new HostStatus(HostMode.Starting, null, null, clock.UtcNow, 0);
    }

    /// <summary>The guard that started this engine, when one did.</summary>
    public GuardLink? Guard { get; init; }

    public HostStatus Status { get; private set; }

    /// <summary>The running services; null until Ready.</summary>
    public AppServices? Services { get; private set; }

    /// <summary>The configuration in force, read again after the first run or a fix.</summary>
    public StartupConfig Config { get; private set; }

    public IClock Clock { get; }

    public bool IsDemo => _options.Demo;

    /// <summary>When the scheduler last looked at its jobs.</summary>
    public DateTimeOffset? LastCheckUtc => Services?.Scheduler.LastBeatUtc;

    public bool SchedulerRunning => Services is not null && !_scheduling.IsCompleted;

    /// <summary>The open database, also while the identity choices need it and no service runs.</summary>
    public Database? Database { get; private set; }

    /// <summary>The owner's password from the first-run wizard, until the owner is created with it.</summary>
    public string? PendingPassword { get; set; }

    private TimeSpan CheckInterval => _overrides?.DatabaseCheckInterval ?? TimeSpan.FromSeconds(5);

    /// <summary>Runs the start sequence again now rather than at the next check.</summary>
    public void Wake()
    {
        lock (_gate) _wake.TrySetResult();
    }

    /// <summary>Completes once the host is in <paramref name="mode"/>; throws <see cref="OperationCanceledException"/> after <paramref name="timeout"/>.</summary>
    public async Task WaitForAsync(HostMode mode, TimeSpan timeout)
    {
        using var changes = _bus.Subscribe<HostChanged>();
        if (Status.Mode == mode) return;
        using var deadline = new CancellationTokenSource(timeout);
        await foreach (var change in changes.ReadAllAsync(deadline.Token).ConfigureAwait(false))
            if (change.Mode == mode) return;
        throw new OperationCanceledException(deadline.Token);
    }

    /// <summary>Keeps the start sequence and every other holder out until the handle is disposed.</summary>
    public async Task<IDisposable> ExclusiveAsync(CancellationToken cancellationToken)
    {
        await _exclusive.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Exclusive(_exclusive);
    }

    /// <summary>
    /// After an identity choice: lets the database go and starts again from the beginning. Called
    /// while the caller holds <see cref="ExclusiveAsync"/>, so the new start waits for its release.
    /// </summary>
    public async Task ResetAsync()
    {
        await StopEngineAsync().ConfigureAwait(false);
        await CloseDatabaseAsync().ConfigureAwait(false);
        SetStatus(HostMode.Starting, null);
        Wake();
    }

    /// <summary>Stops the services and starts them again, for keys that changed.</summary>
    public async Task RestartServicesAsync(CancellationToken cancellationToken)
    {
        using (await ExclusiveAsync(cancellationToken).ConfigureAwait(false))
        {
            await StopEngineAsync().ConfigureAwait(false);
            SetStatus(HostMode.Starting, null);
        }
        Wake();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ExceptionCounter.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Task wake;
                lock (_gate)
                {
                    if (_wake.Task.IsCompleted) _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    wake = _wake.Task;
                }
                try
                {
                    if (Status.Mode == HostMode.Ready)
                        await CheckDatabaseAsync(stoppingToken).ConfigureAwait(false);
                    else
                        using (await ExclusiveAsync(stoppingToken).ConfigureAwait(false))
                            await StartAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // A start that fails halfway leaves nothing running and is tried again.
                    LogStartFailed(_logger, ex);
                    await StopEngineAsync().ConfigureAwait(false);
                    await CloseDatabaseAsync().ConfigureAwait(false);
                    SetStatus(HostMode.DatabaseUnavailable, Redactor.Redact(ex.Message), attempt: true);
                }
                await Beat().ConfigureAwait(false);
                // The modes that clear on their own are tried again after a while; the others wait
                // for a wake.
                var retries = Status.Mode is HostMode.Ready or HostMode.DatabaseUnavailable
                    || (Status.Mode == HostMode.ConfigProblem && Config.Platform == PlatformKind.Desktop);
                if (retries)
                    await Task.WhenAny(wake, Task.Delay(CheckInterval, stoppingToken)).ConfigureAwait(false);
                else
                    await wake.WaitAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            await StopEngineAsync().ConfigureAwait(false);
            await CloseDatabaseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>One pass of the start sequence, as far as it gets.</summary>
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        // A retry keeps the mode it retries, so the page and its counts stay put.
        if (Status.Mode is not (HostMode.DatabaseUnavailable or HostMode.ConfigProblem)) SetStatus(HostMode.Starting, null);
        await Beat("configurazione").ConfigureAwait(false);

        // On the desktop the file is read again, so a fix or the wizard's write counts at once.
        if (!IsDemo && Config.Platform == PlatformKind.Desktop && !Config.IsComplete)
        {
            Config = _options.LoadConfig(_environment);
            Redactor.Register(Config.Db?.Password);
        }
        Config.Data.Ensure();
        if (Config.Problems.Count > 0)
        {
            SetStatus(HostMode.ConfigProblem, null);
            return;
        }
        if (Config.NeedsFirstRun || Config.Db is not { } settings)
        {
            SetStatus(HostMode.FirstRun, null);
            return;
        }

        await Beat("database").ConfigureAwait(false);
        try
        {
            Database ??= Database.Open(settings);
            await Database.PingAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            LogDatabaseUnavailable(_logger, ex);
            await CloseDatabaseAsync().ConfigureAwait(false);
            SetStatus(HostMode.DatabaseUnavailable, Redactor.Redact(ex.Message), attempt: true);
            return;
        }
        var db = Database;

        await Beat("schema").ConfigureAwait(false);
        var backups = new Backups(Config.Data, Clock);
        SchemaStatus schema;
        try
        {
            schema = await Migrations.StatusAsync(db, cancellationToken).ConfigureAwait(false);
        }
        catch (SchemaException ex)
        {
            SetStatus(HostMode.SchemaProblem, ex.Message);
            return;
        }
        // A database that already holds a schema is saved before it changes.
        await Migrations.MigrateAsync(db, Clock, ct => backups.TakeAsync(db, "aggiornamento", ct), cancellationToken)
            .ConfigureAwait(false);
        if (IsDemo && schema.IsEmpty)
            await DemoMode.SeedAsync(db, Config.Data, Clock, cancellationToken).ConfigureAwait(false);

        await Beat("identità").ConfigureAwait(false);
        var identity = await Installation.CheckAsync(db, Config.Data, Clock, cancellationToken).ConfigureAwait(false);
        if (!identity.CanStart)
        {
            // The database stays open: the choices on /servizio act on it.
            SetStatus(HostMode.IdentityProblem, null, identity);
            return;
        }

        var secrets = new SecretStore(db, Clock, Config.SecretKey.GetOrCreateKey(), Config.EnvironmentKeys);
        var access = new AccessStore(db, Clock, secrets, _overrides?.PasswordIterations ?? 210000);
        if (IsDemo)
        {
            // The demo signs its visitor in as the owner, whose password nobody needs.
            await access.EnsureUserAsync(Ids.NewToken(24), false, cancellationToken).ConfigureAwait(false);
        }
        else if (Config.Platform == PlatformKind.Docker)
        {
            // The container's start-up password opens the first access, and must be changed there.
            await access.EnsureUserAsync(Config.AdminPassword!, true, cancellationToken).ConfigureAwait(false);
        }
        else if (!await access.HasUserAsync(cancellationToken).ConfigureAwait(false))
        {
            if (PendingPassword is not { } password)
            {
                // The wizard then asks only for the password.
                SetStatus(HostMode.FirstRun, null);
                return;
            }
            await access.EnsureUserAsync(password, false, cancellationToken).ConfigureAwait(false);
            PendingPassword = null;
        }

        await Beat("servizi").ConfigureAwait(false);
        await StartEngineAsync(db, secrets, access, backups, identity, cancellationToken).ConfigureAwait(false);
        // While the engine is down the guard repairs the demo accounts on their keys and alerts
        // through the owner's Telegram: one message, since each replaces the keys the guard holds.
        if (Guard is not null)
        {
            List<GuardKeys> keys = [.. Services?.Trading?.Keys ?? []];
            if (Services?.Telegram is { } telegram && await telegram.ReadAsync(cancellationToken).ConfigureAwait(false) is { } chat)
                keys.Add(new GuardKeys("telegram", null, [chat.Token, chat.ChatId]));
            await Guard.KeysAsync(keys).ConfigureAwait(false);
        }
        SetStatus(HostMode.Ready, null);
        LogReady(_logger, Config.Db?.Describe() ?? "-");
    }

    /// <summary>Builds the services, registers their jobs and starts the scheduler.</summary>
    private async Task StartEngineAsync(Database db, SecretStore secrets, AccessStore access, Backups backups,
        IdentityCheck identity, CancellationToken cancellationToken)
    {
        var settings = new SettingsStore(db, Clock, _bus);
        var scheduler = new Scheduler(Clock, _bus);
        // The market data jobs run on a scheduler of their own: a long download holds up neither
        // the orders, risk and heartbeat nor the beat the guard listens to.
        var marketScheduler = new Scheduler(Clock, _bus);
        var telegram = IsDemo ? null : new TelegramServices(db, secrets, Clock, Config, _overrides?.TelegramHttp, _logger);
        var engine = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var journal = new JobJournal(db, Clock, _bus, _logger);
        _journaling = journal.Start(engine.Token);

        var sampler = new DiagnosticSampler(db, Clock, HttpCallMeter.Shared);
        if (!IsDemo)
        {
            // The last sample before this start is the last sign of life: a long silence since
            // then is an absence, told once.
            var lastSeen = await db.ReadAsync(s => s.FirstOrDefaultAsync(
                "SELECT MAX(taken_at) AS last FROM diagnostic_samples",
                r => r.MomentOrNull("last")), cancellationToken).ConfigureAwait(false);
            if (lastSeen is { } last)
                await new AbsenceBook(db, Clock).RecordAsync(last, cancellationToken).ConfigureAwait(false);
        }
        await sampler.TakeAsync(SampleKinds.Start, cancellationToken).ConfigureAwait(false);
        await journal.AddAsync(scheduler, sampler.Job(), cancellationToken).ConfigureAwait(false);
        // The nightly copy, at 03:30 of the owner's time zone as the settings page says.
        if (!IsDemo)
            await journal.AddAsync(scheduler, new ScheduledJob("copia-notturna", "Copia di sicurezza della notte",
                Schedule.Daily(new TimeOnly(3, 30), Config.TimeZone), ct => backups.TakeAsync(db, "notte", ct))
            { CatchUpWithin = TimeSpan.FromDays(1) }, cancellationToken).ConfigureAwait(false);
        if (telegram is not null)
        {
            await journal.AddAsync(scheduler, telegram.HeartbeatJob(), cancellationToken).ConfigureAwait(false);
            _sending = Task.Run(() => telegram.Sender.RunAsync(engine.Token), CancellationToken.None);
            // The chat answers through the desk; the periodic status follows its setting.
            var stage = new BotStage(telegram, new TelegramDesk(this), db, settings, Clock, _bus, Config.TimeZone, _logger);
            _chatting = Task.WhenAll(Task.Run(() => stage.RunAsync(engine.Token), CancellationToken.None),
                stage.FollowStatusAsync((job, ct) => journal.AddAsync(scheduler, job, ct), engine.Token));
        }

        var lab = IsDemo ? null : new Laboratory(db, Clock, Config.Data.Research, _logger);
        if (lab is not null) _researching = Task.Run(() => lab.RunAsync(engine.Token), CancellationToken.None);

        // The demo shows its seeded data and collects nothing; TORLEFEN_MARKET_DATA=0 switches collection off.
        var market = IsDemo || _overrides?.MarketData == false || _environment.GetValueOrDefault("TORLEFEN_MARKET_DATA") == "0" ? null
            : new MarketDataService(db, Clock, _bus, settings, secrets, _overrides?.MarketHttp, GuardDrill.DrillOkx(_environment), null,
                Config.Data.Research, _logger, _overrides?.MarketSockets);
        if (market is not null)
        {
            foreach (var job in market.Jobs())
                await journal.AddAsync(marketScheduler, job, cancellationToken).ConfigureAwait(false);
            _collecting = Task.Run(() => market.RunAsync(engine.Token), CancellationToken.None);
        }

        // Trading prices its orders with the market data's quotes, so it runs only beside them;
        // TORLEFEN_TRADING=0 switches it off.
        var trading = market is null || _overrides?.Trading == false || _environment.GetValueOrDefault("TORLEFEN_TRADING") == "0" ? null
            : new TradingService(db, Clock, settings, secrets, market.Quotes, market.UsCalendar, market.CollectNowAsync,
                TradingConsent.From(Config),
                _overrides?.MarketHttp is { } handler ? new HttpClient(handler, disposeHandler: false) : new HttpClient(),
                ClientOrderIds.InstallationCode(identity.File.InstallationId), new GuardPaths(Config.Data.Root).StopFile,
                (password, code, ct) => access.ReauthenticateAsync(password, code, ct), _logger, _overrides?.MarketSockets)
            {
                Guard = new GuardPaths(Config.Data.Root),
                Fault = this.Guard is null ? null : _environment.GetValueOrDefault("TORLEFEN_FAULT"),
            };
        if (trading is not null)
        {
            _trading = trading;
            await trading.StartAsync(cancellationToken).ConfigureAwait(false);
            foreach (var job in trading.Jobs())
                await journal.AddAsync(scheduler, job, cancellationToken).ConfigureAwait(false);
            _streaming = Task.Run(() => trading.RunAsync(engine.Token), CancellationToken.None);
        }

        _engine = engine;
        _scheduling = Task.Run(() => scheduler.RunAsync(engine.Token), CancellationToken.None);
        if (market is not null) _marketScheduling = Task.Run(() => marketScheduler.RunAsync(engine.Token), CancellationToken.None);
        Services = new AppServices(db, settings, secrets, access, backups, scheduler, market, trading, lab, telegram,
            market is null ? null : marketScheduler);
    }

    /// <summary>Stops the scheduler and the loops, and lets the services go; the database stays.</summary>
    private async Task StopEngineAsync()
    {
        Services = null;
        if (Interlocked.Exchange(ref _engine, null) is not { } engine) return;
        await engine.CancelAsync().ConfigureAwait(false);
        foreach (var task in new[] { _scheduling, _marketScheduling, _journaling, _sending, _researching, _collecting, _streaming, _chatting })
        {
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { LogStopFailed(_logger, ex); }
        }
        Interlocked.Exchange(ref _trading, null)?.Dispose();
        engine.Dispose();
    }

    private async Task CloseDatabaseAsync()
    {
        if (Database is not { } db) return;
        Database = null;
        await db.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>While Ready: a database that stops answering stops the engine until it is back.</summary>
    private async Task CheckDatabaseAsync(CancellationToken cancellationToken)
    {
        if (Database is not { } db) return;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            await db.PingAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            LogDatabaseLost(_logger, ex);
            await StopEngineAsync().ConfigureAwait(false);
            await CloseDatabaseAsync().ConfigureAwait(false);
            SetStatus(HostMode.DatabaseUnavailable, Redactor.Redact(ex.Message), attempt: true);
        }
    }

    private void SetStatus(HostMode mode, string? detail, IdentityCheck? identity = null, bool attempt = false)
    {
        var previous = Status;
        var same = previous.Mode == mode;
        // Since and Attempts count from the first time the mode was entered.
        Status = new HostStatus(mode, detail, identity, same ? previous.Since : Clock.UtcNow,
            attempt ? (same ? previous.Attempts : 0) + 1 : 0);
        if (!same)
        {
            LogMode(_logger, mode, detail ?? "-");
            _bus.Publish(new HostChanged(mode));
        }
    }

    /// <summary>Tells the guard where the engine stands: starting with its step, running, or waiting.</summary>
    private Task Beat(string? step = null)
    {
        if (Guard is not { } guard) return Task.CompletedTask;
        // While ready the beat is the scheduler's: a job that hangs stops it, and the guard hears the silence.
        if (Status.Mode == HostMode.Ready)
        {
            if (Services?.Scheduler.LastBeatUtc is not { } scan || scan == _beaten) return Task.CompletedTask;
            _beaten = scan;
        }
        var stage = Status.Mode switch
        {
            HostMode.Ready => GuardStages.Running,
            HostMode.Starting => GuardStages.Starting,
            _ => GuardStages.Waiting,
        };
        return guard.BeatAsync(stage, step ?? Status.Mode.ToString());
    }

    private sealed class Exclusive(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) semaphore.Release();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Host mode {Mode}: {Detail}")]
    private static partial void LogMode(ILogger logger, HostMode mode, string detail);

    [LoggerMessage(Level = LogLevel.Information, Message = "Ready on {Database}")]
    private static partial void LogReady(ILogger logger, string database);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The database does not answer")]
    private static partial void LogDatabaseUnavailable(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "The database stopped answering; the engine is stopped")]
    private static partial void LogDatabaseLost(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "The start sequence failed")]
    private static partial void LogStartFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A background task ended with an error while stopping")]
    private static partial void LogStopFailed(ILogger logger, Exception exception);
}
