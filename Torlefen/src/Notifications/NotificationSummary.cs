namespace Torlefen.Notifications;

/// <summary>
/// The notification queue at a glance: what waits for its first try, what waits for another, what
/// was given up, when the last message left and the last error of a message not delivered.
/// </summary>
public sealed record NotificationSummary(int Pending, int Retrying, int GaveUp, DateTimeOffset? LastSentAt, string? LastError);
