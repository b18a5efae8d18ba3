using System.Diagnostics.CodeAnalysis;

namespace Torlefen.Platform;

/// <summary>
/// What the program needs before anything else can start: where the data live, which database,
/// which key and port. Built by <see cref="DockerPlatform.Load"/> or <see cref="DesktopPlatform.Load"/>;
/// whatever is wrong is listed in <see cref="Problems"/> instead of thrown.
/// </summary>
public sealed class StartupConfig
{
    public PlatformKind Platform { get; init; }
    public required DataDirectory Data { get; init; }

    /// <summary>Null when the database is not (correctly) configured or on the desktop's first run.</summary>
    public DbSettings? Db { get; init; }

    public required TimeZoneInfo TimeZone { get; init; }
    public int Port { get; init; } = 8787;
    public bool AllowNetwork { get; init; }
    public bool AllowLive { get; init; }

    /// <summary>Docker's initial password; null on the desktop.</summary>
    public string? AdminPassword { get; init; }

    public required ISecretKeyStore SecretKey { get; init; }
    public int Puid { get; init; }
    public int Pgid { get; init; }
    public string? HeartbeatUrl { get; init; }

    /// <summary>Broker, Telegram and data keys given as environment variables, by name.</summary>
    public IReadOnlyDictionary<string, string> EnvironmentKeys { get; init; } = new Dictionary<string, string>();

    public List<ConfigProblem> Problems { get; init; } = [];

    /// <summary>The desktop has no config.toml yet: the first-run wizard writes it.</summary>
    public bool NeedsFirstRun { get; init; }

    /// <summary>Enough to open the database and start.</summary>
    [MemberNotNullWhen(true, nameof(Db))]
    public bool IsComplete => Db is not null && Problems.Count == 0 && !NeedsFirstRun;

    /// <summary>Where the research archives (downloaded history) are kept.</summary>
    public string? ResearchDir => Data.Research;
}

/// <summary>One thing wrong with the start configuration: the setting, what is wrong, and how to fix it.</summary>
public sealed record ConfigProblem(string Setting, string What, string Remedy);
