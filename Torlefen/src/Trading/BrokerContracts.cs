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
    Task<BrokerOrder?> GetOrderAsync(string clientOrderId, string symbol, CancellationToken cancellationToken);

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
    Task<PaperBook?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes the whole book rather than a change to it.
    /// </summary>
    Task SaveAsync(PaperBook book, CancellationToken cancellationToken);
}

/// <summary>One report from a broker's order stream: the order as it stands now, and the fill that moved it, if any.</summary>
public sealed record OrderUpdate(BrokerOrder Order, BrokerFill? Fill);

/// <summary>What a broker allows and how it behaves, where the order work must adapt to it.</summary>
public sealed record BrokerCapabilities
{
    /// <summary>Fractional quantities are accepted.</summary>
    public bool Fractional { get; init; }

    /// <summary>A stop on a fractional quantity lives for the day only.</summary>
    public bool FractionalStopsAreDayOnly { get; init; }

    /// <summary>A buy and a sell of the same instrument cannot rest at the same time.</summary>
    public bool OppositeSideBlocked { get; init; }

    /// <summary>Maker-only limit orders are offered.</summary>
    public bool PostOnly { get; init; }

    /// <summary>The fee of a buy may be taken in the instrument bought.</summary>
    public bool FeeInKind { get; init; }

    /// <summary>Stops are trigger orders that hold no quantity until they fire.</summary>
    public bool StopsAreTriggerOrders { get; init; }
}

/// <summary>The account as the broker reports it: equity and cash in the account's currency.</summary>
public sealed record AccountSnapshot(
    string Currency,
    decimal Equity,
    IReadOnlyDictionary<string, decimal> Cash,
    DateTimeOffset At)
{
    /// <summary>What can be spent without borrowing, where the broker says.</summary>
    public decimal? BuyingPower { get; set; }
}

/// <summary>One instrument held at the broker.</summary>
public sealed record BrokerPosition(string Symbol, decimal Quantity, decimal? AveragePrice);

/// <summary>A movement of cash that is not a fill; the kinds are <see cref="CashActivityKinds"/>.</summary>
public sealed record CashActivity(string? Id, string Kind, decimal Amount, string Currency, DateTimeOffset At)
{
    /// <summary>The instrument a dividend or a fee belongs to.</summary>
    public string? Symbol { get; init; }
}

/// <summary>What the keys of an account may do, with a note for the user.</summary>
public sealed record KeyPermissions(bool CanRead, bool CanTrade, bool CanWithdraw, string Note);

/// <summary>A broker could not be reached or answered with a failure.</summary>
public class BrokerException(string message, bool isTransient = false, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>True when the same call may succeed later.</summary>
    public bool Retryable { get; } = isTransient;
}

/// <summary>The broker refused an order; <see cref="Code"/> is the reason, as a code.</summary>
public sealed class OrderRejectedException(string message, string code) : BrokerException(message)
{
    public string Code { get; } = code;
}
