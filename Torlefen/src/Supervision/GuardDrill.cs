/*
 * Runs an end-to-end check of the guardian against a real engine process. It first seeds a fresh
 * SQLite data folder with a bought BTC-EUR position, its submitted stop and a pending sell due at
 * once. It then starts a local HTTP server answering OKX-style routes and launches the engine
 * under a Guardian with an environment that points it at that server. It waits for an
 * intervention, a restart and the database repairs, and stops the guardian. Finally it reads the
 * database back for seven pass/fail checks. The server must be up before the environment is built,
 * because the environment carries its address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Supervision;

/// <summary>
/// Esercitazione della guardia: un motore vero, in una cartella temporanea
/// e su base SQLite, contro un simulatore locale di OKX, con un guasto che
/// lo blocca a metà di una vendita.
/// <para>
/// Si parte da una posizione aperta con il suo stop e da una vendita già
/// decisa. La guardia deve intervenire sul silenzio del ciclo principale e
/// riavviare il motore. Il motore ripartito deve annullare la vendita
/// rimasta a metà, rimettere lo stop per tutta la quantità e far ripartire
/// la vendita con un ordine nuovo. La nota della guardia deve finire nel
/// diario.
/// </para>
/// </summary>
public static class GuardDrill
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. The random temp folder is always removed
    /// in the finally block, even when RunInAsync throws, in which case the exception still
    /// propagates after the cleanup.
    /// </summary>
    public static async Task<int> RunAsync(string serverDll, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Six random bytes give twelve hex characters, so concurrent drills get separate folders
        // and databases.
        string folder = Path.Combine(Path.GetTempPath(), "torlefen-drill-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
        try
        {
            DrillResult result = await RunInAsync(folder, serverDll, Options, line => output.WriteLine(line), cancellationToken).ConfigureAwait(false);
            await output.WriteLineAsync(result.Passed ? "Esercitazione della guardia superata." : "Esercitazione della guardia NON superata.").ConfigureAwait(false);
            return result.Passed ? 0 : 1;
        }
        finally
        {
            // Recursive delete; IO and access errors are swallowed so that a cleanup failure
            // cannot replace the drill's own result or exception.
            try { Directory.Delete(folder, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Works in a caller-chosen folder and returns the pass flag together with every line reported.
    /// Each line goes both to the caller's callback and to the list kept for the result.
    /// </summary>
    public static async Task<DrillResult> RunInAsync(string folder, string serverDll, GuardOptions options,
        Action<string> say, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(say);
        var lines = new List<string>();
        void Say(string line) { lines.Add(line); say(line); }
        var data = new DataDirectory(folder);
        data.Ensure();
        // The server stays up until the method returns, which is after the guardian has been
        // stopped and the database has been read.
        using var okx = FakeOkx.Start();
        // Seeding must finish before the guardian launches the engine, because the engine starts
        // from this database. The returned quantity is the one later compared exactly against the
        // new stop.
        decimal held = await SeedAsync(data, cancellationToken).ConfigureAwait(false);
        Say($"Preparato: {Format.Quantity(held)} BTC con lo stop a {Format.Price(StopLevel)} e una vendita già decisa.");

        // The launcher runs dotnet with the server assembly, the docker platform and this data
        // folder. The keys lookup always yields null, notices are flattened to one line and
        // reported, and the logger reports through the same Say.
        Dictionary<string, string?> environment = ChildEnvironment(okx.Address);
        var guardian = new Guardian(new GuardPaths(folder), SystemClock.Instance, options,
            start => ChildEngine.Start(
                GuardLaunch.Dotnet(), [serverDll, "--platform", "docker", "--data-dir", folder], environment, start),
            (account, keys) => null,
            (text, keys, cancel) => { Say("Avviso della guardia: " + text.ReplaceLineEndings(" ")); return Task.CompletedTask; },
            new LineLogger(Say));
        guardian.Start(fault: true);
        // A linked source lets the drill end the guardian itself while still honouring the
        // caller's cancellation.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<int> guarding = guardian.RunAsync(stop.Token);

        // The budget is the silence window plus three minutes, 3 minutes 20 seconds with the
        // default Options, because the guardian can only act once the main loop has been silent
        // that long.
        bool intervened = await WaitAsync(() => guardian.Interventions > 0, options.Silence + TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
        // Restart is only awaited after an intervention. It needs the engine alive and the stage
        // reported as "running".
        bool restarted = intervened
            && await WaitAsync(() => guardian.EngineAlive && guardian.Stage == "running", TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
        if (restarted)
        {
            // The first note's time marks the intervention; with no notes MinValue is used.
            // WaitForRepairAsync returns quietly on timeout, and the checks below decide the
            // outcome.
            IReadOnlyList<GuardNote> spent = guardian.Notes;
            await WaitForRepairAsync(data, spent.Count > 0 ? spent[0].At : DateTimeOffset.MinValue,
                TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        }

        // Cancelling ends the guardian's loop; its exit code is only reported, not checked.
        await stop.CancelAsync().ConfigureAwait(false);
        int code = await guarding.ConfigureAwait(false);
        Say($"Motore fermato in ordine alla fine dell'esercitazione (codice {code}).");

        bool passed = Check(intervened, "La guardia è intervenuta dopo il silenzio del ciclo principale.", "La guardia non è intervenuta.", Say);
        passed &= Check(restarted, "Il motore è ripartito e il suo ciclo batte di nuovo.", "Il motore non è ripartito.", Say);

        IReadOnlyList<GuardNote> notes = guardian.Notes;
        // With no notes this becomes MaxValue. Then every exit sell counts as before the
        // intervention, while nothing can be created after it, so the stop and replanning checks
        // fail.
        var at = notes.Count > 0 ? notes[0].At : DateTimeOffset.MaxValue;
        await using var db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile });
        // Exit sells created before the intervention show that the sale had already started when
        // the engine hung.
        long hung = await db.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM orders WHERE side = 'sell' AND purpose = 'exit' AND created_at < @t", ("t", at)), cancellationToken).ConfigureAwait(false);
        // Only exit sells cancelled with reason "restart" count, which ties the cancellation to
        // the restarted engine.
        long canceled = await db.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM executions WHERE side = 'sell' AND purpose = 'exit' AND status = 'canceled' AND reason = @r", ("r", "restart")), cancellationToken).ConfigureAwait(false);
        List<decimal> stops = await db.ReadAsync(s => s.QueryAsync("SELECT quantity FROM orders WHERE purpose = 'stop' AND created_at > @t", r => r.Money("quantity"), ("t", at)), cancellationToken).ConfigureAwait(false);
        long noted = await db.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM journal WHERE code = 'guard_intervention'"), cancellationToken).ConfigureAwait(false);
        // The seeded planned sell was created before the intervention, so only a newly planned
        // sell passes this count.
        long planned = await db.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM planned_orders WHERE side = 'sell' AND created_at > @t", ("t", at)), cancellationToken).ConfigureAwait(false);

        passed &= Check(hung > 0, "Prima dell'intervento la vendita era partita, senza più lo stop.", "La vendita non era partita prima dell'intervento.", Say);
        passed &= Check(canceled > 0,
            "Alla ripartenza la vendita rimasta a metà è stata annullata.", "La vendita rimasta a metà non è stata annullata.", Say);
        passed &= Check(stops.Any(q => q == held), $"Lo stop è tornato per tutti i {Format.Quantity(held)} BTC.", "Lo stop non è tornato per l'intera quantità.", Say);
        passed &= Check(planned > 0, "La vendita già decisa è ripartita con un ordine nuovo.", "La vendita già decisa non è ripartita.", Say);
        passed &= Check(noted > 0, "La nota della guardia è nel diario.", "La nota della guardia non è nel diario.", Say);
        return new DrillResult(passed, lines);
    }

    /// <summary>
    /// Aspetta, fino al tempo dato, che il database mostri la riparazione
    /// dopo l'intervento: vendita annullata, vendita ripianificata, nota
    /// della guardia nel diario e uno stop nuovo.
    /// </summary>
    private static async Task WaitForRepairAsync(DataDirectory data, DateTimeOffset intervention,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Polls every 500 ms until all four repairs are visible or the timeout passes. The seed
        // inserted one planned sell, so more than one means the sale was planned again. With
        // intervention at MinValue the seeded stop would satisfy the last condition.
        var until = SystemClock.Instance.UtcNow + timeout;
        await using var db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile });
        while (SystemClock.Instance.UtcNow < until)
        {
            // All four counts run in one read. The && operators skip the later queries as soon as
            // one condition fails.
            if (await db.ReadAsync(async s =>
                    await s.CountAsync("SELECT COUNT(*) FROM executions WHERE side = 'sell' AND purpose = 'exit' AND status = 'canceled' AND reason = @r", ("r", "restart")).ConfigureAwait(false) > 0
                    && await s.CountAsync("SELECT COUNT(*) FROM planned_orders WHERE side = 'sell'").ConfigureAwait(false) > 1
                    && await s.CountAsync("SELECT COUNT(*) FROM journal WHERE code = 'guard_intervention'").ConfigureAwait(false) > 0
                    && await s.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND created_at > @t", ("t", intervention)).ConfigureAwait(false) > 0,
                    cancellationToken).ConfigureAwait(false))
                return;
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Prints an OK or NO line and returns the flag. Callers combine flags with &amp;=, which
    /// evaluates every Check, so all seven lines appear even after an early failure.
    /// </summary>
    private static bool Check(bool ok, string yes, string no, Action<string> say)
    {
        say((ok ? "OK  " : "NO  ") + (ok ? yes : no));
        return ok;
    }

    /// <summary>
    /// The condition is tested before the deadline, so a condition that already holds returns true
    /// at once. After the deadline it returns false without a final test. Cancellation surfaces as
    /// an exception from Task.Delay.
    /// </summary>
    private static async Task<bool> WaitAsync(Func<bool> condition, TimeSpan timeout, CancellationToken cancellationToken)
    {
        DateTimeOffset until = SystemClock.Instance.UtcNow + timeout;
        while (!condition())
        {
            if (SystemClock.Instance.UtcNow > until) return false;
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Ambiente del motore: quello del processo corrente senza le variabili
    /// dell'applicazione e dei broker, con chiavi casuali, una porta libera,
    /// il simulatore al posto di OKX e il guasto di prova attivo.
    /// </summary>
    private static Dictionary<string, string?> ChildEnvironment(Uri okx)
    {
        // Ordinal keys. Host variables with the application, broker and Telegram prefixes are
        // dropped, so none of the host's settings for those services reach the engine. Fresh
        // random secrets are generated on each run.
        var environment = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            string key = (string)entry.Key;
            if (key.StartsWith("TORLEFEN_", StringComparison.Ordinal)
                || key.StartsWith("ALPACA_", StringComparison.Ordinal)
                || key.StartsWith("OKX_", StringComparison.Ordinal)
                || key.StartsWith("TELEGRAM_", StringComparison.Ordinal))
                continue;
            // A value that is not a string becomes null.
            environment[key] = entry.Value as string;
        }
        environment["TORLEFEN_PLATFORM"] = "docker";
        environment["TORLEFEN_DB_ENGINE"] = "sqlite";
        environment["TORLEFEN_SECRET_KEY"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        environment["TORLEFEN_ADMIN_PASSWORD"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        // The port is picked by the operating system through FreePort.
        environment["PORT"] = FreePort().ToString(System.Globalization.CultureInfo.InvariantCulture);
        environment["TZ"] = "Europe/Rome";
        // This address is read back on the engine side through DrillOkx.
        environment[DrillOkxVariable] = okx.ToString();
        environment["TORLEFEN_FAULT"] = "hang-mid-sale";
        return environment;
    }

    /// <summary>
    /// Opzioni OKX che puntano al simulatore dell'esercitazione, o
    /// <c>null</c> se la variabile manca, è vuota o non è un indirizzo locale.
    /// </summary>
    public static OkxOptions? DrillOkx(IReadOnlyDictionary<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        if (environment.GetValueOrDefault(DrillOkxVariable) is not { Length: > 0 } text
            || !Uri.TryCreate(text, UriKind.Absolute, out Uri? address) || !address.IsLoopback)
            return null;
        var streams = new UriBuilder(address) { Scheme = "ws" };
        return new OkxOptions
        {
            RestUrl = address,
            PublicStreamUrl = new Uri(streams.Uri, "/ws/v5/public"),
            BusinessStreamUrl = new Uri(streams.Uri, "/ws/v5/business"),
        };
    }

    /// <summary>
    /// Order matters: migrate, check the installation identity (its id feeds client order ids),
    /// ensure accounts, register BTC-EUR with the same specs the server's catalog returns, and set
    /// 1000 EUR capital. Then it buys through a paper broker and order manager, waits for the stop,
    /// and inserts the pending exit.
    /// </summary>
    private static async Task<decimal> SeedAsync(DataDirectory data, CancellationToken cancellationToken)
    {
        var clock = SystemClock.Instance;
        var settings = new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile };
        decimal held;
        await using (Database database = Database.Open(settings, true))
        {
            await Migrations.MigrateAsync(database, clock, cancellationToken: cancellationToken).ConfigureAwait(false);
            IdentityCheck identity = await Installation.CheckAsync(database, data, clock, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<AccountContext> contexts = await AccountSetup.EnsureAsync(database, clock, cancellationToken: cancellationToken).ConfigureAwait(false);
            // First throws when no OKX simulation account exists.
            AccountContext account = contexts.First(a => a.Broker == "okx" && a.Environment == "simulation");
            Instrument btc = await new InstrumentCatalog(database, clock).EnsureAsync(new InstrumentSpec("okx", "BTC-EUR", "BTC-EUR", "crypto", "EUR")
            {
                BaseCurrency = "BTC", TickSize = 0.1m, LotSize = 0.00000001m, MinSize = 0.00001m, Status = "live",
            }, cancellationToken).ConfigureAwait(false);
            var ledger = new Ledger(database, clock);
            await new Capital(database, clock, ledger, new FxStore(database, clock)).SetAsync("okx", 1000m, "esercitazione", cancellationToken).ConfigureAwait(false);

            // Zero latency lets the paper broker fill during the pump loop below. Its quotes use
            // the server's fixed Bid and Ask, so both sides see the same prices.
            PaperOptions paper = PaperOptions.Okx("EUR") with { MinLatency = TimeSpan.Zero, MaxLatency = TimeSpan.Zero };
            using var broker = new PaperBroker(paper, clock,
                (symbol, _) => Task.FromResult(new Quote(symbol, FakeOkx.Bid, FakeOkx.Ask, clock.UtcNow)),
                symbol => symbol == btc.Symbol ? btc.Spec : null,
                new PaperBookStore(database, clock, account.AccountId));
            await broker.DepositAsync(1000m, "EUR", cancellationToken).ConfigureAwait(false);
            using var orders = new OrderManager(database, clock, ledger, broker, account, ClientOrderIds.InstallationCode(identity.File.InstallationId),
                (id, _) => Task.FromResult<Instrument?>(id == btc.Id ? btc : null),
                (symbol, _) => Task.FromResult(new Quote(symbol, FakeOkx.Bid, FakeOkx.Ask, clock.UtcNow)))
            {
                PassiveSteps = 0,
                ConfirmPrice = (symbol, _) => Task.FromResult(new Quote(symbol, FakeOkx.Bid, FakeOkx.Ask, clock.UtcNow)),
                MarketOpen = (_, _) => Task.FromResult(true),
            };
            // A buy of 0.01 BTC costs about 0.01 × 50010 = 500.10 EUR at the ask, within the 1000
            // EUR deposit, and carries the 45000 stop level.
            var buy = new TradeIntent(btc.Id, "crypto_trend", OrderSide.Buy, Quantity, OrderPurpose.Entry, Ids.NewId(clock)) { StopLevel = StopLevel };
            (Guid? _, string? rejection) = await orders.SubmitAsync(buy, cancellationToken).ConfigureAwait(false);
            if (rejection is not null) throw new InvalidOperationException($"Esercitazione: acquisto rifiutato ({rejection}).");
            // Each round pumps the broker, ticks the order manager and looks for a submitted stop.
            // The check runs up to 102 times with 100 ms pauses, about ten seconds, before the
            // drill gives up.
            for (int i = 0; ; i++)
            {
                await broker.PumpAsync(cancellationToken).ConfigureAwait(false);
                await orders.TickAsync(cancellationToken).ConfigureAwait(false);
                if (await database.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'"), cancellationToken).ConfigureAwait(false) > 0)
                    break;
                if (i > 100) throw new InvalidOperationException("Esercitazione: la posizione non ha avuto il suo stop.");
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
            IReadOnlyList<LedgerPosition> positions = await ledger.PositionsAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
            // Single throws unless the account holds exactly one position. The held quantity is
            // read from the ledger rather than assumed to equal Quantity.
            held = positions.Single().Quantity;
            // One timestamp serves as due, created and updated time. The row therefore predates
            // the guardian's note and is excluded from the after-intervention planned count. Its
            // reference price is the server's Bid, and exit_all is set.
            DateTimeOffset now = clock.UtcNow;
            // La vendita dell'intera posizione, già decisa e dovuta subito.
            await database.WriteAsync(s => s.ExecuteAsync(
                    "INSERT INTO planned_orders (id, decision_id, strategy, account_id, instrument_id, side, purpose, quantity, exit_all, stop_level, stop_offset, reference_price, reason, due_at, valid_until, status, outcome, execution_id, created_at, updated_at) "
                    + "VALUES (@id, @d, @s, @a, @i, 'sell', 'exit', @q, @x, NULL, NULL, @r, 'esercitazione', @now, NULL, 'pending', NULL, NULL, @now, @now)", cancellationToken,
                    ("id", Ids.NewId(clock)), ("d", Ids.NewId(clock)), ("s", "crypto_trend"), ("a", account.AccountId), ("i", btc.Id),
                    ("q", held), ("x", true), ("r", FakeOkx.Bid), ("now", now)),
                cancellationToken).ConfigureAwait(false);
        }
        return held;
    }

    /// <summary>
    /// Binding port 0 on loopback lets the operating system choose; the listener is disposed when
    /// the method returns.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Shared by ChildEnvironment, which sets it, and DrillOkx, which reads it.
    /// </summary>
    public const string DrillOkxVariable = "TORLEFEN_DRILL_OKX_URL";
    public const decimal Quantity = 0.01m;

    /// <summary>
    /// Livello di stop dell'acquisto di prova.
    /// </summary>
    public const decimal StopLevel = 45000m;
    /// <summary>
    /// The 20-second silence window keeps the drill short; it also sets the length of the first
    /// wait in RunInAsync.
    /// </summary>
    public static GuardOptions Options { get; } = new()
    {
        Silence = TimeSpan.FromSeconds(20), StalledStart = TimeSpan.FromMinutes(3),
        GracefulStop = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Simulatore HTTP minimo di OKX: prezzi fissi per il ticker, il solo
    /// BTC-EUR nel catalogo degli strumenti, 404 per i flussi e risposte
    /// vuote per tutto il resto.
    /// </summary>
    private sealed class FakeOkx : IDisposable
    {
        public Uri Address { get; }
        private FakeOkx()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Address = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
            // The accept loop starts in the constructor, so the server answers as soon as Start
            // returns.
            _loop = Task.Run(() => AcceptAsync(_stop.Token));
        }

        public static FakeOkx Start() => new();

        /// <summary>
        /// Cancels, then stops the listener to break a pending accept. It waits up to five seconds
        /// for the loop and ignores a faulted loop.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            _stop.Dispose();
        }

        /// <summary>
        /// Each connection is answered on its own task. The loop ends on cancellation or when the
        /// stopped listener throws.
        /// </summary>
        private async Task AcceptAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
                // The task is discarded because AnswerAsync catches its own expected failures.
                _ = Task.Run(() => AnswerAsync(client, cancellationToken), CancellationToken.None);
            }
        }

        /// <summary>
        /// Handles exactly one request per connection. It reads the request line, skips headers up
        /// to the blank line, ignores any body, and replies with Connection: close. The length is
        /// the UTF-8 byte count of the body.
        /// </summary>
        private static async Task AnswerAsync(TcpClient client, CancellationToken cancellationToken)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, true, leaveOpen: true);
                    // A closed or empty connection yields an empty line, which routes as "/" and
                    // gets the empty data answer.
                    string request = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? "";
                    while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { Length: > 0 }) { }
                    string[] parts = request.Split(' ');
                    Route(parts.Length >= 2 ? parts[1] : "/", out string status, out string body);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    string head = $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken).ConfigureAwait(false);
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or SocketException) { }
            }
        }

        /// <summary>
        /// Examples: "/ws/v5/public" gets 404. "/api/v5/market/ticker?instId=BTC-EUR" gets bid
        /// 50000 and ask 50010 stamped with the current time. "/api/v5/public/instruments" lists
        /// only BTC-EUR. Any other path gets code "0" with an empty data array.
        /// </summary>
        private static void Route(string target, out string status, out string body)
        {
            if (target.StartsWith("/ws", StringComparison.Ordinal))
            {
                status = "404 Not Found"; body = "{}";
                return;
            }
            if (target.StartsWith("/api/v5/market/ticker?instId=", StringComparison.Ordinal))
            {
                string instrument = Uri.UnescapeDataString(target["/api/v5/market/ticker?instId=".Length..]);
                string stamp = SystemClock.Instance.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                string bid = Bid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string ask = Ask.ToString(System.Globalization.CultureInfo.InvariantCulture);
                status = "200 OK";
                body = $"{{\"code\":\"0\",\"msg\":\"\",\"data\":[{{\"instId\":\"{instrument}\",\"bidPx\":\"{bid}\"," +
                    $"\"askPx\":\"{ask}\",\"bidSz\":\"1\",\"askSz\":\"1\",\"ts\":\"{stamp}\"}}]}}";
                return;
            }
            status = "200 OK";
            if (target.StartsWith("/api/v5/public/instruments", StringComparison.Ordinal))
            {
                body = "{\"code\":\"0\",\"msg\":\"\",\"data\":[{\"instId\":\"BTC-EUR\",\"baseCcy\":\"BTC\",\"quoteCcy\":\"EUR\",\"tickSz\":\"0.1\",\"lotSz\":\"0.00000001\",\"minSz\":\"0.00001\",\"state\":\"live\"}]}";
                return;
            }
            body = "{\"code\":\"0\",\"msg\":\"\",\"data\":[]}";
        }

        private readonly TcpListener _listener;
        private readonly Task _loop;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Shared by the server's ticker and the paper broker's quotes, giving a 10 EUR spread.
        /// </summary>
        public const decimal Bid = 50000m;
        public const decimal Ask = 50010m;
    }
}
