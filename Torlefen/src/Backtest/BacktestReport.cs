/*
 * Holds the full outcome of one backtest trial as an immutable positional record: identity,
 * metrics beside a benchmark, costs, variants, validation checks, equity curve and trades. It
 * round-trips through JSON with the shared options in TrialPlan.Json, so FromJson reads text from
 * ToJson under the same settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Backtest;

/// <summary>The shareable record of one backtest trial, identified by <see cref="TrialId"/> and <see cref="PlanHash"/>.</summary>
public sealed record BacktestReport(
    Guid TrialId,
    string Strategy,
    string StrategyName,
    string StrategyVersion,
    string PlanHash,
    string DataFingerprint,
    string Currency,
    int PeriodsPerYear,
    int Sessions,
    IReadOnlyList<ReportInstrument> Instruments,
    string Chosen,
    BacktestMetrics Metrics,
    BacktestMetrics Benchmark,
    IReadOnlyList<ReportCosts> Costs,
    IReadOnlyList<ReportVariant> Variants,
    ReportWalkForward WalkForward,
    ReportCombinatorial Combinatorial,
    ReportOverfitting Overfitting,
    DeflatedSharpe DeflatedSharpe,
    int TrialsCounted,
    ReportLookAhead LookAhead,
    IReadOnlyList<ReportCheck> Checks,
    bool Passed,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<ReportPoint> Curve,
    IReadOnlyList<BacktestTrade> Trades,
    IReadOnlyDictionary<string, int> Notes,
    DateTimeOffset ComputedAt,
    double Seconds)
{
    /// <summary>Serializes the report to JSON with the trial plan's serializer options.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, TrialPlan.Json);

    /// <summary>
    /// The JSON literal null makes Deserialize return null, which becomes a JsonException here, so
    /// callers get either a report or an exception. Malformed text makes the serializer throw.
    /// </summary>
    public static BacktestReport FromJson(string text) => JsonSerializer.Deserialize<BacktestReport>(text, TrialPlan.Json) ?? throw new JsonException("Empty report");
}
