namespace Torlefen.Trading;

/// <summary>The account slots the paper world holds at once.</summary>
public static class AccountModes
{
    /// <summary>The full account.</summary>
    public const string Normal = "normal";

    /// <summary>The small capital account.</summary>
    public const string Prudent = "prudent";
}

/// <summary>Why a standing order's work against fresh data ended.</summary>
public static class LiveReasons
{
    /// <summary>Late: only protective exits still apply.</summary>
    public const string LateExitsOnly = "late_exits_only";

    public const string EntryExpired = "entry_expired";

    /// <summary>The price moved past the drift tolerance.</summary>
    public const string PriceMoved = "price_moved";

    public const string MissingBars = "missing_bars";
    public const string Superseded = "superseded";
    public const string OrderInProgress = "order_in_progress";
    public const string NothingHeld = "nothing_held";

    /// <summary>Reconcile healed the book, which moved past what was planned.</summary>
    public const string Recovered = "recovered";

    /// <summary>Startup found a standing order that nothing owns any longer.</summary>
    public const string Restart = "restart";
}

/// <summary>Why an intent produced no order.</summary>
public static class OrderReasons
{
    /// <summary>
    /// Several values differ from their names: InstrumentClosed is "instrument_not_live" and
    /// PrudentMode is "account_prudent". Search by constant.
    /// </summary>
    public const string ZeroQuantity = "zero_quantity";
    public const string BelowMinimumSize = "below_min_size";
    public const string BelowMinimumNotional = "below_min_notional";
    /// <summary>
    /// Same text as BacktestReasons.NoPrice.
    /// </summary>
    public const string NoPrice = "no_price";
    public const string InstrumentClosed = "instrument_not_live";
    public const string PrudentMode = "account_prudent";
    public const string NotOurs = "not_ours";
}

/// <summary>Which direction an order moves.</summary>
public enum OrderSide
{
    /// <summary>
    /// default(OrderSide) is Buy, so an unset side reads as a buy.
    /// </summary>
    Buy,
    Sell,
}

/// <summary>An order's current standing with the venue.</summary>
public enum OrderStatus
{
    /// <summary>
    /// default(OrderStatus) is Created. Inserting a member would renumber Submitted and everything
    /// after it.
    /// </summary>
    Created,
    Submitted,
    PartiallyFilled,
    Filled,
    /// <summary>
    /// Spelled like ExecutionStates.Canceled, whose value is "canceled".
    /// </summary>
    Canceled,
    Rejected,
    Expired,
}

/// <summary>The states a planned order moves through.</summary>
public static class PlannedStates
{
    /// <summary>Waiting for the automatic dispatch or a manual check.</summary>
    public const string Pending = "pending";

    /// <summary>Already handed to the venue.</summary>
    public const string Submitted = "submitted";

    /// <summary>A guard said no.</summary>
    public const string Refused = "refused";

    public const string Expired = "expired";
    public const string Dropped = "dropped";
    /// <summary>
    /// "superseded" is also LiveReasons.Superseded. A planned state and a live reason share the
    /// word.
    /// </summary>
    public const string Superseded = "superseded";
}

/// <summary>
/// How a release pass closes a planned order (the status), and why (the outcome). A status of
/// Planned leaves the order pending for a later pass.
/// </summary>
public static class PlanStatus
{
    public const string Planned = PlannedStates.Pending;
    public const string Submitted = PlannedStates.Submitted;
    public const string Skipped = PlannedStates.Dropped;
    public const string Expired = PlannedStates.Expired;

    /// <summary>An order under the same reference was already sent.</summary>
    public const string Unlinked = "unlinked";

    public const string ValidityElapsed = LiveReasons.EntryExpired;
    public const string Halted = "halted";

    /// <summary>Carried to a later pass, waiting for the opening price.</summary>
    public const string Carried = "carried";

    public const string NoPrice = OrderReasons.NoPrice;
    public const string SubmitFailed = "submit_failed";
}

/// <summary>Why a decision or a planned order went no further.</summary>
public static class DecisionCodes
{
    public const string NoInstrument = "unknown_instrument";
    public const string NoOrderAccount = "no_order_account";
}

/// <summary>The user's answers to a reconciliation conflict.</summary>
public enum ReconcileChoice
{
    /// <summary>Rewrite the local ledger to equal the external account.</summary>
    AlignWithAccount,

    /// <summary>Leave the difference out.</summary>
    ExcludeHoldings,

    /// <summary>The same answer as <see cref="AlignWithAccount"/>, as the accounts page names it.</summary>
    RealignTracking = AlignWithAccount,
}

/// <summary>The ways a check of bot orders can end.</summary>
public static class ReconcileOutcomes
{
    /// <summary>Both sides agreed.</summary>
    public const string Clean = "clean";

    /// <summary>The book was dirty and the check aligned it from the venue.</summary>
    public const string Healed = "healed";

    /// <summary>Dirty and the user has to choose.</summary>
    public const string Different = "different";

    public const string Unreachable = "unreachable";
    public const string UserAligned = "user_aligned";
    public const string UserExcluded = "user_excluded";
}

/// <summary>Whether a position's protective stop has been hit.</summary>
public enum StopCheck
{
    /// <summary>
    /// Clear is declared first, so default(StopCheck), e.g. an unset field, reads as Clear rather
    /// than Unknown.
    /// </summary>
    Clear,

    /// <summary>Past the stop.</summary>
    Breached,

    Wait,
    Unknown,
}

/// <summary>The accounting convention a close is matched under.</summary>
public enum LotMethod
{
    /// <summary>Most recent first.</summary>
    Lifo,

    /// <summary>Oldest first.</summary>
    Fifo,
}

/// <summary>Why an order exists, which determines how it may be blocked.</summary>
public enum OrderPurpose
{
    /// <summary>
    /// default(OrderPurpose) is Entry, so an order built without a purpose counts as an entry.
    /// </summary>
    Entry,

    /// <summary>A planned reduction.</summary>
    Exit,

    Stop,
    Protective,
}

/// <summary>The ways an order can be priced.</summary>
public enum OrderKind
{
    /// <summary>
    /// default(OrderKind) is Limit, so an unset kind reads as a limit order.
    /// </summary>
    Limit,
    Market,

    /// <summary>A resting stop trigger.</summary>
    Stop,
}

/// <summary>How long an order may rest at the venue before it is withdrawn.</summary>
public enum TimeInForce
{
    /// <summary>This session only.</summary>
    Day,

    /// <summary>Until filled or cancelled.</summary>
    Gtc,

    /// <summary>Immediate or cancelled.</summary>
    Ioc,
}
