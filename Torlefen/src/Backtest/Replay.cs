using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// One configuration's run: its plan, its backtest report, its daily returns and the
/// slippage it expected.
/// </summary>
public sealed record ProtocolRun(
    string Name,
    string Description,
    TrialPlan Plan,
    BacktestReport Report,
    IReadOnlyList<double> DailyReturns,
    decimal ExpectedSlippageBp);

/// <summary>
/// A qualification kept together with the protocol runs recorded alongside it.
/// </summary>
public sealed record ProtocolOutcome(Qualification Qualification, IReadOnlyList<ProtocolRun> Runs);
