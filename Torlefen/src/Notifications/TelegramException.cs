namespace Torlefen.Notifications;

/// <summary>
/// A Telegram call that failed. <see cref="Transient"/> says whether the same call may succeed
/// later (network, 429, 5xx); <see cref="RetryAfter"/> is Telegram's own wait when it gave one.
/// </summary>
public sealed class TelegramException(string message, bool transient, TimeSpan? retryAfter = null) : Exception(message)
{
    public bool Transient { get; } = transient;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
