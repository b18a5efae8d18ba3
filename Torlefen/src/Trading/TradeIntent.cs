namespace Torlefen.Trading;

/// <summary>
/// An order intent at the ground floor. The domain names what should happen;
/// the gate decides (or refuses) before money moves. Deliberately small: no
/// proposal -> Trading translation, no account reference. Any proposal may
/// exist; only an execution adapter may turn an approved intent into money.
///
/// A live intent is one that reached the ground floor. There is no "what if"
/// intent and no analysis intent (A23, A20).
/// </summary>
public sealed record TradeIntent(
    Guid InstrumentId,
    string Strategy,
    OrderSide Side,
    decimal Quantity,
    OrderPurpose Purpose,
    Guid DecisionId)
{
    public bool StartAggressive { get; init; }
    public decimal? StopLevel { get; init; }
    /// <summary>The planned order this intent carries out, when there is one: its key, not the decision's, names the orders.</summary>
    public Guid? PlannedId { get; init; }
}

public sealed record GateResult(decimal Quantity, string? Refusal, IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// Refusal stays null only on a pass; that null is what marks approval.
    /// </summary>
    public static GateResult Pass(decimal quantity) => new(quantity, null, []);
    /// <summary>
    /// A refusal carries zero quantity, and its reason doubles as the sole entry in Reasons, so
    /// callers can read either field.
    /// </summary>
    public static GateResult Refuse(string reason) => new(0m, reason, [reason]);
}

/// <summary>A named bank account (A28). Its decisions are its own; the other account's books stay separate.</summary>
public sealed record AccountContext(
    Guid AccountId,
    string Name,
    string Broker,
    string Environment,
    string Currency);

/// <summary>
/// A planned order as it is released: what the strategy decided, to be sized on what is held
/// when it goes out.
/// </summary>
public sealed record OrderContract(
    Guid Id,
    string Strategy,
    Guid AccountId,
    Torlefen.Data.Instrument Instrument,
    OrderSide Side,
    OrderPurpose Purpose,
    decimal TargetWeight,
    decimal Reference,
    decimal? StopLevel,
    decimal? StopOffset,
    string Reason,
    Guid DecisionId,
    decimal Quantity,
    bool ExitAll);
