using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torlefen.Brokers;

/// <summary>Seam over a streaming connection.</summary>
public interface IWebSocketTransport : System.IAsyncDisposable
{
    /// <summary>Opens the connection with the given handshake headers.</summary>
    Task ConnectAsync(System.Uri url, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken);

    /// <summary>Sends one text frame.</summary>
    Task SendAsync(string text, CancellationToken cancellationToken);

    /// <summary>The next complete text message, or null when the connection has ended.</summary>
    Task<string?> ReceiveAsync(CancellationToken cancellationToken);
}
