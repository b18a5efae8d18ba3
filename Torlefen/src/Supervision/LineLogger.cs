using Torlefen.Core;
using Microsoft.Extensions.Logging;

namespace Torlefen.Supervision;

/// <summary>
/// A logger that hands each entry, redacted, as one line to the given writer.
/// </summary>
public sealed class LineLogger(Action<string> write) : ILogger
{
    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        if (!IsEnabled(logLevel))
            return;
        var text = formatter(state, exception);
        write(Redactor.Redact(exception is null ? text : text + " (" + exception.Message + ")"));
    }
}
