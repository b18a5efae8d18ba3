namespace Torlefen.Data;

/// <summary>
/// Disconnect/reconnect notification for a venue feed.
/// </summary>
public sealed record FeedChanged(string Venue, bool Connected, DateTimeOffset At, string? Reason);

/// <summary>
/// Aggregate counters of collection runs; <see cref="Add"/> sums two results field by field.
/// </summary>
public sealed record CollectionResult(
    int Stored, int Suspect, int Confirmed, int Corrected, int Gaps,
    int Recovered, int Unrecoverable)
{
    /// <summary>
    /// Identity for Add: adding None leaves every count unchanged, so it can start a running total.
    /// </summary>
    public static readonly CollectionResult None = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Builds a new record and leaves both operands unchanged.
    /// </summary>
    public CollectionResult Add(CollectionResult other) => new(
        Stored + other.Stored, Suspect + other.Suspect, Confirmed + other.Confirmed,
        Corrected + other.Corrected, Gaps + other.Gaps,
        Recovered + other.Recovered, Unrecoverable + other.Unrecoverable);
}
