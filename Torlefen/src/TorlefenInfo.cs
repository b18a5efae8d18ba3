using System.Reflection;

namespace Torlefen;

/// <summary>The version being run, from the assembly's informational version ("1.2.3+commit").</summary>
public static class TorlefenInfo
{
    private static readonly string _informational =
        typeof(TorlefenInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(TorlefenInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public static string Version { get; } = _informational.Split('+')[0];

    /// <summary>The source revision, when the build recorded one.</summary>
    public static string? Commit { get; } = _informational.Split('+') is [_, var commit, ..] && commit.Length > 0 ? commit : null;
}
