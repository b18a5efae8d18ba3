using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>Where the start sequence stands; every mode but Ready keeps the engine off.</summary>
public enum HostMode
{
    Starting,
    ConfigProblem,
    FirstRun,
    DatabaseUnavailable,
    SchemaProblem,
    IdentityProblem,
    Ready,
}

/// <summary>Immutable snapshot of host state.</summary>
public sealed record HostStatus(HostMode Mode, string? Detail, IdentityCheck? Identity, DateTimeOffset Since, int Attempts);

/// <summary>Carries the host mode after a transition.</summary>
internal sealed record HostChanged(HostMode Mode);

/// <summary>Bundle of the application's services; the later subsystems are optional.</summary>
internal sealed record AppServices(
    Torlefen.Db.Database Db,
    Torlefen.Core.SettingsStore Settings,
    Torlefen.Core.SecretStore Secrets,
    Torlefen.Access.AccessStore Access,
    Torlefen.Db.Backups Backups,
    Torlefen.Core.Scheduler Scheduler,
    Torlefen.Data.MarketDataService? MarketData = null,
    Torlefen.Trading.TradingService? Trading = null,
    Torlefen.Backtest.Laboratory? Lab = null,
    TelegramServices? Telegram = null,
    Torlefen.Core.Scheduler? MarketScheduler = null)
{
    /// <summary>The next runs of both schedulers, the engine's and the market data's, soonest first.</summary>
    public IReadOnlyList<Torlefen.Core.UpcomingRun> Upcoming(int count) =>
        [.. Scheduler.Upcoming(count).Concat(MarketScheduler?.Upcoming(count) ?? []).OrderBy(u => u.DueUtc).Take(count)];
}
