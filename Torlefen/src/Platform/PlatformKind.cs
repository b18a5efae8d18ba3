namespace Torlefen.Platform;

/// <summary>Where the service runs.</summary>
public enum PlatformKind
{
    /// <summary>
    /// default(PlatformKind) is Docker, so an unset value reads as Docker.
    /// </summary>
    Docker,
    Desktop,
}
