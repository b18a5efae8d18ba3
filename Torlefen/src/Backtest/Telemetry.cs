namespace Torlefen.Backtest;

/// <summary>
/// Where a service reports what it does. From the terminal nothing is sent anywhere:
/// <see cref="Off"/> is the only kind there is.
/// </summary>
public sealed class Telemetry
{
    private Telemetry()
    {
    }

    /// <summary>Telemetry that records nothing, for the terminal commands.</summary>
    public static Telemetry Off() => new();
}
