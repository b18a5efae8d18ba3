// Stand-in for the outside servers Torlefen calls: one small web app that answers, by host name,
// the calls the project makes to OKX, Alpaca, Telegram, a heartbeat service and the data sources.
// It is not any of those services; every answer is computed here.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.TestHost;
using Torlefen.Brokers;

namespace Torlefen.Stubs;

/// <summary>Builds the stand-in, for a real run (stubs/start) or inside a test.</summary>
public static class StandIn
{
    /// <summary>Every host name the stand-in answers for; stubs/start maps each to 127.0.0.1.</summary>
    public static IReadOnlyList<string> Hosts =>
        [.. OkxStandIn.Hosts, .. AlpacaStandIn.Hosts, TelegramStandIn.Host, TelegramStandIn.HeartbeatHost, .. DataStandIn.Hosts];

    public static WebApplication Build(WebApplicationBuilder builder, Func<DateTimeOffset>? now = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.AddSingleton(_ => new StandInState(now ?? (() => DateTimeOffset.UtcNow)));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var state = app.Services.GetRequiredService<StandInState>();
        OkxStandIn.Map(app, state);
        AlpacaStandIn.Map(app, state);
        TelegramStandIn.Map(app, state);
        DataStandIn.Map(app, state);
        return app;
    }

    /// <summary>
    /// The stand-in inside the calling process, on ASP.NET Core's test server: hand its
    /// <see cref="InProcessStandIn.Handler"/> to an <see cref="HttpClient"/> and its
    /// <see cref="InProcessStandIn.Sockets"/> to the clients' socket parameter. Requests keep their
    /// real addresses, so the host names route them as on the network.
    /// </summary>
    public static InProcessStandIn Start(Func<DateTimeOffset>? now = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(StandIn).Assembly.GetName().Name });
        builder.WebHost.UseTestServer();
        var app = Build(builder, now);
        app.Start();
        return new InProcessStandIn(app);
    }
}

public sealed class InProcessStandIn(WebApplication app) : IAsyncDisposable
{
    private readonly TestServer _server = app.GetTestServer();

    public StandInState State => app.Services.GetRequiredService<StandInState>();

    /// <summary>A handler that carries requests to the stand-in.</summary>
    public HttpMessageHandler Handler => _server.CreateHandler();

    public Func<IWebSocketTransport> Sockets => () => new TestSocketTransport(_server.CreateWebSocketClient());

    public ValueTask DisposeAsync() => app.DisposeAsync();
}

/// <summary>A socket to the in-process stand-in, behind the project's transport seam.</summary>
internal sealed class TestSocketTransport(WebSocketClient client) : IWebSocketTransport
{
    private WebSocket? _socket;

    public async Task ConnectAsync(Uri url, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        if (headers is not null)
            client.ConfigureRequest = request => { foreach (var (name, value) in headers) request.Headers[name] = value; };
        _socket = await client.ConnectAsync(url, cancellationToken).ConfigureAwait(false);
    }

    public Task SendAsync(string text, CancellationToken cancellationToken)
        => _socket!.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);

    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await SocketSession.ReceiveTextAsync(_socket!, cancellationToken).ConfigureAwait(false);
        }
        catch (WebSocketException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket is { State: WebSocketState.Open })
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false); }
            // The test server's socket is already gone once a cancelled receive has aborted it.
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        }
        _socket?.Dispose();
    }
}

/// <summary>What the stand-in remembers while it runs: accounts, the Telegram chat, heartbeat pings.</summary>
public sealed class StandInState : IDisposable
{
    private readonly ConcurrentDictionary<string, Lazy<Book>> _books = new(StringComparer.Ordinal);
    private readonly Timer _timer;

    public StandInState(Func<DateTimeOffset> now)
    {
        Now = now;
        // Resting orders fill while nobody asks, so the streams can tell of them.
        _timer = new Timer(_ => Step(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public Func<DateTimeOffset> Now { get; }
    public TelegramChat Telegram { get; } = new();
    public ConcurrentQueue<(DateTimeOffset At, string Method, string Path)> Pings { get; } = new();

    public Book Book(string name, Func<Book> create) => _books.GetOrAdd(name, _ => new Lazy<Book>(create)).Value;

    private void Step()
    {
        foreach (var book in _books.Values.Where(b => b.IsValueCreated))
        {
            try { book.Value.Step(); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or OverflowException) { }
        }
    }

    public void Dispose() => _timer.Dispose();
}

public static class Json
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = null };

    public static string Text(object value) => JsonSerializer.Serialize(value, Options);

    public static IResult Reply(object value, int status = 200)
        => Results.Text(Text(value), "application/json", Encoding.UTF8, status);

    public static string Query(this HttpRequest request, string name) => request.Query[name].ToString();

    public static long Millis(DateTimeOffset at) => at.ToUnixTimeMilliseconds();

    public static string Ms(DateTimeOffset at) => at.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static async Task<string> BodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    public static JsonElement? Parse(string text)
    {
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    public static string Str(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.GetRawText() : ""
            : "";

    public static decimal? Dec(string text)
        => decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>One server-side WebSocket: messages in, a queue out, and an optional tick each second.</summary>
public sealed class SocketSession
{
    private readonly Channel<string> _out = Channel.CreateUnbounded<string>();

    public Dictionary<string, object?> Items { get; } = new(StringComparer.Ordinal);
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];

    public void Send(string text) => _out.Writer.TryWrite(text);

    public void Send(object value) => Send(Json.Text(value));

    /// <summary>Closes the socket once what is queued has gone.</summary>
    public void Close() => _out.Writer.TryComplete();

    public static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var chunk = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(chunk, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }

    public static async Task ServeAsync(HttpContext context, Action<SocketSession, string> onMessage,
        Action<SocketSession>? onTick = null, Action<SocketSession>? onOpen = null, Action<SocketSession>? onClose = null)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var session = new SocketSession();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        onOpen?.Invoke(session);
        var writer = session.WriteAsync(socket, stop.Token);
        var ticker = onTick is null ? Task.CompletedTask : TickAsync(session, onTick, stop.Token);
        try
        {
            while (await ReceiveTextAsync(socket, stop.Token).ConfigureAwait(false) is { } text)
                onMessage(session, text);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            onClose?.Invoke(session);
            session.Close();
            await Task.WhenAny(writer, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            await stop.CancelAsync().ConfigureAwait(false);
            try { await Task.WhenAll(writer, ticker).ConfigureAwait(false); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        }
    }

    private static async Task TickAsync(SocketSession session, Action<SocketSession> onTick, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            onTick(session);
    }

    private async Task WriteAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var text in _out.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
    }
}
