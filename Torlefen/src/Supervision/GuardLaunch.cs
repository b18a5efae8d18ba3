using System.Reflection;

namespace Torlefen.Supervision;

/// <summary>
/// How the guard starts an engine: the dotnet host running the server's assembly.
/// </summary>
public static class GuardLaunch
{
    /// <summary>The dotnet host: the one the tools name, this process when it is one, else the one on the path.</summary>
    public static string Dotnet()
    {
        if (Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host)
            return host;
        var self = Environment.ProcessPath;
        return self is not null && Path.GetFileNameWithoutExtension(self) == "dotnet" ? self : "dotnet";
    }

    /// <summary>The server assembly this program was started from.</summary>
    public static string Server() =>
        Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location
            ? location
            : throw new InvalidOperationException("Non trovo il programma del server.");
}
