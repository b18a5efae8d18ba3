namespace Torlefen.Trading;

/// <summary>
/// Where OKX runs: the environment, the REST host and the quote currency.
/// </summary>
public sealed record OkxTradingOptions
{
    /// <summary><c>demo</c> or <c>live</c>.</summary>
    public required string Environment { get; init; }

    /// <summary>Host for EEA/EU accounts: the bare host; endpoints carry the full path.</summary>
    public Uri RestUrl { get; init; } = new("https://eea.okx.com");

    /// <summary>Private streaming endpoint for the environment.</summary>
    public Uri PrivateStreamUrl
    {
        get => _privateStreamUrl ?? (Environment == "live"
            ? new Uri("wss://wseea.okx.com/ws/v5/private")
            : new Uri("wss://wseeapap.okx.com/ws/v5/private"));
        init => _privateStreamUrl = value;
    }

    private readonly Uri? _privateStreamUrl;

    /// <summary>The currency prices are quoted in.</summary>
    public string QuoteCurrency { get; init; } = "EUR";

    /// <summary>True for any environment other than live.</summary>
    public bool Demo => Environment != "live";
}
