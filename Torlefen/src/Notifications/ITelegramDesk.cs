using System.Threading;
using System.Threading.Tasks;

namespace Torlefen.Notifications;

/// <summary>The working state of a notification row.</summary>
public static class NotificationStates
{
    /// <summary>
    /// "failed" is also the text of TrialStatuses.Failed. Compare against this class's constant.
    /// </summary>
    public const string Pending = "pending";
    public const string Sent = "sent";
    public const string Failed = "failed";
}

/// <summary>The chat commands and their answers, kept apart from the polling loop.</summary>
public interface ITelegramDesk
{
    /// <summary>The running state: engine, open positions and drawdown.</summary>
    Task<string> StatusAsync(CancellationToken cancellationToken);

    /// <summary>Open positions with their protective stops.</summary>
    Task<string> PositionsAsync(CancellationToken cancellationToken);

    /// <summary>What the engine did today.</summary>
    Task<string> TodayAsync(CancellationToken cancellationToken);

    /// <summary>Pause: no new entries, existing protective stops untouched.</summary>
    Task<string> PauseAsync(CancellationToken cancellationToken);

    /// <summary>Lift a pause.</summary>
    Task<string> ResumeAsync(CancellationToken cancellationToken);

    /// <summary>Halt immediately and cancel open bot orders.</summary>
    Task<string> StopAllAsync(CancellationToken cancellationToken);
}
