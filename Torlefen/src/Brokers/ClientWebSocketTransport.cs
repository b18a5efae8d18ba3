using System.Net.WebSockets;
using System.Text;

namespace Torlefen.Brokers;

/// <summary>
/// The transport over a real <see cref="ClientWebSocket"/> — what the
/// background thread constructs when it is not handed one by a test.
/// </summary>
public sealed class ClientWebSocketTransport : IWebSocketTransport
{
    /// <summary>
    /// ClientWebSocket connects only once, so a reconnect needs a new transport rather than another
    /// ConnectAsync.
    /// </summary>
    private readonly ClientWebSocket _socket = new();

    /// <inheritdoc />
    public async Task ConnectAsync(
        Uri url, IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        // Headers must be set before ConnectAsync, because the options are locked once the socket
        // has started.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            _socket.Options.SetRequestHeader(name, value);

        // Socket-level keep-alive under the exchange's. A quiet market sends
        // nothing for minutes at a time and proxies cut an idle connection, so
        // this costs little and saves a round trip through the reconnect.
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        await _socket.ConnectAsync(url, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task SendAsync(string text, CancellationToken cancellationToken)
        => _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text,
            endOfMessage: true, cancellationToken);

    /// <inheritdoc />
    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var chunk = new byte[16 * 1024];
        using var message = new MemoryStream();

        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(chunk, cancellationToken)
                    .ConfigureAwait(false);

                // A close frame arriving mid-message discards whatever partial bytes were read.
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;

                // The size check follows the write, so a message can run up to one 16 KiB chunk
                // past 4 MiB before it is dropped as if the socket had closed.
                message.Write(chunk, 0, result.Count);

                // OKX books and candle pages are large, and a growing buffer
                // is a standing invitation for one server to use up the
                // process. Four mebibytes is far above anything it sends.
                if (message.Length > 4 * 1024 * 1024)
                    return null;

                if (result.EndOfMessage)
                    break;
            }
        }
        catch (WebSocketException)
        {
            // The socket died between our reads. Report a close, which is
            // the loop's one place for losing the connection.
            return null;
        }

        // The text is decoded only once the message is complete, so a UTF-8 character split across
        // chunks comes out whole. GetBuffer avoids a copy, and the int cast holds because Length
        // stays under 4 MiB plus one chunk.
        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // A close that never answers must not be what holds disposal up —
        // the process is replacing the connection, not saying goodbye.
        if (_socket.State == WebSocketState.Open)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));

            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                // Closing is best-effort; the disposal below is what is certain.
            }
        }

        _socket.Dispose();
    }
}
