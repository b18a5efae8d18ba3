/*
 * Authenticates requests by a session cookie and turns the result into a claims principal carrying
 * the user id, name, session id and two flags. In demo mode no cookie is read: the user returned
 * by GetUserAsync is accepted with an empty session id. Otherwise the cookie token is checked
 * through host.Services.Access. The claims issued here are read back by the CurrentUser helpers,
 * so claim names and the "1"/"0" encoding must match on both sides. Unauthenticated API and
 * WebSocket requests get a JSON 401, while other requests are redirected to /accesso; WriteCookie
 * and ClearCookie use matching cookie options.
 */
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Torlefen.Access;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using System.IO;
using System.Net.Sockets;

//
// Autenticazione delle richieste.
//
// L'accesso si riconosce per cookie di sessione.
//

namespace Torlefen.Server;

/// <summary>Sostituzioni facoltative dei servizi del server.</summary>
internal sealed record ServerOverrides
{
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
    public Core.IClock? Clock { get; init; }
    public int? PasswordIterations { get; init; }
    public TimeSpan? DatabaseCheckInterval { get; init; }
    public bool? MarketData { get; init; }
    public HttpMessageHandler? MarketHttp { get; init; }
    public Func<Brokers.IWebSocketTransport>? MarketSockets { get; init; }
    public HttpMessageHandler? TelegramHttp { get; init; }
    public bool? Trading { get; init; }
}

/// <summary>
/// Cookie HttpOnly, SameSite=Strict e Secure al seguito della richiesta.
/// Senza sessione le chiamate API ricevono 401, le pagine rimandano
/// alla pagina d'accesso.
/// </summary>
internal sealed class SessionAuthentication(
    Microsoft.Extensions.Options.IOptionsMonitor<AuthenticationSchemeOptions> options,
    Microsoft.Extensions.Logging.ILoggerFactory logger,
    System.Text.Encodings.Web.UrlEncoder encoder,
    TorlefenHost host)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "torlefen";
    public const string Cookie = "torlefen_session";
    public const string SessionClaim = "torlefen:session";
    public const string MustChangeClaim = "torlefen:must_change";
    public const string SecondFactorClaim = "torlefen:second_factor";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var services = host.Services;
        // Without host services no identity can be built, so the request stays anonymous instead
        // of failing.
        if (services is null) return AuthenticateResult.NoResult();

        // In demo non serve il cookie.
        if (host.IsDemo)
        {
            var owner = await services.Access.GetUserAsync(Context.RequestAborted).ConfigureAwait(false);
            return owner is null
                ? AuthenticateResult.NoResult()
                : Success(owner, Guid.Empty);
        }

        // A missing or empty cookie yields NoResult (anonymous), which is kept distinct from a
        // token that fails validation.
        if (!Request.Cookies.TryGetValue(Cookie, out var token) || string.IsNullOrEmpty(token))
            return AuthenticateResult.NoResult();

        // A null session from ValidateAsync means the token is not accepted, so authentication
        // fails explicitly.
        var session = await services.Access.ValidateAsync(token, Context.RequestAborted).ConfigureAwait(false);
        return session is null
            ? AuthenticateResult.Fail("Sessione scaduta")
            : Success(session.User, session.Id);
    }

    private static AuthenticateResult Success(User user, Guid session)
    {
        // Both GUIDs are written in "D" format, which Guid.Parse in CurrentUser reads back. The
        // flags are "1" or "0", and readers test only for "1".
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString("D")),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(SessionClaim, session.ToString("D")),
            new Claim(MustChangeClaim, user.MustChangePassword ? "1" : "0"),
            new Claim(SecondFactorClaim, user.HasSecondFactor ? "1" : "0"),
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        if (IsApi(Request))
        {
            Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Response.WriteAsJsonAsync(new ApiError("non_autenticato", "Accedi di nuovo."));
        }
        // PathString plus QueryString gives the full local path. For example, /conti?x=1 redirects
        // to /accesso?ritorno=%2Fconti%3Fx%3D1. A bare "/" with no query redirects to /accesso
        // with no return parameter.
        var path = Request.Path + Request.QueryString;
        Response.Redirect("/accesso" + (path == "/" ? "" : $"?ritorno={Uri.EscapeDataString(path)}"));
        return Task.CompletedTask;
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        // An authenticated request without permission gets a bare 403, with no body and no
        // redirect.
        Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    }

    // Le chiamate dell'interfaccia ricevono 401 senza reindirizzamento, che nasconderebbe l'errore in un HTML.
    internal static bool IsApi(HttpRequest request) =>
        request.Path.StartsWithSegments("/api", StringComparison.Ordinal) ||
        request.Path.StartsWithSegments("/ws", StringComparison.Ordinal);

    /// <summary>
    /// Secure follows the current request, so over plain HTTP the cookie is sent without the Secure
    /// flag. IsEssential keeps a cookie-consent policy from suppressing it. MaxAge ties the browser
    /// lifetime to AccessStore.MaxLifetime.
    /// </summary>
    public static void WriteCookie(HttpContext context, string token)
        => context.Response.Cookies.Append(Cookie, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
            Path = "/",
            MaxAge = AccessStore.MaxLifetime,
            IsEssential = true,
        });

    public static void ClearCookie(HttpContext context)
        => context.Response.Cookies.Delete(Cookie, new CookieOptions
        {
            // Stesse opzioni dell'emissione, altrimenti il browser conserva il cookie.
            Path = "/",
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
        });
}

internal static class CurrentUser
{
    /// <summary>
    /// The null-forgiving read assumes an authenticated principal; without the claim, Guid.Parse
    /// throws.
    /// </summary>
    public static Guid Id(ClaimsPrincipal user)
        => Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// A missing session claim falls back to Guid.Empty, the same value demo sessions carry.
    /// </summary>
    public static Guid Session(ClaimsPrincipal user)
        => Guid.Parse(user.FindFirstValue(SessionAuthentication.SessionClaim) ?? Guid.Empty.ToString());

    public static bool MustChangePassword(ClaimsPrincipal user)
        => user.FindFirstValue(SessionAuthentication.MustChangeClaim) == "1";

    public static bool HasSecondFactor(ClaimsPrincipal user)
        => user.FindFirstValue(SessionAuthentication.SecondFactorClaim) == "1";

    /// <summary>True quando la richiesta arriva dal loopback con un nome host locale.</summary>
    public static bool IsLocal(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress;
        // Both checks must pass: a loopback connection whose Host header is, for example,
        // "example" is not local, and neither is a remote connection naming localhost.
        if (address is null || !IPAddress.IsLoopback(address)) return false;
        return IsLocalName(context.Request.Host.Host);
    }

    /// <summary>True per gli IP e il nome di loopback.</summary>
    internal static bool IsLocalName(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host == "127.0.0.1" || host == "[::1]" || host == "::1";
}

/// <summary>
/// Serialized as the JSON body of the 401 sent to API and WebSocket callers.
/// </summary>
internal sealed record ApiError(string Code, string Message);
