/*
 * Carries split settings and per-path Sharpe values as an immutable record; MeanSharpe,
 * WorstSharpe and PositiveShare are stored as given, not computed from PathSharpes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torlefen.Backtest;

[SuppressMessage("Design", "CA1515:Consider making public types internal",
    Justification = "Used by the backtest acceptance report to publish AcceptanceManifest JSON for backtest.ps1.")]
public sealed record ReportCombinatorial(
    int Groups,
    int TestGroups,
    int Splits,
    int Purge,
    int Embargo,
    IReadOnlyList<double> PathSharpes,
    double MeanSharpe,
    double WorstSharpe,
    double PositiveShare);
