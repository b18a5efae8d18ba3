// Stand-in for the Telegram Bot API (getMe, sendMessage, getUpdates) and for a heartbeat service,
// answering the calls Torlefen makes. It is neither: messages stay in this process.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torlefen.Stubs;

/// <summary>The chat the stand-in keeps: what the bot sent, and what people wrote to it.</summary>
public sealed class TelegramChat
{
    private readonly object _gate = new();
    private readonly List<(long UpdateId, string ChatId, string Text, DateTimeOffset At)> _incoming = [];
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextUpdate = 1, _nextMessage;

    public ConcurrentQueue<(string ChatId, string Text, DateTimeOffset At)> Sent { get; } = new();

    public long Send(string chatId, string text, DateTimeOffset at)
    {
        Sent.Enqueue((chatId, text, at));
        return Interlocked.Increment(ref _nextMessage);
    }

    /// <summary>A message someone writes to the bot, delivered by the next getUpdates.</summary>
    public long Write(string chatId, string text, DateTimeOffset at)
    {
        lock (_gate)
        {
            _incoming.Add((_nextUpdate, chatId, text, at));
            _arrived.TrySetResult();
            _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Increment(ref _nextMessage);
            return _nextUpdate++;
        }
    }

    /// <summary>Updates from <paramref name="offset"/> on, waiting up to the timeout for one; older ones are confirmed and forgotten.</summary>
    public async Task<List<(long UpdateId, string ChatId, string Text, DateTimeOffset At)>> UpdatesAsync(long offset, TimeSpan wait, CancellationToken cancellationToken)
    {
        var until = DateTimeOffset.UtcNow + wait;
        while (true)
        {
            Task arrived;
            lock (_gate)
            {
                if (offset > 0) _incoming.RemoveAll(u => u.UpdateId < offset);
                if (_incoming.Count > 0 || DateTimeOffset.UtcNow >= until) return _incoming.Take(100).ToList();
                arrived = _arrived.Task;
            }
            var left = until - DateTimeOffset.UtcNow;
            if (left > TimeSpan.Zero)
                await Task.WhenAny(arrived, Task.Delay(left, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}

public static partial class TelegramStandIn
{
    public const string Host = "api.telegram.org";
    public const string HeartbeatHost = "hc-ping.com";

    [GeneratedRegex("^[0-9]{5,12}:[A-Za-z0-9_-]{30,40}$")]
    private static partial Regex TokenShape();

    private static IResult Fail(int code, string description, int? retryAfter = null)
        => Json.Reply(retryAfter is null
            ? new { ok = false, error_code = code, description }
            : (object)new { ok = false, error_code = code, description, parameters = new { retry_after = retryAfter } }, code);

    public static void Map(WebApplication app, StandInState state)
    {
        var telegram = app.MapGroup("").RequireHost(Host);
        // Only POST is mapped here, and the body is read only as JSON. The Bot API also takes GET
        // and parameters in the query string or a form. With a form body, chat_id comes out empty
        // here, so sendMessage answers 400.
        telegram.MapPost("/bot{token}/{method}", async (HttpRequest r, string token, string method, CancellationToken cancellationToken) =>
        {
            // Any token of the right shape is accepted, and its leading number becomes the bot id.
            // The real API answers 401 to a token it has not issued.
            if (!TokenShape().IsMatch(token)) return Fail(401, "Unauthorized");
            var body = Json.Parse(await Json.BodyAsync(r).ConfigureAwait(false)) ?? default;
            var now = state.Now();
            var botId = long.Parse(token[..token.IndexOf(':', StringComparison.Ordinal)], CultureInfo.InvariantCulture);
            switch (method)
            {
                case "getMe":
                    return Json.Reply(new { ok = true, result = new { id = botId, is_bot = true, first_name = "Torlefen (stand-in)", username = $"torlefen_{botId}_bot" } });
                case "sendMessage":
                    var chatId = body.Str("chat_id");
                    var text = body.Str("text");
                    if (chatId.Length == 0) return Fail(400, "Bad Request: chat_id is empty");
                    if (text.Length == 0) return Fail(400, "Bad Request: message text is empty");
                    if (text.Length > 4096) return Fail(400, "Bad Request: message is too long");
                    var id = state.Telegram.Send(chatId, text, now);
                    return Json.Reply(new { ok = true, result = new
                    {
                        message_id = id, date = now.ToUnixTimeSeconds(), text,
                        from = new { id = botId, is_bot = true, first_name = "Torlefen (stand-in)" },
                        chat = new { id = long.TryParse(chatId, out var n) ? n : 0, type = "private" },
                    } });
                case "getUpdates":
                    // An offset of zero or below confirms nothing here. The real API reads a
                    // negative offset as counting from the end of the queue. The limit parameter
                    // is ignored, so a reply always holds up to 100 updates, the real API's
                    // default.
                    var offset = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("offset", out var o) && o.TryGetInt64(out var off) ? off : 0;
                    var wait = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("timeout", out var t) && t.TryGetInt32(out var seconds) ? seconds : 0;
                    var updates = await state.Telegram.UpdatesAsync(offset, TimeSpan.FromSeconds(Math.Clamp(wait, 0, 50)), cancellationToken).ConfigureAwait(false);
                    return Json.Reply(new { ok = true, result = updates.Select(u => new
                    {
                        update_id = u.UpdateId,
                        message = new
                        {
                            message_id = u.UpdateId, date = u.At.ToUnixTimeSeconds(), text = u.Text,
                            from = new { id = long.TryParse(u.ChatId, out var f) ? f : 0, is_bot = false, first_name = "Stand-in" },
                            chat = new { id = long.TryParse(u.ChatId, out var c) ? c : 0, type = "private" },
                        },
                    }).ToList() });
                default:
                    return Fail(404, "Not Found: method not found");
            }
        });
        // The stand-in's own door: what the bot sent, and a message written to the bot.
        telegram.MapGet("/stand-in/chat", () => Json.Reply(state.Telegram.Sent.Select(m => new { chat_id = m.ChatId, text = m.Text, at = m.At }).ToList()));
        telegram.MapPost("/stand-in/chat", async (HttpRequest r) =>
        {
            string chatId, text;
            if (r.HasFormContentType)
            {
                var form = await r.ReadFormAsync().ConfigureAwait(false);
                (chatId, text) = (form["chat_id"].ToString(), form["text"].ToString());
            }
            else
            {
                var body = Json.Parse(await Json.BodyAsync(r).ConfigureAwait(false)) ?? default;
                (chatId, text) = (body.Str("chat_id"), body.Str("text"));
            }
            if (!long.TryParse(chatId, out _) || text.Length == 0) return Json.Reply(new { error = "chat_id (a number) and text are needed" }, 400);
            return Json.Reply(new { update_id = state.Telegram.Write(chatId, text, state.Now()) });
        });

        var heartbeat = app.MapGroup("").RequireHost(HeartbeatHost);
        heartbeat.MapGet("/stand-in/pings", () => Json.Reply(state.Pings.Select(p => new { at = p.At, method = p.Method, path = p.Path }).ToList()));
        heartbeat.Map("/{**path}", (HttpRequest r) =>
        {
            state.Pings.Enqueue((state.Now(), r.Method, r.Path.Value ?? "/"));
            return Results.Text("OK");
        });
    }
}
