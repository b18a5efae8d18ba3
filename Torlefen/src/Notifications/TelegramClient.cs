using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Torlefen.Core;

namespace Torlefen.Notifications;

/// <summary>
/// A message as it matters here: who sent it, where it came from, what it says.
/// </summary>
/// <remarks>
/// 0.7.0 — <c>Date</c> stays for compatibility but the stage no longer decides from it: webhook
/// updates carry no <c>date</c>, so gating on it would silently drop every push message.
/// </remarks>
public sealed record TelegramUpdate(long UpdateId, string ChatId, string Text, DateTimeOffset? Date);

/// <summary>
/// The Bot API, by hand (0.4.5). Telegram has been the only notifier that wasn't, and the
/// dependency bought exactly one call: <c>sendMessage</c>.
/// </summary>
/// <remarks>
/// 0.7.0 — this grew a second job. <c>getUpdates</c> is how the party answers (see <c>BotStage</c>).
/// <c>GetUpdatesAsync</c> long-polls — telegram waits
/// server-side up to <c>waitSeconds</c> before answering, which is both cheaper than polling every
/// few seconds and the reason the stage's loop is a loop rather than a timer.
///
/// <c>CallAsync</c> replaced the single-shot shape: every method is the same request with a
/// different body, so each of them repeating the status-line parsing would be one copy per method.
/// Errors keep telegram's own reason, redacted — a bad token names
/// itself with the token in it, and that line goes to stderr and to <c>/status</c>.
/// </remarks>
public sealed class TelegramClient
{
    public static readonly Uri DefaultBase = new("https://api.telegram.org/");
    public const int MaxLength = 4096;
    /// <summary>
    /// <c>message</c> only (0.7.0): the party answers in frequencies, not reactions, channel posts
    /// or callback buttons — and a bot only receives what is asked for.
    /// </summary>
    static readonly string[] MessagesOnly = ["message"];

    readonly HttpClient _http;
    readonly string _token;
    readonly Uri _base;

    public TelegramClient(HttpClient http, string token, Uri? baseUrl = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _token = token ?? throw new ArgumentNullException(nameof(token));
        _base = baseUrl ?? DefaultBase;
        // Registering the token before any call is made lets the Redact calls below hide it, since
        // every request path embeds it.
        Redactor.Register(token);
    }

    public async Task SendAsync(string chatId, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Cut to MaxLength - 1 characters plus the ellipsis, so the result is exactly MaxLength.
        // For example, 5000 characters become 4095 plus "…" = 4096. Length counts UTF-16 code
        // units.
        if (text.Length > MaxLength) text = text[..(MaxLength - 1)] + "…";
        // The parsed reply is disposed at once; a failure reaches the caller as TelegramException.
        using var _ = await CallAsync("sendMessage",
            new Dictionary<string, object?> { ["chat_id"] = chatId, ["text"] = text, ["disable_web_page_preview"] = true },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Long poll (0.7.0). <paramref name="offset"/> is the first update_id not yet handled — pass the
    /// last seen + 1. Telegram holds the connection up to <paramref name="waitSeconds"/> waiting for
    /// something to deliver, so the call returns empty (not an error) on a quiet chat.
    ///
    /// <c>allowed_updates</c> is <c>["message"]</c> only (0.7.0): a bot is only delivered what it
    /// asks for.
    /// </summary>
    public async Task<IReadOnlyList<TelegramUpdate>> GetUpdatesAsync(long offset, int waitSeconds, CancellationToken cancellationToken)
    {
        using var doc = await CallAsync("getUpdates", new Dictionary<string, object?>
        {
            ["offset"] = offset,
            ["timeout"] = waitSeconds,
            ["allowed_updates"] = MessagesOnly,
        }, cancellationToken).ConfigureAwait(false);
        var updates = new List<TelegramUpdate>();
        // A quiet chat answers with an empty result array once the wait ends, giving an empty
        // list.
        foreach (var update in doc.RootElement.GetProperty("result").EnumerateArray())
        {
            string? chatId = null, text = null;
            DateTimeOffset? date = null;
            if (update.TryGetProperty("message", out var message))
            {
                // GetRawText keeps the digits exactly, negative group ids included. Trim also
                // accepts an id sent as a string.
                chatId = message.TryGetProperty("chat", out var chat) && chat.TryGetProperty("id", out var id)
                    ? id.GetRawText().Trim('"') : null;  // chat ids are numbers in JSON, strings to us
                // Messages without a string text, such as photos, leave text null rather than
                // throwing.
                text = message.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                date = message.TryGetProperty("date", out var d) && d.TryGetInt64(out var unix)
                    ? DateTimeOffset.FromUnixTimeSeconds(unix) : null;
            }
            // update_id is read even for updates without a message, so the caller can still move
            // offset past them.
            updates.Add(new TelegramUpdate(update.GetProperty("update_id").GetInt64(), chatId, text, date));
        }
        return updates;
    }

    /// <summary>
    /// The bot's own username (0.7.0) — for asking the company to look it up. A wrong token would
    /// pass unnoticed until the first real send otherwise.
    /// </summary>
    public async Task<string> GetMeAsync(CancellationToken cancellationToken)
    {
        using var doc = await CallAsync("getMe", new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        // A missing or null username yields "" rather than throwing.
        return doc.RootElement.GetProperty("result").TryGetProperty("username", out var name)
            ? name.GetString() ?? "" : "";
    }

    /// <summary>
    /// One API call: build <c>bot{token}/{method}</c>, post <paramref name="body"/> as JSON, return the
    /// parsed document on success and throw <see cref="TelegramException"/> on anything else —
    /// transport, non-2xx or <c>ok: false</c> — taking Telegram's own reason and <c>retry_after</c>
    /// from the body. One copy per concern (0.7.0); the document is the caller's to dispose.
    /// </summary>
    public async Task<JsonDocument> CallAsync(string method, object body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // A base URL must end in '/', or its last path segment is replaced by the relative
            // part. The token is in this path, which is why failure messages are redacted.
            response = await _http.PostAsJsonAsync(new Uri(_base, "./bot" + _token + "/" + method), body, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Network failures are marked transient, so the caller may retry.
            throw new TelegramException("Telegram non risponde: " + Redactor.Redact(exception.Message), transient: true);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, meaning HttpClient's own timeout fired.
            // A real cancellation propagates unchanged.
            throw new TelegramException("Telegram non ha risposto in tempo.", transient: true);
        }

        using (response)
        {
            // The body is read whatever the status, because error replies carry the JSON with the
            // reason.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonDocument? doc = null;
            // A body that is not JSON, such as an HTML error page, leaves doc null and falls
            // through to the status-line error.
            try { doc = JsonDocument.Parse(json); } catch (JsonException) { }
            // Success needs both a 2xx status and ok: true. The returned document is the caller's
            // to dispose.
            if (response.IsSuccessStatusCode && doc != null
                && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return doc;

            // now it carries Telegram's own reason (0.7.0) — a bad call named nothing, and that is
            // the whole stderr line
            var reason = doc != null && doc.RootElement.TryGetProperty("description", out var why) ? why.GetString() : null;
            // retry_after is in seconds, so 30 becomes a 30-second TimeSpan.
            TimeSpan? retryAfter = doc != null
                && doc.RootElement.TryGetProperty("parameters", out var parameters)
                && parameters.TryGetProperty("retry_after", out var wait)
                    ? TimeSpan.FromSeconds(wait.GetInt32()) : null;
            // Disposed here because no caller receives it on this path.
            doc?.Dispose();
            var status = (int)response.StatusCode;
            // 429 and any 5xx are transient. Other 4xx replies, such as a bad token or chat id,
            // would fail the same way again.
            throw new TelegramException(
                "Telegram ha risposto " + status + ": " + Redactor.Redact(reason ?? response.ReasonPhrase ?? ""),
                transient: response.StatusCode == HttpStatusCode.TooManyRequests || status >= 500,
                retryAfter: retryAfter);
        }
    }
}
