namespace Torlefen.Diagnostics;

/// <summary>The kinds of sample row.</summary>
public static class SampleKinds
{
    /// <summary>Recorded once when the engine starts.</summary>
    public const string Start = "start";

    /// <summary>Recorded on the timer.</summary>
    public const string Periodic = "periodic";
}
