namespace Torlefen.Supervision;

/// <summary>The kinds of control message the two sides send each other.</summary>
public static class GuardMessageTypes
{
    /// <summary>The engine reporting liveness.</summary>
    public const string Beat = "beat";

    /// <summary>Keys handed to the engine.</summary>
    public const string Keys = "keys";

    /// <summary>The engine announcing that it intends to stop.</summary>
    public const string Stopping = "stopping";

    /// <summary>The supervisor telling the engine to stop.</summary>
    public const string Stop = "stop";
}

/// <summary>What the engine is doing.</summary>
public static class GuardStages
{
    public const string Starting = "starting";

    /// <summary>
    /// Same text as TrialStatuses.Running. Compare stages against this class's constants.
    /// </summary>
    public const string Running = "running";

    public const string Waiting = "waiting";
}
