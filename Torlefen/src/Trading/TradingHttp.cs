using System.Net.Http;
using System.Text;
using Torlefen.Brokers;
using Torlefen.Core;

namespace Torlefen.Trading;

/// <summary>
/// The HTTP that talks to a trading API: the ticket to send and the answer to
/// give back, for Alpaca and OKX alike, because they are the same in both.
/// </summary>
/// <remarks>
/// Where <see cref="ApiHttp"/> builds a <see cref="BrokerException"/> from the
/// failures of a call, this sends and returns the answer. A broker keeps the
/// answer and reads it its own way, because it must describe the error its own
/// API returns; what is not theirs is the sending, the retries and the limit.
/// </remarks>
public sealed class TradingHttp(HttpClient http, IClock clock, string sourceName)
{
    /// <summary>Attempts at most for a call that may be retried.</summary>
    public const int Attempts = 3;

    /// <summary>The name of the source, as it goes into the errors.</summary>
    public string SourceName { get; } = sourceName;

    /// <summary>
    /// Sends the ticket and gives back the answer, as it is; in an order nothing
    /// is sent again, in an inquiry three times; the limit waits between one
    /// ticket and the next, not between two attempts of the same one.
    /// </summary>
    public async Task<HttpAnswer> SendAsync(HttpMethod method, Uri url, string? body,
        Func<string, IReadOnlyDictionary<string, string>> headers,
        RateLimiter? limiter, bool idempotent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(headers);

        // A new request is built on each attempt, since an HttpRequestMessage that has been sent
        // cannot be sent again.
        for (int attempt = 1; ; attempt++)
        {
            if (limiter is not null)
            {
                // This wait runs at the top of every attempt, so a retry also takes its own turn
                // from the limiter.
                await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            using HttpRequestMessage request = new(method, url);
            if (body is not null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // The headers are signed over the final body; an order without a body
            // is signed over an empty one.
            foreach ((string name, string value) in headers(body ?? ""))
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }

            HttpResponseMessage response;
            // A TaskCanceledException the caller did not ask for is the client timing out, and it
            // counts as no answer. The caller's own cancellation escapes unwrapped.
            try
            {
                response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException
                || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Unless idempotent, the first failure throws at once, so the request is sent exactly
                // once.
                if (idempotent && attempt < Attempts)
                {
                    await WaitAsync(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                throw new BrokerException(SourceName + ": nessuna risposta da " + ApiHttp.Describe(url) + ".",
                    isTransient: true, exception);
            }

            using (response)
            {
                string answer = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Only 429 and 5xx are retried. Any other status, 4xx included, is returned for
                // the broker to read, using Failure for the error.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    || (int)response.StatusCode >= 500)
                {
                    if (idempotent && attempt < Attempts)
                    {
                        await WaitAsync(attempt, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    throw new BrokerException(
                        $"{SourceName}: risposta {(int)response.StatusCode} da {ApiHttp.Describe(url)}.",
                        isTransient: true);
                }

                return new HttpAnswer(response.StatusCode, answer);
            }
        }
    }

    /// <summary>The refusal an answer amounts to, with its body, redacted.</summary>
    public BrokerException Failure(Uri url, HttpAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // A 1000-character body becomes its first 300 characters plus an ellipsis, and only then
        // is it redacted.
        string details = answer.Body.Length <= 300 ? answer.Body
            : answer.Body[..300] + "…";
        return new BrokerException(
            $"{SourceName}: risposta {(int)answer.Status} da {ApiHttp.Describe(url)}: " + Redactor.Redact(details));
    }

    private Task WaitAsync(int attempt, CancellationToken cancellationToken)
    {
        // The pause is 2^attempt seconds: 2 s after the first attempt and 4 s after the second. A
        // failed third attempt throws, so the pauses add up to at most 6 s.
        DateTimeOffset pause = clock.UtcNow + TimeSpan.FromSeconds(Math.Pow(2, attempt));
        return clock.WaitUntilAsync(pause, cancellationToken);
    }
}
