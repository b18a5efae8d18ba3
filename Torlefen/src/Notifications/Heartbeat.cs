using Microsoft.Extensions.Logging;
using Torlefen.Core;

namespace Torlefen.Notifications;

/// <summary>
/// The outward "still alive": one request a minute to an outside watch service (healthchecks.io and
/// the like). When the calls stop, that service is the one to warn the owner — the only way to learn
/// that the bot is off while it is off. The address is read again at every beat, so a saved or
/// removed address counts from the next one.
/// </summary>
public sealed partial class Heartbeat
{
    readonly HttpClient _http;
    readonly IClock _clock;
    readonly Func<CancellationToken, Task<Uri?>> _address;
    readonly ILogger _logger;

    public Heartbeat(HttpClient http, IClock clock, Func<CancellationToken, Task<Uri?>> address, ILogger logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _address = address ?? throw new ArgumentNullException(nameof(address));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>When a beat last got a 2xx answer, since the start.</summary>
    public DateTimeOffset? LastOk { get; private set; }

    /// <summary>Why the last beat failed; cleared by the next one that succeeds.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// One beat: true when the address answered 2xx. Without an address nothing is sent and the
    /// answer is false, with no error recorded.
    /// </summary>
    public async Task<bool> BeatAsync(CancellationToken cancellationToken)
    {
        var address = await _address(cancellationToken).ConfigureAwait(false);
        if (address is null)
            return false;
        string error;
        try
        {
            using var response = await _http.GetAsync(address, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                LastOk = _clock.UtcNow;
                LastError = null;
                return true;
            }
            error = "Il servizio di controllo ha risposto " + (int)response.StatusCode + ".";
        }
        catch (HttpRequestException exception)
        {
            error = "Il servizio di controllo non risponde: " + Redactor.Redact(exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout; a real cancellation propagates unchanged.
            error = "Il servizio di controllo non ha risposto in tempo.";
        }
        LastError = error;
        LogFailed(_logger, error);
        return false;
    }

    /// <summary>Null when <paramref name="address"/> is an absolute http or https address, else the reason.</summary>
    public static string? Check(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Host.Length > 0
            ? null
            : "Serve un indirizzo completo che inizi con http:// o https://.";

    [LoggerMessage(Level = LogLevel.Warning, Message = "Heartbeat failed: {Error}")]
    static partial void LogFailed(ILogger logger, string error);
}
