/*
 * Builds the web application from the command line and environment: it chooses the clock and
 * startup configuration, registers secrets with the Redactor, picks the listening address, then
 * wires logging, services and the middleware pipeline. Demo mode differs from a normal run in four
 * ways: it uses a manual clock, builds its configuration in a new folder, gets no guard link and
 * is always limited to local callers. Requests pass through security headers, the local-only check
 * and the mode Gate before routing and authentication. The forced password change sits between
 * authentication and authorization because it reads the authenticated user.
 */
using Torlefen.Access;
using Torlefen.Core;
using Torlefen.Demo;
using Torlefen.Platform;
using Torlefen.Server.Components;
using Torlefen.Supervision;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.DataProtection;
using SystemClock = Torlefen.Core.SystemClock;

namespace Torlefen.Server;

internal static class ServerApp
{
    public static WebApplication Build(string[] args, ServerOverrides? overrides = null)
    {
        // An injected environment replaces the process variables, and ServerOptions.Parse reads
        // from the same map.
        var environment = overrides?.Environment ?? ReadEnvironment();
        var options = ServerOptions.Parse(args, environment);
        // An explicit override clock wins; otherwise demo runs on a manual clock set to
        // DemoMode.Now.
        var clock = overrides?.Clock ?? (options.Demo ? new ManualClock(DemoMode.Now) : new SystemClock());
        var config = options.Demo
            ? DemoMode.Config(DemoMode.CreateFolder(new SystemClock()))
            : options.LoadConfig(environment);
        // Secrets are registered before the builder and its logger provider exist.
        RegisterSecrets(config);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = options.AspNetArgs,
            ApplicationName = typeof(ServerApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        if (!options.AspNetArgs.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)))
        {
            // This is the same condition LocalOnly applies per request, so the bind address and
            // the request check agree.
            var loopback = options.Demo || (config.Platform == PlatformKind.Desktop && !config.AllowNetwork);
            builder.WebHost.UseUrls((loopback ? "http://127.0.0.1:" : "http://0.0.0.0:")
                                    + config.Port.ToString(CultureInfo.InvariantCulture));
        }
        // With the defaults cleared, the JSON provider registered below is the provider configured
        // here.
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<ILoggerProvider>(_ => new JsonLogProvider(config.Data.Logs, clock, true));
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // The most specific category prefix wins, so Microsoft logs at Warning except for hosting
        // lifetime at Information and data protection at Error.
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Logging.AddFilter("Microsoft.AspNetCore.DataProtection", LogLevel.Error);

        var services = builder.Services;
        services.AddSingleton(options);
        services.AddSingleton(config);
        services.AddSingleton(environment);
        services.AddSingleton(clock);
        // An override object is registered even when none was passed, so consumers can always
        // resolve one.
        services.AddSingleton(overrides ?? new ServerOverrides());
        services.AddSingleton<EventBus>();
        // In demo the host gets no Guard; otherwise the guard link is read from the environment.
        services.AddSingleton(sp => new TorlefenHost(
            options, config, environment, clock,
            sp.GetRequiredService<EventBus>(), sp.GetRequiredService<ILogger<TorlefenHost>>(), overrides)
        {
            Guard = options.Demo ? null : GuardLink.FromEnvironment(
                environment, sp.GetRequiredService<ILogger<GuardLink>>())
        });
        // The hosted service resolves the same singleton, so Gate and the background host share
        // one instance and its Status.
        services.AddHostedService(sp => sp.GetRequiredService<TorlefenHost>());
        services.AddSingleton(new LoginLimiter(clock));
        services.AddSingleton<ShellData>();
        services.AddSingleton<SecondFactorDrafts>();

        services.AddAuthentication("torlefen")
            .AddScheme<AuthenticationSchemeOptions, SessionAuthentication>("torlefen", null);
        services.AddAuthorization();
        services.AddAntiforgery(o =>
        {
            o.Cookie.Name = "torlefen_csrf";
            o.Cookie.SameSite = SameSiteMode.Strict;
            o.Cookie.HttpOnly = true;
            o.HeaderName = "X-Torlefen-Csrf";
            o.FormFieldName = "__csrf";
        });
        // Keys persist under the data root in web-keys, so cookies protected by earlier runs stay
        // readable after a restart.
        services.AddDataProtection().SetApplicationName("Torlefen")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(config.Data.Root, "web-keys")));
        services.AddRazorComponents();
        // Allowing all Unicode ranges keeps accented text literal in rendered HTML instead of
        // numeric entities.
        services.AddSingleton(HtmlEncoder.Create(UnicodeRanges.All));

        var app = builder.Build();
        var host = app.Services.GetRequiredService<TorlefenHost>();
        // While stopping, the guard announces the exit synchronously; it is disposed only after
        // the application has stopped.
        if (host.Guard is { } guard)
        {
            guard.StopRequested = app.Lifetime.StopApplication;
            app.Lifetime.ApplicationStopping.Register(() => guard.AnnounceAsync("uscita").GetAwaiter().GetResult());
            app.Lifetime.ApplicationStopped.Register(() => guard.DisposeAsync().AsTask().GetAwaiter().GetResult());
        }
        app.Use(SecurityHeaders);
        app.Use((context, next) => LocalOnly(context, next, options, config));
        // Gate runs before routing and authentication, so a host that is not ready answers without
        // touching sessions.
        app.Use((context, next) => Gate.InvokeAsync(context, next, host));
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.UseRouting();
        app.UseAuthentication();
        // This must follow UseAuthentication, since it depends on context.User being populated.
        app.Use(MustChangePassword);
        app.UseAuthorization();
        app.UseAntiforgery();
        Endpoints.Map(app);
        app.MapRazorComponents<App>().RequireAuthorization();
        return app;
    }

    /// <summary>
    /// Entries whose value is not a string are kept with a null value; keys compare ordinally.
    /// </summary>
    internal static Dictionary<string, string?> ReadEnvironment()
    {
        var map = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            map[(string)entry.Key] = entry.Value as string;
        return map;
    }

    private static void RegisterSecrets(StartupConfig config)
    {
        Redactor.Register(config.Db?.Password);
        Redactor.Register(config.AdminPassword);
        foreach (var key in config.EnvironmentKeys.Values) Redactor.Register(key);
    }

    private static Task SecurityHeaders(HttpContext context, Func<Task> next)
    {
        var headers = context.Response.Headers;
        headers.XContentTypeOptions = "nosniff";
        headers.XFrameOptions = "DENY";
        headers["Referrer-Policy"] = "same-origin";
        // Scripts load only from the same origin, while inline styles are allowed; framing by any
        // page is refused.
        headers.ContentSecurityPolicy =
            "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; " +
            "img-src 'self' data:; connect-src 'self'; font-src 'self'; " +
            "frame-ancestors 'none'; form-action 'self'; base-uri 'none'";
        return next();
    }

    private static Task LocalOnly(HttpContext context, Func<Task> next, ServerOptions options, StartupConfig config)
    {
        var desktop = options.Demo || (config.Platform == PlatformKind.Desktop && !config.AllowNetwork);
        // Demo, and desktop without AllowNetwork, answer non-local callers with 403 and plain
        // text.
        if (desktop && !CurrentUser.IsLocal(context))
        {
            context.Response.StatusCode = 403;
            return context.Response.WriteAsync("Torlefen risponde solo dal computer su cui gira.");
        }
        return next();
    }

    private static Task MustChangePassword(HttpContext context, Func<Task> next)
    {
        if (context.User.Identity?.IsAuthenticated != true || !CurrentUser.MustChangePassword(context.User))
            return next();

        var path = context.Request.Path;
        // These exemptions let the user reach the change page, its action, logout and static
        // files; without them the redirect would loop.
        if (path.StartsWithSegments("/primo-accesso", StringComparison.Ordinal)
            || path.StartsWithSegments("/azioni/primo-accesso", StringComparison.Ordinal)
            || path.StartsWithSegments("/azioni/esci", StringComparison.Ordinal)
            || Gate.IsAlwaysOpen(path))
            return next();
        // API callers get a JSON 403 instead of a redirect they could not follow.
        if (SessionAuthentication.IsApi(context.Request))
        {
            context.Response.StatusCode = 403;
            return context.Response.WriteAsJsonAsync(new ApiError(
                "password_da_cambiare", "Scegli una nuova password prima di continuare."));
        }
        context.Response.Redirect("/primo-accesso");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Decides from the host mode which requests proceed, get redirected or are answered with 503.
/// </summary>
internal static class Gate
{
    public static bool IsAlwaysOpen(PathString path) =>
        path.StartsWithSegments("/health", StringComparison.Ordinal)
        || path.StartsWithSegments("/assets", StringComparison.Ordinal)
        || path.StartsWithSegments("/brand", StringComparison.Ordinal)
        || path == "/favicon.ico";

    /// <summary>
    /// In Ready mode the setup and service pages redirect home. In FirstRun only setup paths pass,
    /// and browser GETs are redirected to setup. In other modes only /azioni/servizio passes.
    /// Requests left over get a 503 answer or the service page.
    /// </summary>
    public static async Task InvokeAsync(HttpContext context, Func<Task> next, TorlefenHost host)
    {
        var path = context.Request.Path;
        var mode = host.Status.Mode;
        if (IsAlwaysOpen(path))
        {
            await next();
            return;
        }
        if (mode == HostMode.Ready)
        {
            if (path.StartsWithSegments("/servizio", StringComparison.Ordinal)
                || path.StartsWithSegments("/primo-avvio", StringComparison.Ordinal))
            {
                context.Response.Redirect("/");
                return;
            }
            await next();
            return;
        }

        var api = SessionAuthentication.IsApi(context.Request);
        if (mode == HostMode.FirstRun)
        {
            if (path.StartsWithSegments("/primo-avvio", StringComparison.Ordinal)
                || path.StartsWithSegments("/azioni/primo-avvio", StringComparison.Ordinal))
            {
                await next();
                return;
            }
            if (!api && HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.Redirect("/primo-avvio");
                return;
            }
        }
        else if (path.StartsWithSegments("/azioni/servizio", StringComparison.Ordinal))
        {
            await next();
            return;
        }

        // API requests get a JSON 503 with the mode title from ServiceText.
        if (api)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsJsonAsync(new ApiError("non_pronto", ServiceText.Title(mode)));
            return;
        }
        // Browser posts and other methods cannot be rewritten to a page, so they get a plain-text
        // 503.
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsync(ServiceText.Title(mode));
            return;
        }
        // Rewriting the path before routing serves the service page at the requested URL without a
        // redirect.
        context.Request.Path = "/servizio";
        await next();
    }
}
