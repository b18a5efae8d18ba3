namespace Torlefen.Server;

/// <summary>Metadati della shell dell'interfaccia.</summary>
internal sealed record ShellSnapshot(
    string Mode,
    string Bot,
    string BotLabel,
    string BotShort,
    bool RealMoney,
    string Currency,
    string Theme,
    string Now,
    int AgeSeconds,
    bool Demo,
    string Version);
