namespace Torlefen.Server;

/// <summary>Metadati della shell dell'interfaccia.</summary>
internal sealed record ShellSnapshot(
    string Mode,
    string Bot,
    string BotLabel,
    string BotDetail,
    bool ConfigError,
    string Currency,
    string Theme,
    string LastSync,
    int LastCheckAgeSeconds,
    bool IsDemo,
    string Version);
