namespace Torlefen.Trading;

/// <summary>
/// Where Alpaca trading runs: the environment, the REST host and the order stream.
/// </summary>
public sealed record AlpacaTradingOptions
{
    private readonly Uri? _restUrl;
    private readonly Uri? _streamUrl;

    /// <summary><c>demo</c> (Alpaca's paper account) or <c>live</c>.</summary>
    public required string Environment { get; init; }

    /// <summary>The bare host; endpoints carry the full path.</summary>
    public Uri RestUrl
    {
        get => _restUrl ?? new Uri(Environment == "live" ? "https://api.alpaca.markets" : "https://paper-api.alpaca.markets");
        init => _restUrl = value;
    }

    /// <summary>The stream of trade updates for the environment.</summary>
    public Uri StreamUrl
    {
        get => _streamUrl ?? new Uri(Environment == "live" ? "wss://api.alpaca.markets/stream" : "wss://paper-api.alpaca.markets/stream");
        init => _streamUrl = value;
    }
}
