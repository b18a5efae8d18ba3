namespace Torlefen.Strategies;

/// <summary>
/// A strategy reads bars, features and state in and gives intents out. It
/// never places orders.
/// </summary>
public interface IStrategy
{
    /// <summary>Stable identifier for attribution and state.</summary>
    string Id { get; }

    /// <summary>Version recorded with trial records.</summary>
    string Version { get; }

    /// <summary>When decisions are evaluated.</summary>
    IReadOnlyList<DecisionTime> Schedule();

    /// <summary>Symbols this strategy wishes to consider from the given inputs.</summary>
    IReadOnlyList<string> Universe(UniverseContext context);

    /// <summary>Intents for the current tick; empty when nothing should change.</summary>
    IReadOnlyList<Intent> Decide(StrategyContext context);
}

/// <summary>A strategy's desired position for one symbol, before risk and execution.</summary>
public enum IntentAction
{
    /// <summary>Target a long holding.</summary>
    Enter,

    /// <summary>Target no holding.</summary>
    Exit,

    /// <summary>Change the size of what is already held.</summary>
    Resize,

    /// <summary>Explicitly leave the symbol as it is.</summary>
    Keep,

    /// <summary>Stay out of a symbol that is not held.</summary>
    Skip,
}
