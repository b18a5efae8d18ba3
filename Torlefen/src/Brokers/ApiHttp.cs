using System.Globalization;
using System.Text;
using Torlefen.Core;
using Torlefen.Data;

namespace Torlefen.Brokers;

/// <summary>
/// The HTTP plumbing an exchange needs underneath the broker itself: a
/// rate limit, retries on transient failure, and one consistent place that
/// reports what went wrong.
/// </summary>
public sealed class ApiHttp : IDisposable
{
    /// <summary>How many times a call is tried before the error is given up on.</summary>
    public const int Attempts = 4;

    private readonly IClock clock;

    /// <summary>Builds a client for one exchange.</summary>
    public ApiHttp(HttpClient http, IClock clock, string sourceName)
    {
        this.clock = clock;
        SourceName = sourceName;
        Client = http;
    }

    /// <summary>
    /// Builds a client on its own connection, for the commands and the reference sources; a handler,
    /// when given, carries the calls (and stays its owner's).
    /// </summary>
    public ApiHttp(HttpMessageHandler? handler = null)
        : this(handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false), new SystemClock(), "Rete")
    {
        owned = true;
    }

    private readonly bool owned;

    /// <summary>Releases the connection this client opened itself; one it was given stays open.</summary>
    public void Dispose()
    {
        if (owned)
            Client.Dispose();
    }

    /// <summary>The exchange, named in every market-data error this raises.</summary>
    public string SourceName { get; }

    /// <summary>The client the calls travel on.</summary>
    public HttpClient Client { get; }

    /// <summary>
    /// GETs <paramref name="url"/> and returns the body, honouring the rate
    /// limit and retrying failures that look like the server's problem
    /// rather than the request's.
    /// </summary>
    /// <exception cref="MarketDataException">
    /// The call failed for good — an error the server gave, or one that
    /// outlasted the retries.
    /// </exception>
    public async Task<string> GetStringAsync(
        Uri url,
        RateLimiter? limiter = null,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        var bytes = await GetBytesAsync(url, limiter, headers, cancellationToken)
            .ConfigureAwait(false);

        // GetBytesAsync returns null for a 404, and text callers get that as an error instead.
        return Encoding.UTF8.GetString(
            bytes ?? throw new MarketDataException($"{SourceName}: nessun dato a {Describe(url)}."));
    }

    /// <summary>As <see cref="GetStringAsync"/> but as bytes — for the chart, which is not text.</summary>
    public async Task<byte[]?> GetBytesAsync(
        Uri url,
        RateLimiter? limiter = null,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        // Each attempt waits on the limiter again, so retries count against the same ceiling as
        // first calls.
        for (var attempt = 1; ; attempt++)
        {
            if (limiter is not null)
                await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);

            // Each attempt builds a fresh request, since HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            if (headers is not null)
                foreach (var (name, value) in headers)
                    request.Headers.TryAddWithoutValidation(name, value);

            // A connection failure on the fourth attempt is caught below and reaches the
            // caller as a MarketDataException.
            try
            {
                using var response = await Client
                    .SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsByteArrayAsync(cancellationToken)
                        .ConfigureAwait(false);

                var code = (int)response.StatusCode;

                // This reads as (429 or at least 500) and not the last attempt. On the fourth try
                // these fall through: a 500 raises a retryable error, a 429 a non-retryable one.
                if (code is 429 or >= 500 && attempt < Attempts)
                {
                    await BackOffAsync(attempt, RetryAfter(response), cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                // A 404 is a part of the answer rather than a mistake: the
                // exchange names the instruments it does not carry, and the
                // asset chart's map hunts for them among the public ids. An
                // empty page is what the reader of the broker would see
                // anyway. Every other failure is real and said plainly.
                if (code == 404)
                    return null;

                throw new MarketDataException(
                    $"{SourceName}: HTTP {code} ({response.ReasonPhrase}) per {Describe(url)}. " +
                    $"Risposta: {Shorten(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))}",
                    retryable: code >= 500);
            }
            catch (HttpRequestException)
            {
                // A reset or a dropped connection — worth another go before
                // bothering the reader with it.
                cancellationToken.ThrowIfCancellationRequested();
                if (attempt < Attempts)
                    await BackOffAsync(attempt, null, cancellationToken).ConfigureAwait(false);
                else
                    throw new MarketDataException($"{SourceName}: connessione fallita verso {Describe(url)} dopo {Attempts} tentativi.");
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The HttpClient's own timeout, which is not the caller's
                // cancellation and is therefore worth another attempt.
                cancellationToken.ThrowIfCancellationRequested();

                // A timeout on the fourth attempt becomes a MarketDataException without the
                // retryable flag.
                if (attempt < Attempts)
                    await BackOffAsync(attempt, null, cancellationToken).ConfigureAwait(false);
                else
                    throw new MarketDataException($"{SourceName}: nessuna risposta a {Describe(url)} dopo {Attempts} tentativi.");
            }
        }
    }

    /// <summary>Waits out one back-off, between the exchange's hint and our own doubling.</summary>
    public Task BackOffAsync(int attempt, TimeSpan? requested = null, CancellationToken cancellationToken = default)
    {
        // Without a hint the waits are 2, 4 and 8 seconds after attempts 1, 2 and 3, so the
        // two-minute cap only bites on hints.
        var wait = requested ?? TimeSpan.FromSeconds(Math.Pow(2, attempt));

        // A wild hint must not stall a job for the rest of its time.
        if (wait > TimeSpan.FromMinutes(2))
            wait = TimeSpan.FromMinutes(2);

        return clock.WaitUntilAsync(clock.UtcNow + wait, cancellationToken);
    }

    /// <summary>The request URI with its query removed — the query is where signatures travel.</summary>
    public static string Describe(Uri url) => url?.GetLeftPart(UriPartial.Path) ?? "";

    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        // Only a relative Retry-After is used, and a date form falls through to the OKX header.
        if (response.Headers.RetryAfter?.Delta is { } delta)
            return delta;

        // OKX reports the reset time rather than a wait. Milliseconds since
        // the epoch, turned into a wait from the clock the limiter sleeps
        // on — including a second of headroom, because a quarter-second
        // window opens before, not after, the number the server hands back.
        if (response.Headers.TryGetValues("X-RateLimit-Reset", out var values)
            && long.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var millis))
        {
            var wait = DateTimeOffset.FromUnixTimeMilliseconds(millis) - clock.UtcNow;
            // Example: a reset 400 ms ahead gives a 1.4 s wait, and a reset already past still
            // gives 1 s, never zero or negative.
            return wait > TimeSpan.Zero ? wait + TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(1);
        }

        return null;
    }

    /// <summary>
    /// Error bodies are cut to 300 characters so a long error page does not swamp the message.
    /// </summary>
    private static string Shorten(string text)
        => text.Length > 300 ? text[..300] + "…" : text;
}
