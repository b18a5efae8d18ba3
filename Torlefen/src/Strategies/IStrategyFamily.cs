namespace Torlefen.Strategies;

/// <summary>
/// No check here ties Default or the Grid values to Min..Max, or to whole numbers when Whole is
/// set.
/// </summary>
public sealed record ParameterSpec(
    string Name,
    string Label,
    decimal Default,
    IReadOnlyList<decimal> Grid,
    decimal Min,
    decimal Max,
    bool Whole = false
);

public interface IStrategyFamily
{
    string Id { get; }
    string Version { get; }
    string Name { get; }
    string Description { get; }
    IReadOnlyList<ParameterSpec> Parameters { get; }
    /// <summary>
    /// Accepts has a default body, so a family that declares no constraint does not implement it.
    /// </summary>
    IStrategy Create(StrategyParameters parameters);

    // SRD §10.8.2: a family may declare that it operates only under a
    // given symbol/grid configuration. Default = no constraint.
    bool Accepts(StrategyParameters parameters) => true;
}

/// <summary>Explicit no-op: the downstream stage exists but does nothing.</summary>
public sealed class PassThroughStage(string name) : IIntentStage
{
    public string Name { get; } = name;
    /// <summary>
    /// Returns the same list instance, unchanged, and ignores the context.
    /// </summary>
    public IReadOnlyList<Intent> Apply(StrategyContext context, IReadOnlyList<Intent> intents) => intents;
    /// <summary>
    /// Holds no state beyond its name, so one shared instance per stage serves every caller.
    /// </summary>
    public static PassThroughStage Correctives { get; } = new("correctives");
    public static PassThroughStage Risk { get; } = new("risk");
}
