namespace Torlefen.Supervision;

/// <summary>
/// What the guard hands the launcher of one engine.
/// </summary>
/// <param name="Fault">Whether the drill's fault is passed on.</param>
/// <param name="OnMessage">Where the engine's messages go.</param>
public sealed record EngineStart(bool Fault, Action<GuardMessage> OnMessage);
