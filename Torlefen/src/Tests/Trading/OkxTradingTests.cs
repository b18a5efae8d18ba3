/*
 * Wires an OrderManager for the OKX demo account to OkxTrading and OkxClient, over an HttpClient
 * aimed at the in-process StandIn, with a fresh migrated SQLite database for each test. Capital of
 * 1000 EUR is recorded for crypto_trend before any test runs. Tests call SubmitAsync to create an
 * execution, TickAsync to move it forward, and HandleUpdateAsync to book a streamed update. They
 * then read the orders table, the ledger or the broker's open orders.
 */
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Stubs;
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

/// <summary>
/// The OKX demo account as the engine joins it, against the OKX stand-in: the accounts from
/// AccountSetup, BTC-EUR in the catalog, prices from OkxClient, and the account's order manager
/// on OkxTrading. The stand-in checks the signature and the time, so the clock is the real one.
/// </summary>
public sealed class OkxTradingTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-okx-").FullName;
    private readonly IClock _clock = SystemClock.Instance;
    private readonly CancellationToken _ct = CancellationToken.None;
    private InProcessStandIn _standIn = null!;
    private HttpClient _http = null!;
    private Database _db = null!;
    private OkxTrading _broker = null!;
    private OrderManager _manager = null!;
    private Ledger _ledger = null!;
    private Instrument _btc = null!;

    public async Task InitializeAsync()
    {
        _standIn = StandIn.Start();
        _http = new HttpClient(_standIn.Handler);
        _db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_folder, "torlefen.db") });
        await Migrations.MigrateAsync(_db, _clock);
        // Asking for okxDemo makes the demo account exist, and the single OKX demo account is
        // picked from those set up.
        var account = (await AccountSetup.EnsureAsync(_db, _clock, okxDemo: true)).Single(a => a is { Broker: "okx", Environment: "demo" });
        _btc = await new InstrumentCatalog(_db, _clock).EnsureAsync(new InstrumentSpec("okx", "BTC-EUR", "BTC-EUR", "crypto", "EUR")
        {
            BaseCurrency = "BTC", TickSize = 0.1m, LotSize = 0.00000001m, MinSize = 0.00001m, Status = "live",
        }, _ct);
        // Uses the StandIn's own key, secret and passphrase, and its sockets for the order stream;
        // consent is TradingConsent.None.
        _broker = new OkxTrading(_http, _clock, new OkxCredentials(OkxStandIn.Key, OkxStandIn.Secret, OkxStandIn.Passphrase),
            new OkxTradingOptions { Environment = "demo" }, TradingConsent.None, _standIn.Sockets);
        var market = new OkxClient(_http, _clock, new OkxOptions { Demo = true });
        _ledger = new Ledger(_db, _clock);
        // A random Guid gives each test its own installation code. The instrument lookup always
        // returns BTC, and quotes come from OkxClient.
        _manager = new OrderManager(_db, _clock, _ledger, _broker, account, ClientOrderIds.InstallationCode(Guid.NewGuid()),
            (_, _) => Task.FromResult(_btc), async (symbol, ct) => await market.FetchQuoteAsync(symbol, ct))
        {
            PassiveSteps = 0,
        };
        // Capital is recorded before any intent, so the manager has an amount for crypto_trend to
        // size against.
        await _ledger.RecordCapitalAsync(account.AccountId, "crypto_trend", 1000m, "EUR", null, _ct);
    }

    public async Task DisposeAsync()
    {
        // The manager goes before the database it uses, and the StandIn goes last, after the
        // client that talks to it.
        _manager.Dispose();
        await _db.DisposeAsync();
        _http.Dispose();
        await _standIn.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task A_demo_buy_fills_its_fill_arrives_on_the_stream_and_its_stop_rests_as_a_trigger_order()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var stream = _broker.StreamOrderUpdatesAsync(timeout.Token).GetAsyncEnumerator(timeout.Token);
        // MoveNextAsync starts before the order goes out so the subscription is open, and its
        // result is awaited only later.
        var next = stream.MoveNextAsync();
        // The socket logs in and subscribes before the order goes out.
        await Task.Delay(TimeSpan.FromMilliseconds(500));

        var (execution, refusal) = await _manager.SubmitAsync(new TradeIntent(_btc.Id, "crypto_trend", OrderSide.Buy, 0.001m,
            OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = 20000m }, _ct);
        Assert.Null(refusal);
        await _manager.TickAsync(_ct);

        // The stream tells of the order as it is placed, then of its fill.
        Assert.True(await next);
        while (stream.Current.Fill is null) Assert.True(await stream.MoveNextAsync());
        // The first update that carries a fill is the one checked; earlier updates, such as the
        // placement, are skipped.
        var update = stream.Current;
        var sent = await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT client_order_id FROM orders WHERE execution_id = @e", r => r.Text("client_order_id"), ("e", execution)));
        // The streamed order is the one the manager stored for this execution, and it is filled.
        Assert.Equal((sent, OrderStatus.Filled), (update.Order.ClientOrderId, update.Order.Status));
        Assert.Equal(0.001m, update.Fill!.Quantity);
        Assert.Equal("BTC", update.Fill.FeeCurrency);

        // Booking the update into the ledger leaves the position 0.001 minus the fee kept in BTC.
        await _manager.HandleUpdateAsync(update, _ct);
        var position = Assert.Single(await _ledger.PositionsAsync(cancellationToken: _ct));
        Assert.Equal(0.001m - update.Fill.Fee, position.Quantity);

        // The stop that guards the position rests at OKX as a trigger order.
        await _manager.TickAsync(_ct);
        var stop = Assert.Single(await _broker.GetOpenOrdersAsync(_ct));
        Assert.Equal((OrderKind.Stop, OrderSide.Sell, position.Quantity, 20000m), (stop.Kind, stop.Side, stop.Quantity, stop.StopPrice));
    }

    [Fact]
    public async Task A_buy_the_account_cannot_pay_is_refused_with_its_okx_code()
    {
        // One whole BTC, more than the account can pay. The refusal from SubmitAsync is discarded,
        // and the result is read from the stored order after the tick.
        var (execution, _) = await _manager.SubmitAsync(new TradeIntent(_btc.Id, "crypto_trend", OrderSide.Buy, 1m,
            OrderPurpose.Entry, Guid.NewGuid()), _ct);
        await _manager.TickAsync(_ct);

        var order = await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT status, reason FROM orders WHERE execution_id = @e", r => (r.Text("status"), r.TextOrNull("reason")), ("e", execution)));
        // The stored order keeps OKX's error code as its reason, with an okx_ prefix.
        Assert.Equal(("rejected", "okx_51008"), order);
    }

    [Fact]
    public async Task The_key_permissions_come_from_the_account_config()
    {
        // CheckKeyAsync can return null, hence the ! before the flags are read; the expected flags
        // come from the demo account's config.
        var permissions = await new Reconciler(_db, _clock, _ledger).CheckKeyAsync(_manager, _ct);

        Assert.Equal((true, true, false), (permissions!.CanRead, permissions.CanTrade, permissions.CanWithdraw));
    }
}
