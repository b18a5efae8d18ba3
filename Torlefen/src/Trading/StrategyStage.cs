namespace Torlefen.Trading;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The four stages a strategy passes through before it may trade real money —
/// observation, simulation, reduced, and real. They are kept apart physically:
/// every stage has its own account, so a simulated fill never sits in the same
/// journal as a real one and a strategy cannot act on the wrong side by
/// accident.
/// </summary>
public static class StrategyStages
{
    /// <summary>Watching the market; it places no orders and runs no account at all.</summary>
    public const string Observation = "observation";

    /// <summary>Orders are routed into the account's paper ledger, never the exchange.</summary>
    public const string Simulation = "simulation";

    /// <summary>The deployment allocation, reduced until the account has proven itself with real fills.</summary>
    public const string Reduced = "reduced";

    /// <summary>Full deployment, full authority.</summary>
    public const string Real = "real";

    /// <summary>Every stage in the order a strategy climbs them.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { Observation, Simulation, Reduced, Real };

    /// <summary>The share of a strategy's deployment allowance a reduced strategy may spend, 25%.</summary>
    public const decimal ReducedShare = 0.25m;

    /// <summary>Whether a strategy in this stage places real orders.</summary>
    public static bool IsLive(string stage) => stage is Reduced or Real;

    /// <summary>The stage's human-readable name — Italian, as it is shown to the operator.</summary>
    public static string Label(string stage) => stage switch
    {
        Observation => "osservazione",
        Simulation => "simulazione",
        Reduced => "reale ridotto",
        Real => "reale",
        _ => stage,
    };
}

/// <summary>
/// What the operator was shown, and what they were asked to confirm, when a
/// strategy was qualified for real money — the backtest report and the
/// manifest drawn from it.
/// Every figure in it is taken from simulations that ran; nothing is derived,
/// so the record never argues with what the operator saw.
/// </summary>
public sealed record Qualification
{
    /// <summary>The manifest's field names, as they are stored and transmitted.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Whether every gate held. A manifest cannot be written around a failed
    /// gate: the promotion endpoint refuses one whose report does not pass.
    /// </summary>
    public required bool Passed { get; init; }

    /// <summary>The report's verdict line.</summary>
    public required string Verdict { get; init; }

    /// <summary>
    /// The report exactly as the operator read it — the acceptance text that
    /// gets stored against the account, so what was signed can be recalled
    /// verbatim.
    /// </summary>
    public required string Report { get; init; }

    /// <summary>The hash of the exact backtest plan the manifest refers to, if it carries one.</summary>
    public string? PlanHash { get; init; }

    /// <summary>The co-optimised parameter set the report was run with, as JSON.</summary>
    public string? Parameters { get; init; }

    /// <summary>Deepest worst-case drawdown across the stress scenarios — a fraction.</summary>
    public decimal MaxDrawdown { get; init; }

    /// <summary>Mean slippage assumed across the Monte Carlo paths, in basis points.</summary>
    public decimal ExpectedSlippageBp { get; init; }

    /// <summary>Round-trip fee plus slippage the simulations were charged — a fraction of an order.</summary>
    public decimal RoundTripCost { get; init; }

    /// <summary>
    /// The 5th-percentile equity path of the Monte Carlo run, one value per
    /// step — the worst plausible economic path the manifest promises.
    /// </summary>
    public IReadOnlyList<double> ExpectedPathP5 { get; init; } = [];
}

/// <summary>
/// Where a strategy stands in the promotion ladder.
/// A strategy is born in observation and never leaves it without an explicit,
/// recorded decision; demotion is automatic and logged (risk_* / promotion_*
/// decision codes).
/// </summary>
/// <param name="Strategy">The qualified strategy's display name — already the registry's, as Gate 5 found it.</param>
/// <param name="AccountId">The simulation account (torlefen-api owns this table).</param>
/// <param name="LiveAccountId">The real-money account, created on promotion past simulation; null until then.</param>
/// <param name="Stage">One of <see cref="StrategyStages"/>; advances only upward, and only by its own steps.</param>
/// <param name="ExitOnly">Set by pack reconciliation when a strategy goes missing: it may exit, never enter.</param>
/// <param name="LiveConfirmedAt">Stamped when the operator confirms going live, so the reduced→real threshold is judged only on fills after that moment; null until then.</param>
/// <param name="StageSince">When the strategy entered its current stage — the observation soak is measured from here; null for a strategy that has never been promoted (born at <c>_go_live</c> in that stage).</param>
/// <param name="StageReason">Why the current stage was reached — the decision log's stage-event text, verbatim. Also carries a demotion's reason, which no decision-log row holds; null unless the last change came from the promotion path or <see cref="StrategyQualifier.Demote"/> recorded one.</param>
/// <param name="Share">The fraction of the deployment allowance the strategy may spend as its capital.</param>
/// <param name="Capital">The capital the strategy may spend at its current stage.</param>
/// <param name="Qualification">What the operator was shown, and what they accepted, when the strategy was qualified; null while still in observation.</param>
public sealed record StrategyStage(
    string Strategy,
    Guid? AccountId,
    Guid? LiveAccountId,
    string Stage,
    bool ExitOnly,
    DateTimeOffset? LiveConfirmedAt,
    DateTimeOffset? StageSince,
    string? StageReason,
    decimal Share,
    decimal Capital,
    Qualification? Qualification)
{
    /// <summary>
    /// The account orders are routed into at this stage — the only account a
    /// strategy can place an order on, so these conditions decide where an
    /// order goes rather than defaulting across: a strategy in simulation has
    /// no real account yet, so routing an order to one would touch a wallet
    /// it has no business near.
    /// </summary>
    public Guid? OrdersAccount => Stage switch
    {
        StrategyStages.Observation => null,
        StrategyStages.Simulation => AccountId,
        _ => LiveAccountId,
    };

    /// <summary>Whether the strategy runs in parallel on a simulation account alongside a live one.</summary>
    public bool HasTwin => StrategyStages.IsLive(Stage);
}

/// <summary>
/// QualificationGate's bill: one gate's outcome, phrased the way it is shown
/// and recorded. Equality is the record's own — two reports with the same
/// lines are the same report.
/// In this project's language and determinism rules because the operator
/// reads the report, and what was accepted is compared, logged and stored
/// verbatim.
/// </summary>
public sealed record Requirement(string Key, string Label, string Value, string Target, bool Met);

/// <summary>
/// Gate 8: a demotion condition that evaluated true — what was observed, and
/// the reason that goes into stage_reason (decision-log voice). Demotions are
/// automatic and logged; promotions never are.
/// </summary>
public sealed record DemotionCondition(string Key, string Message);
