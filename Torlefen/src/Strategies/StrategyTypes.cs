namespace Torlefen.Strategies;

/// <summary>Which end of the session a decision is anchored to.</summary>
public enum DecisionAnchor
{
    /// <summary>
    /// Declared Close first, the reverse of MarketAnchor, so the two enums' numbers don't line up.
    /// Convert by name, never by casting.
    /// </summary>
    Close,
    Open,
}

/// <summary>Machine reasons recorded when the shared stage lowers a strategy's intents.</summary>
public static class CorrectiveReasons
{
    public const string CryptoRegimeAverage = "crypto_regime_below_average";
    public const string CryptoRegimeVolatility = "crypto_regime_high_volatility";
    public const string CalendarEvent = "calendar_event";
}

/// <summary>
/// One shared stage between a strategy's intents and the sizing engine. It may
/// preserve, downgrade or drop an intent.
/// </summary>
public interface IIntentStage
{
    string Name { get; }

    /// <summary>
    /// The result may be shorter than the input, since a stage can drop intents. An empty result
    /// drops them all.
    /// </summary>
    IReadOnlyList<Intent> Apply(StrategyContext context, IReadOnlyList<Intent> intents);
}
