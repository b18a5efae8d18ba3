namespace Torlefen.Platform;

/// <summary>Where the service runs.</summary>
public enum PlatformKind
{
    /// <summary>
    /// default(PlatformKind) is Docker, so an unset value reads as Docker.
    /// </summary>
    Docker,
    Desktop,

    /// <summary>Older names of the same two: a generic (container) host and the Windows desktop.</summary>
    Generic = Docker,
    Windows = Desktop,
}
