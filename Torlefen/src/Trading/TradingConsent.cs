namespace Torlefen.Trading;

using Torlefen.Platform;

/// <summary>
/// Whether this run was started in a way that allows real money, and where that
/// came from — written down so a refusal can say <i>why</i>.
/// </summary>
public sealed class TradingConsent
{
    /// <summary>
    /// The constructor is private, so From and None are the only ways to get a consent.
    /// </summary>
    private TradingConsent(bool allowLive, string source)
    {
        AllowLive = allowLive;
        Source = source;
    }

    /// <summary>True when the start configuration allows the live environment.</summary>
    public bool AllowLive { get; }

    /// <summary>Where the consent was taken from — named in every refusal.</summary>
    public string Source { get; }

    /// <summary>
    /// The consent this start configuration implies: under <see cref="PlatformKind.Docker"/>
    /// it is attributed to <c>TORLEFEN_ALLOW_LIVE</c>, on the desktop to
    /// <c>allow_live</c> in the configuration.
    /// </summary>
    public static TradingConsent From(StartupConfig startup)
    {
        ArgumentNullException.ThrowIfNull(startup);
        // AllowLive always comes from the startup config; only the source label depends on the
        // platform, and it exists so refusals can name it.
        return new(startup.AllowLive, startup.Platform is PlatformKind.Docker ? "TORLEFEN_ALLOW_LIVE" : "allow_live in config.toml");
    }

    /// <summary>A run with no consent at all — the live environment is refused.</summary>
    public static TradingConsent None { get; } =
        new(false, "nessuna configurazione d'avvio");
}
