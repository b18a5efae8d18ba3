/*
 * Starts an engine as a child process and talks to it over a per-process named pipe carrying
 * newline-terminated guard messages. Start creates the pipe server before the process, gives the
 * child a cleared environment, and hands the pipe name over only through TORLEFEN_GUARD_PIPE. The
 * constructor begins a background reader that accepts one connection, signals _connected and
 * forwards each parsed line to the callback. RequestStopAsync waits for that signal before
 * writing, while Exited reports the exit code. Dispose stops the reader before releasing the pipe
 * and process.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Torlefen.Core;

namespace Torlefen.Supervision;

/// <summary>
/// Un motore avviato come processo figlio. La porta di guardia si apre prima che il figlio esista e il
/// suo nome arriva al figlio solo dall'ambiente impostato qui, mai da un valore scelto dal chiamante.
/// </summary>
public sealed class ChildEngine : IEngineProcess
{
    private readonly Process _process;
    private readonly NamedPipeServerStream _pipe;
    private readonly Task _reading;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Completes once the child connects; if the reader ends without a connection it is cancelled
    /// instead, so stop requests fail rather than wait forever.
    /// </summary>
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;

    private ChildEngine(Process process, NamedPipeServerStream pipe, Action<GuardMessage> onMessage)
    {
        _process = process;
        _pipe = pipe;
        Exited = WaitAsync(process);
        // The reader starts at once, so the pipe is already listening when the child tries to
        // connect.
        _reading = Task.Run(() => ReadAsync(onMessage, _stop.Token));
    }

    public Task<int> Exited { get; }

    public static ChildEngine Start(string file, IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string> environment, EngineStart start)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(start);

        // Eight random bytes give sixteen lowercase hex characters, so each engine gets an
        // unguessable pipe name.
        var name = "torlefen-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

        // A single server instance limited to the current user means a second client cannot open
        // the same name.
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        var info = new ProcessStartInfo(file) { UseShellExecute = false };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        // Clearing first drops every inherited variable, so the child sees only caller entries
        // without null values, and never a caller's copy of the two reserved keys.
        info.Environment.Clear();
        foreach (var (key, value) in environment)
            if (value is not null && key is not "TORLEFEN_FAULT" and not "TORLEFEN_GUARD_PIPE")
                info.Environment[key] = value;

        info.Environment["TORLEFEN_GUARD_PIPE"] = name;
        // The fault variable is passed on only when the start asks for it and the caller supplied
        // a non-empty value.
        if (start.Fault && environment.GetValueOrDefault("TORLEFEN_FAULT") is { Length: > 0 } fault)
            info.Environment["TORLEFEN_FAULT"] = fault;

        try
        {
            return new ChildEngine(Process.Start(info)
                ?? throw new InvalidOperationException("Il motore non è partito."), pipe, start.OnMessage);
        }
        catch
        {
            // The pipe is disposed here because no ChildEngine exists yet to own it.
            pipe.Dispose();
            throw;
        }
    }

    public async Task RequestStopAsync(CancellationToken cancellationToken)
    {
        await _connected.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The semaphore keeps concurrent stop requests from interleaving their bytes on the pipe.
        await _write.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The trailing newline ends the message for the child's line reader, matching how
            // ReadAsync splits incoming data.
            var bytes = Encoding.UTF8.GetBytes(GuardChannel.Write(new GuardMessage("stop")) + "\n");
            await _pipe.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await _pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>
    /// L'ultima difesa: chiude il motore e tutto l'albero dei suoi processi, senza aspettare.
    /// </summary>
    public void Kill()
    {
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        _stop.Cancel();
        // A reader still running after five seconds is abandoned; disposing the pipe next makes it
        // fail with ObjectDisposedException, which ReadAsync absorbs.
        try { _reading.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _pipe.Dispose();
        _process.Dispose();
        _stop.Dispose();
        _write.Dispose();
    }

    private static async Task<int> WaitAsync(Process process)
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>
    /// Un solo motore per volta: la porta serve la prima connessione e, quando questa si chiude,
    /// non ne accetta altre.
    /// </summary>
    private async Task ReadAsync(Action<GuardMessage> onMessage, CancellationToken cancellationToken)
    {
        try
        {
            await _pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            _connected.TrySetResult();

            using var reader = new StreamReader(_pipe, Encoding.UTF8, leaveOpen: true);
            while (true)
            {
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                // A null line means the child closed its end, which ends reading for good.
                if (line is null)
                    break;
                // Lines that GuardChannel.Read cannot turn into a message are skipped.
                if (GuardChannel.Read(line) is { } message)
                    onMessage(message);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally
        {
            // After a successful connection this has no effect, because TrySetResult already
            // completed the task.
            _connected.TrySetCanceled(CancellationToken.None);
        }
    }
}
