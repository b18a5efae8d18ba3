using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using Torlefen.Backtest;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Supervision;

namespace Torlefen.Trading;

/// <summary>
/// The trading engine as one piece: the accounts and their brokers, an order manager per account,
/// and the shared ledger, risk, reconciliation, stages, capital and live engine they work with.
/// <see cref="StartAsync"/> builds and resumes it, <see cref="Jobs"/> is what the scheduler runs,
/// <see cref="RunAsync"/> listens to the brokers' order streams until cancelled.
/// </summary>
public sealed partial class TradingService : IDisposable
{
    private readonly Database _db;
    private readonly IClock _clock;
    private readonly SecretStore _secrets;
    private readonly HttpClient _http;
    private readonly TradingConsent _consent;
    private readonly string _installation;
    private readonly QuoteBook _quotes;
    private readonly StoredMarketCalendar? _calendar;
    private readonly ILogger _logger;
    private readonly Func<IWebSocketTransport>? _sockets;
    private readonly InstrumentCatalog _catalog;
    private readonly BarStore _bars;
    private readonly CorporateActionStore _actions;
    private readonly EquityBook _equity;
    private readonly Dictionary<Guid, OrderManager> _managers = [];
    /// <summary>The accounts caught up and resumed since the start; the others wait for the next reconciliation.</summary>
    private readonly HashSet<Guid> _ready = [];
    /// <summary>The instruments of each venue by symbol, for the simulators, read again every few minutes.</summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, InstrumentSpec>> _specs = new(StringComparer.Ordinal);
    /// <summary>How far each broker's clock is from ours, as last measured at a reconciliation.</summary>
    private readonly ConcurrentDictionary<string, TimeSpan> _skew = new(StringComparer.Ordinal);
    private DateTimeOffset _specsAt = DateTimeOffset.MinValue;

    /// <param name="quotes">The quotes of the market data, shared with the collection.</param>
    /// <param name="calendar">The US sessions; without them the equity jobs do not exist.</param>
    /// <param name="wantData">Collects the daily bars now, when a decision finds them missing.</param>
    /// <param name="installationCode">The installation's code in client order ids (<see cref="ClientOrderIds.InstallationCode"/>).</param>
    /// <param name="stopFile">The STOP file in the data folder.</param>
    /// <param name="reauthenticate">Checks the owner's password and code before real money is confirmed.</param>
    public TradingService(Database db, IClock clock, SettingsStore settings, SecretStore secrets, QuoteBook quotes,
        StoredMarketCalendar? calendar, Func<CancellationToken, Task>? wantData, TradingConsent consent, HttpClient http,
        string installationCode, string stopFile, Func<string, string?, CancellationToken, Task<bool>> reauthenticate,
        ILogger logger, Func<IWebSocketTransport>? sockets = null)
    {
        _db = db;
        _clock = clock;
        _secrets = secrets;
        _http = http;
        _consent = consent;
        _installation = installationCode;
        _quotes = quotes;
        _calendar = calendar;
        _logger = logger;
        _sockets = sockets;
        _catalog = new InstrumentCatalog(db, clock);
        _bars = new BarStore(db, clock);
        _actions = new CorporateActionStore(db, clock);
        var fx = new FxStore(db, clock);
        Ledger = new Ledger(db, clock);
        Stages = new StageBook(db, clock, consent, reauthenticate);
        Risk = new RiskEngine(db, clock, Ledger, Stages, settings, fx, _catalog.GetAsync, quotes.GetAsync)
        {
            StopFile = stopFile,
            ClockSkew = broker => _skew.TryGetValue(broker, out var skew) ? skew : null,
        };
        Reconciler = new Reconciler(db, clock, Ledger);
        Capital = new Capital(db, clock, Ledger, fx);
        _equity = new EquityBook(db, clock, Ledger, fx);
        Engine = new LiveEngine(db, clock, Ledger, Stages, ManagerOf, async (symbol, ct) => (await quotes.GetAsync(symbol, ct).ConfigureAwait(false))!,
            calendar, logger: logger)
        {
            AccountReady = _ready.Contains,
            WantData = wantData,
        };
    }

    /// <summary>How often the orders at the brokers are worked.</summary>
    public TimeSpan TickInterval { get; } = TimeSpan.FromSeconds(10);

    public Ledger Ledger { get; }
    public Reconciler Reconciler { get; }
    public RiskEngine Risk { get; }
    public StageBook Stages { get; }
    public Capital Capital { get; }
    public LiveEngine Engine { get; }

    /// <summary>One manager per account that has a broker.</summary>
    public IReadOnlyCollection<OrderManager> Managers => _managers.Values;

    /// <summary>True once <see cref="StartAsync"/> has built the accounts.</summary>
    public bool IsStarted { get; private set; }

    /// <summary>The guard's files: the state it repairs from, written each round, and its notes, read at the start.</summary>
    public GuardPaths? Guard { get; init; }

    /// <summary>The drill's fault (<c>TORLEFEN_FAULT</c>): <c>hang-mid-sale</c> hangs once a step of an exit sale is sent.</summary>
    public string? Fault { get; init; }

    /// <summary>The demo keys the brokers were built on, for the guard.</summary>
    public IReadOnlyList<GuardKeys> Keys { get; private set; } = [];

    public OrderManager? ManagerOf(Guid accountId) => _managers.GetValueOrDefault(accountId);

    /// <summary>The keys of a broker's demo account: secret name and label, in the order the broker takes them.</summary>
    public static IReadOnlyList<(string Name, string Label)> KeyFields(string broker) => broker switch
    {
        "okx" => [("OKX_API_KEY", "Chiave API"), ("OKX_API_SECRET", "Chiave segreta"), ("OKX_API_PASSPHRASE", "Passphrase")],
        "alpaca" => [("ALPACA_API_KEY", "ID della chiave"), ("ALPACA_API_SECRET", "Chiave segreta")],
        _ => throw new ArgumentException("Broker sconosciuto: " + broker, nameof(broker)),
    };

    /// <summary>What the keys may do at the broker's demo account; the broker's refusal comes out as a <see cref="BrokerException"/>.</summary>
    public Task<KeyPermissions> TestKeysAsync(string broker, IReadOnlyList<string> values, CancellationToken cancellationToken)
        => Connect(broker, TradingEnvironments.Demo, values).GetKeyPermissionsAsync(cancellationToken);

    /// <summary>
    /// Entrusts the capital and pays what it changes into the simulators, so that the internal
    /// accounts hold the cash the ledger gives their strategies.
    /// </summary>
    public async Task SetCapitalAsync(string broker, decimal eur, string by, CancellationToken cancellationToken)
    {
        var before = await Capital.StrategiesAsync(broker, cancellationToken).ConfigureAwait(false);
        await Capital.SetAsync(broker, eur, by, cancellationToken).ConfigureAwait(false);
        foreach (var account in (await Capital.StrategiesAsync(broker, cancellationToken).ConfigureAwait(false)).GroupBy(s => s.AccountId))
        {
            var change = account.Sum(s => s.Capital) - before.Where(s => s.AccountId == account.Key).Sum(s => s.Capital);
            if (change != 0m && ManagerOf(account.Key)?.Broker is PaperBroker paper)
                await paper.DepositAsync(change, account.First().Currency, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the accounts (the demo ones when their keys are stored), a broker and an order
    /// manager for each, applies the stored backtest outcome to strategies that have none, and
    /// puts back together what the last stop left half done.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_calendar is not null)
            await _calendar.LoadAsync(cancellationToken).ConfigureAwait(false);
        var keys = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var broker in new[] { "okx", "alpaca" })
        {
            var values = new List<string>();
            foreach (var (name, _) in KeyFields(broker))
                if (await _secrets.RevealAsync(name, cancellationToken).ConfigureAwait(false) is { Length: > 0 } value)
                    values.Add(value);
            if (values.Count == KeyFields(broker).Count)
                keys[broker] = values;
        }

        Keys = [.. keys.Select(k => new GuardKeys(k.Key, TradingEnvironments.Demo, k.Value))];
        var accounts = await AccountSetup.EnsureAsync(_db, _clock, keys.ContainsKey("alpaca"), keys.ContainsKey("okx"), cancellationToken)
            .ConfigureAwait(false);
        await RefreshSpecsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            // A demo account whose keys were removed, and any live one, get no broker.
            IBrokerAccount? broker = account.Environment switch
            {
                TradingEnvironments.Simulation => new PaperBroker(account.Broker == "okx" ? PaperOptions.Okx() : PaperOptions.Alpaca(),
                    _clock, _quotes.GetAsync, symbol => _specs.GetValueOrDefault(account.Broker)?.GetValueOrDefault(symbol),
                    new PaperBookStore(_db, _clock, account.AccountId)),
                TradingEnvironments.Demo when keys.TryGetValue(account.Broker, out var values) => Connect(account.Broker, account.Environment, values),
                _ => null,
            };
            if (broker is null)
                continue;
            _managers[account.AccountId] = new OrderManager(_db, _clock, Ledger, broker, account, _installation,
                async (id, ct) => await _catalog.GetAsync(id, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Lo strumento {id} non è nel catalogo."),
                _quotes.GetAsync)
            {
                Gate = Risk.GateAsync,
                LivePermit = Stages.LiveRefusalAsync,
                ConfirmPrice = _quotes.ConfirmAsync,
                MarketOpen = (instrument, _) => Task.FromResult(instrument.IsCrypto || SessionNow() is not null),
                PendingSplit = PendingSplitAsync,
                AfterSale = Fault == "hang-mid-sale" ? ct => Task.Delay(Timeout.Infinite, ct) : null,
            };
        }

        // The first start qualifies the strategies on the outcome shipped with the program.
        foreach (var (strategy, _, _) in StrategyNames.Base)
            if ((await Stages.GetAsync(strategy, cancellationToken).ConfigureAwait(false))?.Qualification is null
                && BacktestOutcomes.Find(strategy) is { } qualification)
                await Stages.ApplyQualificationAsync(strategy, qualification, cancellationToken).ConfigureAwait(false);

        // What the guard did while the engine was down goes into the diary, and its stops into the books.
        if (Guard is not null)
            foreach (var (path, note) in GuardFiles.ReadNotes(Guard))
            {
                foreach (var placed in note.Placed)
                    if (ManagerOf(placed.AccountId) is { } manager)
                        await manager.AdoptStopAsync(placed, cancellationToken).ConfigureAwait(false);
                await _db.WriteAsync(s => Diary.WriteAsync(s, _clock, DiaryKinds.System, "guard_intervention",
                    string.Join(" ", note.Lines), new { note.At, note.Reason }, cancellationToken), cancellationToken).ConfigureAwait(false);
                File.Delete(path);
            }

        // An account that cannot be resumed now is tried again at the next reconciliation.
        // EachAsync has already logged the failure.
        try { await EachAsync(m => PrepareAsync(m, cancellationToken)).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        IsStarted = true;
    }

    /// <summary>The engine's jobs and the order, reconciliation, risk and simulator rounds, for the scheduler.</summary>
    public IReadOnlyList<ScheduledJob> Jobs()
    {
        var jobs = new List<ScheduledJob>(Engine.Jobs())
        {
            new("ordini", "Ordini ai broker: invii, esecuzioni e stop", Schedule.Every(TickInterval), TickAsync),
            new("riconciliazione", "Confronto dei conti con i broker e controllo delle chiavi",
                Schedule.Every(TimeSpan.FromMinutes(5)), ReconcileAsync),
            new("rischio", "Patrimonio, limiti di rischio e stadi delle strategie",
                Schedule.Every(TimeSpan.FromMinutes(5)), CheckAsync),
        };
        if (_calendar is not null)
            jobs.Add(new("simulatore-chiusura", "Wall Street chiude: scadono gli ordini del giorno del simulatore",
                Schedule.Market(MarketAnchor.Close, TimeSpan.Zero, _calendar), ExpireAsync));
        return jobs;
    }

    /// <summary>Hands every broker's order updates to its manager until cancelled, reconnecting after a drop.</summary>
    public Task RunAsync(CancellationToken cancellationToken)
        => Task.WhenAll(Managers.Select(m => Task.Run(() => StreamAsync(m, cancellationToken), CancellationToken.None)));

    private async Task StreamAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                await foreach (var update in manager.Broker.StreamOrderUpdatesAsync(cancellationToken).ConfigureAwait(false))
                    await manager.HandleUpdateAsync(update, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogFailed(_logger, exception, "stream", manager.Account.Name);
            }
            await _clock.WaitUntilAsync(_clock.UtcNow + TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task TickAsync(CancellationToken cancellationToken)
    {
        if (_clock.UtcNow - _specsAt > TimeSpan.FromMinutes(5))
            await RefreshSpecsAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EachAsync(async m =>
            {
                if (m.Broker is PaperBroker paper)
                    await paper.PumpAsync(cancellationToken).ConfigureAwait(false);
                await m.TickAsync(cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        finally
        {
            // What the guard repairs from while the engine is down.
            if (Guard is not null)
            {
                var at = _clock.UtcNow;
                var accounts = new List<GuardAccount>();
                foreach (var manager in Managers)
                    accounts.Add(await manager.GuardAccountAsync(cancellationToken).ConfigureAwait(false));
                GuardFiles.WriteState(Guard, new GuardState(at, _installation, accounts));
            }
        }
    }

    private Task ReconcileAsync(CancellationToken cancellationToken) => EachAsync(async m =>
    {
        if (!_ready.Contains(m.Account.AccountId))
            await PrepareAsync(m, cancellationToken).ConfigureAwait(false);
        if (m.Broker is not PaperBroker)
            _skew[m.Account.Broker] = await m.Broker.ServerTimeAsync(cancellationToken).ConfigureAwait(false) - _clock.UtcNow;
        await Reconciler.CheckKeyAsync(m, cancellationToken).ConfigureAwait(false);
        await Reconciler.ReconcileAsync(m, cancellationToken).ConfigureAwait(false);
    });

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        await _equity.TakeAsync(cancellationToken).ConfigureAwait(false);
        await Risk.CheckAsync(Managers, cancellationToken).ConfigureAwait(false);
        await Stages.CheckDemotionsAsync(cancellationToken).ConfigureAwait(false);
        await Stages.ReleaseExitOnlyAsync(Ledger, cancellationToken).ConfigureAwait(false);
    }

    private async Task ExpireAsync(CancellationToken cancellationToken)
    {
        foreach (var paper in Managers.Select(m => m.Broker).OfType<PaperBroker>().Where(p => p.Venue == "alpaca"))
            await paper.ExpireDayOrdersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>After a stop: the simulator replays its sales on the minutes it missed, then the engine cancels and plans again what was working.</summary>
    private async Task PrepareAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        if (manager.Broker is PaperBroker paper)
            await paper.CatchUpAsync(async (symbol, from, until, ct) =>
                await _catalog.FindAsync(paper.Venue, symbol, ct).ConfigureAwait(false) is { } instrument
                    ? await _bars.MinuteAsync(instrument.Id, from, until, ct).ConfigureAwait(false)
                    : [], cancellationToken).ConfigureAwait(false);
        await Engine.ResumeAsync(manager, cancellationToken).ConfigureAwait(false);
        _ready.Add(manager.Account.AccountId);
    }

    /// <summary>Runs the work for every account; one failing account does not stop the others, and the first failure is thrown after.</summary>
    private async Task EachAsync(Func<OrderManager, Task> work)
    {
        Exception? failure = null;
        foreach (var manager in Managers)
        {
            try
            {
                await work(manager).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogFailed(_logger, exception, "round", manager.Account.Name);
                failure ??= exception;
            }
        }
        if (failure is not null)
            ExceptionDispatchInfo.Throw(failure);
    }

    private async Task RefreshSpecsAsync(CancellationToken cancellationToken)
    {
        foreach (var venue in new[] { Venues.Okx, Venues.Alpaca })
            _specs[venue] = (await _catalog.ListAsync(venue, cancellationToken).ConfigureAwait(false))
                .ToDictionary(i => i.Symbol, i => i.Spec, StringComparer.Ordinal);
        _specsAt = _clock.UtcNow;
    }

    /// <summary>Today's US session while it is open, or null.</summary>
    private MarketSession? SessionNow()
    {
        var now = _clock.UtcNow;
        var session = _calendar?.SessionOn(DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, Zones.NewYork).DateTime));
        return session is not null && now >= session.OpenUtc && now < session.CloseUtc ? session : null;
    }

    /// <summary>The latest split of the instrument up to today, which the ledger settles only once.</summary>
    private async Task<CorporateAction?> PendingSplitAsync(Instrument instrument, CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
        return (await _actions.ForSymbolAsync(instrument.Symbol, cancellationToken).ConfigureAwait(false))
            .Where(a => a.ChangesShares && a.ExDate <= today).MaxBy(a => a.ExDate);
    }

    /// <summary>The broker of a demo or live account, on its keys, as the guard builds it.</summary>
    private IBrokerAccount Connect(string broker, string environment, IReadOnlyList<string> values) => broker switch
    {
        "okx" => new OkxTrading(_http, _clock, new OkxCredentials(values[0], values[1], values[2]),
            new OkxTradingOptions { Environment = environment }, _consent, _sockets),
        "alpaca" => new AlpacaTrading(_http, _clock, new AlpacaCredentials(values[0], values[1]),
            new AlpacaTradingOptions { Environment = environment }, _consent, _sockets),
        _ => throw new ArgumentException("Broker sconosciuto: " + broker, nameof(broker)),
    };

    public void Dispose()
    {
        foreach (var manager in _managers.Values)
        {
            manager.Dispose();
            (manager.Broker as IDisposable)?.Dispose();
        }
        Engine.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Trading {Work} failed for account {Account}")]
    private static partial void LogFailed(ILogger logger, Exception exception, string work, string account);
}
