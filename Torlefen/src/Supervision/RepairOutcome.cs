namespace Torlefen.Supervision;

/// <summary>
/// What a repair did on one account.
/// </summary>
/// <param name="Lines">What there was to say, in the guard's own words.</param>
/// <param name="Placed">The stops it put up.</param>
/// <param name="Ok">False when the broker refused a stop.</param>
public sealed record RepairOutcome(IReadOnlyList<string> Lines, IReadOnlyList<PlacedStop> Placed, bool Ok);
