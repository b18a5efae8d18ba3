namespace Torlefen.Brokers;

/// <summary>
/// Where the OKX broker is allowed to reach.
/// </summary>
/// <remarks>
/// OKX serves Europe through a separate domain from the global exchange,
/// and the REST base has to follow the venue.
/// </remarks>
public sealed record OkxOptions
{
    /// <summary>Base of the REST interface.</summary>
    public Uri RestUrl { get; init; } = new("https://eea.okx.com");

    /// <summary>
    /// The public websocket stream — tickers, books and instruments.
    /// </summary>
    public Uri PublicStreamUrl { get; init; } = new("wss://wseea.okx.com/ws/v5/public");

    /// <summary>The business stream, which carries the candles.</summary>
    public Uri BusinessStreamUrl { get; init; } = new("wss://wseea.okx.com/ws/v5/business");

    /// <summary>
    /// Whether this is the demo-trading venue: the stream URLs change and
    /// the demo header goes on every request.
    /// </summary>
    public bool Demo { get; init; }

    /// <summary>
    /// Quote currency the candidate universe is drawn in.
    /// </summary>
    public string QuoteCurrency { get; init; } = "EUR";

    /// <summary>How long the socket may be silent before a ping is owed.</summary>
    public TimeSpan PingAfter { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Options for OKX's demo venue. The REST base stays the same, the
    /// streams move to the demo hosts, and what identifies the session is
    /// the header added to each request.
    /// </summary>
    public static OkxOptions ForDemo() => new()
    {
        Demo = true,
        PublicStreamUrl = new Uri("wss://wseeapap.okx.com/ws/v5/public"),
        BusinessStreamUrl = new Uri("wss://wseeapap.okx.com/ws/v5/business"),
    };
}
