namespace Torlefen.Trading;

/// <summary>
/// The simulated venue's ledger, and nothing else — the single source of truth for cash, holdings and open
/// orders. It lives in the broker's own database (<see cref="PaperBookStore"/>), so a paper account
/// survives a process restart: restart the service and the portfolio is still there.
/// </summary>
/// <remarks>
/// Fills are not held here as "position state" the way a candidate's <c>BaseCcy</c> was; the portfolio is the
/// cash and holdings below, and everything reported — trades, PnL, the equity history — is reconstituted from
/// the fills and ledger activities, which are records of what the venue did and cannot drift.
/// </remarks>
public sealed class PaperBook
{
    /// <summary>Account cash by currency.</summary>
    public Dictionary<string, decimal> Cash { get; set; } = new();

    /// <summary>Open and resting positions by instrument key, <c>VENUE:BASE/QUOTE</c>.</summary>
    public Dictionary<string, PaperHolding> Holdings { get; set; } = new();

    /// <summary>
    /// Initializers keep these collections non-empty-safe when a stored document omits the
    /// property; an explicit JSON null still replaces them with null.
    /// </summary>
    public List<PaperOrder> Orders { get; set; } = [];

    public List<BrokerFill> Fills { get; set; } = [];

    public List<CashActivity> Activities { get; set; } = [];

    /// <summary>The last revision polled, so quotes observed since then are evaluated exactly once.</summary>
    public long Sequence { get; set; }

    /// <summary>The watermark polling has reached — the end of the block last drained.</summary>
    public DateTimeOffset SeenUntil { get; set; }
}

/// <summary>One position's size and average entry — both "after applying every fill so far".</summary>
public sealed class PaperHolding
{
    public decimal Quantity { get; set; }

    /// <summary>
    /// Meaningful only while Quantity is non-zero.
    /// </summary>
    public decimal AveragePrice { get; set; }
}

/// <summary>
/// An order the simulator has accepted. Kept whole — the request, the ledger rows and the status — because a
/// resting limit is evaluated against quotes that arrive later and the answer depends on all of them.
/// </summary>
public sealed class PaperOrder
{
    public required OrderRequest Request { get; set; }

    public required string BrokerOrderId { get; set; }

    /// <summary>
    /// Holds the enum's zero value until the simulator assigns a status.
    /// </summary>
    public OrderStatus Status { get; set; }

    /// <summary>
    /// Filled is a quantity and FilledValue a value, so their ratio is the average fill price: 2
    /// filled for 210 gives 105.
    /// </summary>
    public decimal Filled { get; set; }

    public decimal FilledValue { get; set; }

    /// <summary>
    /// DateTimeOffset.MinValue until set, which would make ActiveAt fall before every quote.
    /// </summary>
    public DateTimeOffset SubmittedAt { get; set; }

    /// <summary>When a settling order becomes evaluable — <see cref="SubmittedAt"/> plus the drawn latency.</summary>
    public DateTimeOffset ActiveAt { get; set; }

    /// <summary>Whether a standing order still rests — a limit the venue named <c>ACCEPTED</c>/<c>LIVE</c>.</summary>
    public bool Resting { get; set; }

    /// <summary>Whether the order has been through the venue's receipt-time acceptance rule.</summary>
    public bool Evaluated { get; set; }

    public string? Reason { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
