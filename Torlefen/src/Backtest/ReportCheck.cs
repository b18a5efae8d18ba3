/*
 * Holds one check result as an immutable positional record; nullable Value and Passed let a check
 * carry no measurement or verdict.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torlefen.Backtest;

[SuppressMessage("Design", "CA1515:Consider making public types internal",
    Justification = "Used by the backtest acceptance report to publish AcceptanceManifest JSON for backtest.ps1.")]
public sealed record ReportCheck(
    string Key,
    string Name,
    double? Value,
    string Comparison,
    double Threshold,
    string? Unit,
    bool? Passed);
