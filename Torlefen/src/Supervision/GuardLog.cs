/*
 * Writes guard alerts at warning level through a source-generated logging method.
 */
using Microsoft.Extensions.Logging;

namespace Torlefen.Supervision;

internal static partial class GuardLog
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Guard alert: {Text}")]
    public static partial void Alert(ILogger logger, string text);
}
