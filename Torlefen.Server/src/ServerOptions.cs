/*
 * Splits the command line into platform, data directory, demo flag and the remaining arguments,
 * which are passed on to ASP.NET. The platform falls back to environment variables, and LoadConfig
 * uses it to choose the Docker or Desktop loader. Parse does not validate; a trailing --platform
 * with no value is simply handed on as an ASP.NET argument, which is why Problem exists.
 */
using Torlefen.Platform;

namespace Torlefen.Server;

internal sealed record ServerOptions(PlatformKind Platform, string? DataDir, bool Demo, string[] AspNetArgs)
{
    public static ServerOptions Parse(string[] args, IReadOnlyDictionary<string, string?> environment)
    {
        var rest = new List<string>();
        PlatformKind? platform = null;
        string? dataDir = null;
        var demo = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Any value other than docker, in any case, selects Desktop, e.g. "--platform
                // linux" gives Desktop.
                case "--platform" when i + 1 < args.Length:
                    platform = args[++i].Equals("docker", StringComparison.OrdinalIgnoreCase)
                        ? PlatformKind.Docker : PlatformKind.Desktop;
                    break;
                case "--data-dir" when i + 1 < args.Length:
                    // Relative paths resolve against the current working directory at parse time.
                    dataDir = Path.GetFullPath(args[++i]);
                    break;
                case "--demo":
                    demo = true;
                    break;
                default:
                    rest.Add(args[i]);
                    break;
            }
        }
        // The command line beats TORLEFEN_PLATFORM. A missing or unknown value falls back to the
        // container flag, then to Desktop.
        platform ??= environment.GetValueOrDefault("TORLEFEN_PLATFORM")?.ToLowerInvariant() switch
        {
            "docker" => PlatformKind.Docker,
            "desktop" => PlatformKind.Desktop,
            _ => environment.GetValueOrDefault("DOTNET_RUNNING_IN_CONTAINER") == "true"
                ? PlatformKind.Docker : PlatformKind.Desktop
        };
        return new ServerOptions(platform.Value, dataDir, demo, [.. rest]);
    }

    /// <summary>
    /// What is wrong with the common options of a terminal command (<c>--platform docker|desktop</c>,
    /// <c>--data-dir &lt;cartella&gt;</c>), or null; the commands check it before <see cref="Parse"/>.
    /// </summary>
    public static string? Problem(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            // A missing value or a following flag is rejected, e.g. "--data-dir --demo".
            if (args[i] == "--platform" && (i + 1 >= args.Count || args[i + 1].ToLowerInvariant() is not ("docker" or "desktop")))
                return "--platform vuole docker oppure desktop.";
            if (args[i] == "--data-dir" && (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal)))
                return "--data-dir vuole il percorso di una cartella.";
        }
        return null;
    }

    public StartupConfig LoadConfig(IReadOnlyDictionary<string, string?> environment)
    {
        if (Platform == PlatformKind.Docker)
            return DockerPlatform.Load(environment, DataDir ?? "/data");
        // The secret key store is derived from the same directory the configuration is loaded
        // from.
        var directory = DataDir is null ? DataDirectory.ForCurrentUser() : new DataDirectory(DataDir);
        return DesktopPlatform.Load(directory, ProtectedSecretKey.DefaultStore(directory));
    }
}
