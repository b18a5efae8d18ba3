/*
 * Pairs a pass flag with the list of text lines reported.
 */
namespace Torlefen.Supervision;

public sealed record DrillResult(bool Passed, IReadOnlyList<string> Lines);
