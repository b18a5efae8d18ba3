namespace Torlefen.Trading;

/// <summary>
/// The three worlds trading can run in.
/// </summary>
public static class TradingEnvironments
{
    public const string Simulation = "simulation";
    public const string Demo = "demo";
    public const string Live = "live";

    /// <summary>
    /// This is an exact, case-sensitive match, so "Live" is unknown. Only these three words have an
    /// order id letter.
    /// </summary>
    public static bool IsKnown(string value) => value is Simulation or Demo or Live;

    /// <summary>"simulated" funds versus "real" ones, for the GUI wording.</summary>
    public static string World(string environment) => environment == Live ? "real" : "simulated";
}
