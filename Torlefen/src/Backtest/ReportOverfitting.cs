/*
 * Stores overfitting counts and a Probability as an immutable record, with no range checks on any
 * field.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torlefen.Backtest;

[SuppressMessage("Design", "CA1515:Consider making public types internal",
    Justification = "Used by the backtest acceptance report to publish AcceptanceManifest JSON for backtest.ps1.")]
public sealed record ReportOverfitting(
    int Groups,
    int Combinations,
    int Variants,
    double Probability);
