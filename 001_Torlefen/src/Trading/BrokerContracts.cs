using System.Threading;
using System.Threading.Tasks;

namespace Torlefen.Trading;

/// <summary>The journal states an order moves through.</summary>
public static class ExecutionStates
{
    /// <summary>Accepted, not yet done.</summary>
    public const string Working = "working";

    /// <summary>Finished.</summary>
    public const string Done = "done";

    /// <summary>Cancelled before it filled.</summary>
    public const string Canceled = "canceled";
}

/// <summary>The seam to one authenticated venue session.</summary>
public interface IBrokerAccount
{
    /// <summary>Venue identifier, matching the data source's venue.</summary>
    string Venue { get; }

    /// <summary>The environment token: live, paper, demo.</summary>
    string Environment { get; }

    /// <summary>Session compatibility and declared account limits.</summary>
    BrokerCapabilities Capabilities { get; }

    /// <summary>Venue time, for the clock-skew measurement.</summary>
    Task<DateTimeOffset> ServerTimeAsync(CancellationToken cancellationToken);

    /// <summary>Account identity and capability.</summary>
    Task<AccountSnapshot> GetAccountAsync(CancellationToken cancellationToken);

    /// <summary>Positions, consolidated by instrument.</summary>
    Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken cancellationToken);

    /// <summary>Orders not yet done anywhere.</summary>
    Task<IReadOnlyList<BrokerOrder>> GetOpenOrdersAsync(CancellationToken cancellationToken);

    /// <summary>Submits one order.</summary>
    Task<BrokerOrder> SubmitOrderAsync(OrderRequest request, CancellationToken cancellationToken);

    /// <summary>Withdraws one order the venue may already have forgotten.</summary>
    Task CancelOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken);

    /// <summary>Looks one order up by our own idempotency parameter.</summary>
    Task<BrokerOrder> GetOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken);

    /// <summary>Fills since a venue timestamp.</summary>
    Task<IReadOnlyList<BrokerFill>> GetFillsAsync(DateTimeOffset since, CancellationToken cancellationToken);

    /// <summary>Cash, fees, dividends, interest, funding and other transfers.</summary>
    Task<IReadOnlyList<CashActivity>> GetCashActivitiesAsync(
        DateTimeOffset since, CancellationToken cancellationToken);

    /// <summary>Trade and withdrawal flags needed by no-leverage and no-transfer checks.</summary>
    Task<KeyPermissions> GetKeyPermissionsAsync(CancellationToken cancellationToken);

    /// <summary>Trade updates as they arrive.</summary>
    IAsyncEnumerable<OrderUpdate> StreamOrderUpdatesAsync(CancellationToken cancellationToken);
}

/// <summary>The persisted pieces behind paper execution.</summary>
public interface IPaperBookStore
{
    /// <summary>
    /// Returns the whole book at once. The store offers no way to read a single part.
    /// </summary>
    Task<PaperBook> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes the whole book rather than a change to it.
    /// </summary>
    Task SaveAsync(PaperBook book, CancellationToken cancellationToken);
}
