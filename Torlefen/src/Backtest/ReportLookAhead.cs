/*
 * Records look-ahead decision counts and examples; the verdict is derived from Changed, not
 * stored.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torlefen.Backtest;

[SuppressMessage("Design", "CA1515:Consider making public types internal",
    Justification = "Used by the backtest acceptance report to publish AcceptanceManifest JSON for backtest.ps1.")]
public sealed record ReportLookAhead(
    IReadOnlyList<DateOnly> Cutoffs,
    int Decisions,
    int Changed,
    IReadOnlyList<string> Examples)
{
    /// <summary>
    /// Recomputed on each read: Changed 0 gives true, Changed 1 gives false.
    /// </summary>
    public bool Passed => Changed == 0;
}
