namespace Torlefen.Data;

/// <summary>A failure to obtain market data from a provider.</summary>
public sealed class MarketDataException(string message, bool retryable = true, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>True when the failure may pass on a later attempt; false for an operating error, which will not.</summary>
    public bool Retryable { get; } = retryable;
}
