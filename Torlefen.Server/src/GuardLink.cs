using System.IO.Pipes;
using System.Text;
using Torlefen.Supervision;

namespace Torlefen.Server;

/// <summary>
/// The engine's end of the guard's pipe, when the guard started it: the beats of the start
/// sequence go up, the guard's stop comes down.
/// </summary>
internal sealed partial class GuardLink : IAsyncDisposable
{
    public const string PipeVariable = "TORLEFEN_GUARD_PIPE";

    private readonly NamedPipeClientStream _pipe;
    private readonly ILogger<GuardLink> _logger;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reading;

    private GuardLink(NamedPipeClientStream pipe, ILogger<GuardLink> logger)
    {
        _pipe = pipe;
        _logger = logger;
        _reading = Task.Run(() => ReadAsync(_stop.Token));
    }

    /// <summary>Called when the guard asks the engine to stop.</summary>
    public Action? StopRequested { get; set; }

    /// <summary>The link to the guard named in the environment, or null when no guard started this engine.</summary>
    public static GuardLink? FromEnvironment(IReadOnlyDictionary<string, string?> environment, ILogger<GuardLink> logger)
    {
        if (environment.GetValueOrDefault(PipeVariable) is not { Length: > 0 } name)
            return null;
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // The guard opens the pipe before it starts the engine, so the wait is short.
            pipe.Connect(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            pipe.Dispose();
            LogNoGuard(logger, ex);
            return null;
        }
        return new GuardLink(pipe, logger);
    }

    /// <summary>Tells the guard where the engine is: a stage of <see cref="GuardStages"/> and its step.</summary>
    public Task BeatAsync(string stage, string? step) =>
        SendAsync(new GuardMessage(GuardMessageTypes.Beat) { Stage = stage, Step = step });

    /// <summary>Hands the guard the keys it may use while the engine is down.</summary>
    public Task KeysAsync(IReadOnlyList<GuardKeys> keys) =>
        SendAsync(new GuardMessage(GuardMessageTypes.Keys) { Keys = keys });

    /// <summary>Tells the guard the coming stop is meant, so it neither pauses nor intervenes.</summary>
    public Task AnnounceAsync(string reason) =>
        SendAsync(new GuardMessage(GuardMessageTypes.Stopping) { Reason = reason });

    private async Task SendAsync(GuardMessage message)
    {
        var bytes = Encoding.UTF8.GetBytes(GuardChannel.Write(message) + "\n");
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            await _pipe.WriteAsync(bytes).ConfigureAwait(false);
            await _pipe.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A guard that has gone cannot be told anything; the engine carries on.
            LogSendFailed(_logger, ex, message.Type);
        }
        finally
        {
            _write.Release();
        }
    }

    private async Task ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var reader = new StreamReader(_pipe, Encoding.UTF8, leaveOpen: true);
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                if (GuardChannel.Read(line) is { Type: GuardMessageTypes.Stop })
                    StopRequested?.Invoke();
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        try { await _reading.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { }
        await _pipe.DisposeAsync().ConfigureAwait(false);
        _stop.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The guard's pipe did not answer; running without the guard")]
    private static partial void LogNoGuard(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not send {Type} to the guard")]
    private static partial void LogSendFailed(ILogger logger, Exception exception, string type);
}
