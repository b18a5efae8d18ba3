/*
 * Starts the whole server in-process on a loopback port through ServerApp.Build with
 * ServerOverrides, then drives it the way a browser would. Redirects are read from the Location
 * header, and forms are posted with the CSRF token scraped from the page. Running owns the app and
 * its client; disposing it stops the app and clears the SQLite pools. Tests wait for a
 * TorlefenHost mode before acting. Tests on a ManualClock move the clock and then poll with
 * UntilAsync until the server has caught up.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Torlefen.Core;
using Torlefen.Server;
using Torlefen.Stubs;

namespace Torlefen.Tests.Server;

/// <summary>The server as it starts: desktop first run, Docker from the environment, the maintenance page.</summary>
public sealed partial class ServerStartTests : IDisposable
{
    /// <summary>
    /// Serves both as the Docker admin password and as the password chosen during the desktop first
    /// run.
    /// </summary>
    private const string Password = "una-password-lunga";
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-server-").FullName;

    /// <summary>
    /// Passing withKey false leaves out TORLEFEN_SECRET_KEY, the case the service-page test needs.
    /// </summary>
    private static Dictionary<string, string> Docker(bool withKey = true)
    {
        var environment = new Dictionary<string, string>
        {
            ["TORLEFEN_DB_ENGINE"] = "sqlite",
            ["TORLEFEN_ADMIN_PASSWORD"] = Password,
        };
        if (withKey) environment["TORLEFEN_SECRET_KEY"] = new string('k', 40);
        return environment;
    }

    [Fact]
    public async Task DesktopFirstRunOnSqliteEndsSignedInAndReady()
    {
        // An empty environment on the desktop platform, in a new folder with no config.toml, so
        // the host comes up in FirstRun.
        await using var server = await Running.StartAsync(_folder, "desktop", new Dictionary<string, string>());
        await server.Host.WaitForAsync(HostMode.FirstRun, TimeSpan.FromSeconds(30));
        // Before setup, the root redirects to the first-run page and health answers 503.
        Assert.Equal("/primo-avvio", (await server.Client.GetAsync("/")).Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await server.Client.GetAsync("/health")).StatusCode);

        // Posting engine, password and confirmation completes setup in that one request. The
        // response sends the browser to /, and the cookie it sets already signs it in as admin.
        var done = await server.PostAsync("/primo-avvio", "/azioni/primo-avvio",
            ("motore", "sqlite"), ("password", Password), ("conferma", Password));

        Assert.Equal("/", done.Headers.Location?.OriginalString);
        Assert.Equal(HostMode.Ready, server.Host.Status.Mode);
        Assert.Contains("\"username\":\"admin\"", await server.Client.GetStringAsync("/api/me"));
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/health")).StatusCode);
        Assert.True(File.Exists(Path.Combine(_folder, "config.toml")));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndTheLimiterLocks()
    {
        await using var server = await Running.StartAsync(_folder, "docker", Docker());
        await server.Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));

        // Each of the five wrong attempts is refused as a wrong password, not yet as a wait.
        for (var i = 0; i < 5; i++)
        {
            var refused = await server.PostAsync("/accesso", "/azioni/accesso", ("password", "sbagliata-" + i));
            Assert.StartsWith("/accesso?errore=password", refused.Headers.Location?.OriginalString);
        }
        // Once locked, not even the right password is read.
        var locked = await server.PostAsync("/accesso", "/azioni/accesso", ("password", Password));
        Assert.StartsWith("/accesso?errore=attesa", locked.Headers.Location?.OriginalString);
        // No sign-in cookie was ever set, so the API still answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task DockerStartsFromTheEnvironmentAndForcesANewPassword()
    {
        await using var server = await Running.StartAsync(_folder, "docker", Docker());
        await server.Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));

        // The Docker password signs in, but / then redirects to the first-access page until a new
        // password is set.
        var signedIn = await server.PostAsync("/accesso", "/azioni/accesso", ("password", Password));
        Assert.Equal("/", signedIn.Headers.Location?.OriginalString);
        Assert.Equal("/primo-accesso", (await server.Client.GetAsync("/")).Headers.Location?.OriginalString);

        const string next = "la-nuova-password-scelta";
        var changed = await server.PostAsync("/primo-accesso", "/azioni/primo-accesso",
            ("attuale", Password), ("nuova", next), ("conferma", next));
        // A successful change redirects with ok=password, and after that / answers 200 instead of
        // redirecting.
        Assert.Equal("/?ok=password", changed.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task AMissingDockerKeyShowsItsProblemOnTheServicePage()
    {
        await using var server = await Running.StartAsync(_folder, "docker", Docker(withKey: false));
        await server.Host.WaitForAsync(HostMode.ConfigProblem, TimeSpan.FromSeconds(30));

        var page = await server.Client.GetAsync("/servizio");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, page.StatusCode);
        // The service page names the missing variable.
        Assert.Contains("TORLEFEN_SECRET_KEY", await page.Content.ReadAsStringAsync());
        var health = await server.Client.GetAsync("/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, health.StatusCode);
        // Health still reports the mode as JSON while it answers 503.
        Assert.Contains("\"mode\":\"ConfigProblem\"", await health.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnIdentityProblemOffersAndAppliesStartingOver()
    {
        // The first start creates the database and the installation file. Disposing the server at
        // the end of this statement releases the files before they are deleted.
        await using (var first = await Running.StartAsync(_folder, "docker", Docker()))
            await first.Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
        // The database goes, the installation file stays: the file of a history this database lacks.
        foreach (var file in Directory.GetFiles(Path.Combine(_folder, "db"))) File.Delete(file);

        await using var server = await Running.StartAsync(_folder, "docker", Docker());
        // The new empty database does not match the kept installation file, so the host stops in
        // IdentityProblem.
        await server.Host.WaitForAsync(HostMode.IdentityProblem, TimeSpan.FromSeconds(30));
        var page = await server.Client.GetAsync("/");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, page.StatusCode);
        Assert.Contains("/azioni/servizio/da-capo", await page.Content.ReadAsStringAsync());

        // Starting over asks for the admin password. Afterwards the old installation file survives
        // under exactly one name with the precedente- suffix.
        var chosen = await server.PostAsync("/", "/azioni/servizio/da-capo", ("password", Password));

        Assert.Equal("/", chosen.Headers.Location?.OriginalString);
        Assert.Equal(HostMode.Ready, server.Host.Status.Mode);
        Assert.Single(Directory.GetFiles(_folder, "installation.json.precedente-*"));
    }

    [Fact]
    public async Task AMarketDataDownloadHeldUpDoesNotHoldUpTheEnginesJobsNorItsBeat()
    {
        var clock = new ManualClock(new DateTimeOffset(2026, 12, 15, 2, 59, 0, TimeSpan.Zero));
        // The StandIn and the server both read this ManualClock, so time moves for them only
        // through Set and Advance.
        await using var stand = StandIn.Start(() => clock.UtcNow);
        // Wraps the StandIn handler so that archive requests hang until Release is completed.
        var archive = new HeldArchive(stand.Handler);
        // Trading stays off: its first decision would wait for the start's history, paced on this clock.
        await using var server = await Running.StartAsync(_folder, "docker", Docker(), o => o with
        {
            Clock = clock, MarketData = true, MarketHttp = archive, MarketSockets = stand.Sockets, Trading = false,
        });
        try
        {
            await server.Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
            var services = server.Host.Services!;

            // At 03:00 the research archives start downloading, and the archive does not answer.
            clock.Set(clock.UtcNow.AddMinutes(1));
            // Waits until a request has actually reached the archive and is hanging there.
            await archive.Asked.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // For each of three more minutes, the host's LastCheckUtc must reach the new time and
            // exactly one segnale-di-vita run must be due at that minute, all while the download
            // hangs.
            for (var minute = 0; minute < 3; minute++)
            {
                clock.Advance(TimeSpan.FromMinutes(1));
                await UntilAsync(async () => server.Host.LastCheckUtc == clock.UtcNow && await services.Db.ReadAsync(s => s.CountAsync(
                    "SELECT COUNT(*) FROM job_runs WHERE job = 'segnale-di-vita' AND due_at = @d", ("d", clock.UtcNow))) == 1,
                    "the engine's jobs stopped behind the download");
            }
            // dati-storico is still among the next 50 scheduled jobs and dati-ricerca has no
            // recorded run, so the download had not finished while the other jobs kept running.
            Assert.Contains(services.Upcoming(50), u => u.Name == "dati-storico");
            Assert.Equal(0, await services.Db.ReadAsync(s => s.CountAsync("SELECT COUNT(*) FROM job_runs WHERE job = 'dati-ricerca'")));
        }
        finally
        {
            // Lets the held request go even when an assertion failed, before the server is
            // disposed at the end of the method.
            archive.Release.TrySetResult();
        }
    }

    [Fact]
    public async Task TheNightlyCopyIsTakenAtHalfPastThreeLocalTime()
    {
        // 02:29 UTC is 03:29 in Rome in December.
        var clock = new ManualClock(new DateTimeOffset(2026, 12, 15, 2, 29, 0, TimeSpan.Zero));
        await using var server = await Running.StartAsync(_folder, "docker", Docker(), o => o with { Clock = clock });
        await server.Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
        var backups = server.Host.Services!.Backups;
        // A new folder has no backups before the clock reaches the scheduled minute.
        Assert.Empty(backups.List());

        // One minute on, at 02:30 UTC, the nightly job falls due.
        clock.Advance(TimeSpan.FromMinutes(1));
        await UntilAsync(() => Task.FromResult(backups.List().Count > 0), "no nightly copy");
        // Exactly one backup exists, and its name ends with the nightly suffix.
        Assert.EndsWith("-notte", Assert.Single(backups.List()).Name);
    }

    /// <summary>
    /// Polls every 50 ms on the real clock and fails with the given message once the predicate is
    /// still false after 20 seconds. The predicate is checked before the deadline, so a true answer
    /// at the last moment still passes.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> done, string failure)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await done())
        {
            Assert.True(DateTime.UtcNow < deadline, failure);
            await Task.Delay(50);
        }
    }

    /// <summary>The stand-in's answers, but the Binance archive holds every request until released.</summary>
    private sealed class HeldArchive(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Completed on the first archive request. RunContinuationsAsynchronously keeps the test's
        /// continuation off the handler's thread, so the request goes on to wait for Release.
        /// </summary>
        public TaskCompletionSource Asked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completed by the test. Until then every archive request hangs, unless its own
        /// cancellation token fires first.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only requests to data.binance.vision are held; every other request passes straight
            // to the inner handler.
            if (request.RequestUri?.Host == "data.binance.vision")
            {
                Asked.TrySetResult();
                await Release.Task.WaitAsync(cancellationToken);
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }

    public void Dispose()
    {
        // Deletion is best effort. An IOException, such as one raised while a file is still open,
        // is swallowed so that it does not fail a test that passed.
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }

    /// <summary>One server on a loopback port, with a browser that keeps its cookies and follows no redirect.</summary>
    private sealed partial class Running(WebApplication app, HttpClient client) : IAsyncDisposable
    {
        public HttpClient Client => client;

        /// <summary>
        /// Resolved from the app's container each time the property is read.
        /// </summary>
        public TorlefenHost Host => app.Services.GetRequiredService<TorlefenHost>();

        public static async Task<Running> StartAsync(string folder, string platform, IReadOnlyDictionary<string, string> environment,
            Func<ServerOverrides, ServerOverrides>? adjust = null)
        {
            // Defaults shared by every test: a low password iteration count, a 200 ms database
            // check interval, and market data turned off. The adjust function may replace any of
            // them.
            var overrides = new ServerOverrides
            {
                Environment = environment,
                PasswordIterations = 1000,
                DatabaseCheckInterval = TimeSpan.FromMilliseconds(200),
                // The start is what is tested here, not the collection of market data.
                MarketData = false,
            };
            // Port 0 lets the operating system pick a free port; the real address is read from
            // app.Urls after StartAsync.
            var app = ServerApp.Build(["--platform", platform, "--data-dir", folder, "--urls", "http://127.0.0.1:0"],
                adjust is null ? overrides : adjust(overrides));
            await app.StartAsync();
            // Redirects are not followed, so tests can read Location. Cookies are kept, so a
            // sign-in carries over to later requests.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
            {
                BaseAddress = new Uri(app.Urls.First()),
            };
            return new Running(app, client);
        }

        /// <summary>Posts a form the way the page does, with the anti-forgery field the page carries.</summary>
        public async Task<HttpResponseMessage> PostAsync(string page, string action, params (string Name, string Value)[] fields)
        {
            // The maintenance page answers 503 and still carries its forms.
            var html = await (await client.GetAsync(page)).Content.ReadAsStringAsync();
            // Takes the token from the first __csrf field in the page and sends it as __csrf
            // alongside the given fields.
            var token = CsrfField().Match(html).Groups[1].Value;
            var form = fields.Select(f => KeyValuePair.Create(f.Name, f.Value)).Append(KeyValuePair.Create("__csrf", token));
            return await client.PostAsync(action, new FormUrlEncodedContent(form));
        }

        public async ValueTask DisposeAsync()
        {
            // The client goes first, then the app is stopped and disposed. Clearing the SQLite
            // pools closes pooled connections so the test's Dispose can delete the database files.
            client.Dispose();
            await app.StopAsync();
            await app.DisposeAsync();
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Captures the value of the hidden __csrf input; it only matches when name comes before
        /// value in the markup.
        /// </summary>
        [GeneratedRegex("name=\"__csrf\" value=\"([^\"]+)\"")]
        private static partial Regex CsrfField();
    }
}
