using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Torlefen.Server;
using Torlefen.Stubs;

namespace Torlefen.Tests.Pages;

/// <summary>
/// One server on a loopback port, its markets and brokers on the stand-in, after the desktop first
/// run on SQLite, with a browser signed in that keeps its cookies and follows no redirect.
/// </summary>
public sealed partial class SignedInServer : IAsyncLifetime
{
    private const string Password = "una-password-lunga";
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-pages-").FullName;
    private InProcessStandIn _standIn = null!;
    private WebApplication _app = null!;

    public HttpClient Client { get; private set; } = null!;

    internal TorlefenHost Host => _app.Services.GetRequiredService<TorlefenHost>();

    internal AppServices Services => Host.Services!;

    public async Task InitializeAsync()
    {
        _standIn = StandIn.Start();
        _app = ServerApp.Build(["--platform", "desktop", "--data-dir", _folder, "--urls", "http://127.0.0.1:0"],
            new ServerOverrides
            {
                Environment = new Dictionary<string, string>(),
                PasswordIterations = 1000,
                MarketHttp = _standIn.Handler,
                MarketSockets = _standIn.Sockets,
                TelegramHttp = _standIn.Handler,
            });
        await _app.StartAsync();
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
        {
            BaseAddress = new Uri(_app.Urls.First()),
        };
        await PostAsync("/primo-avvio", "/azioni/primo-avvio", ("motore", "sqlite"), ("password", Password), ("conferma", Password));
        await Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
    }

    /// <summary>The page as the browser reads its text.</summary>
    public async Task<string> PageAsync(string page) => WebUtility.HtmlDecode(await Client.GetStringAsync(page));

    /// <summary>Posts a form the way the page does, with the anti-forgery field the page carries; gives where it sends the browser.</summary>
    public async Task<string?> PostAsync(string page, string action, params (string Name, string Value)[] fields)
    {
        var token = CsrfField().Match(await PageAsync(page)).Groups[1].Value;
        var form = fields.Select(f => KeyValuePair.Create(f.Name, f.Value)).Append(KeyValuePair.Create("__csrf", token));
        using var answer = await Client.PostAsync(action, new FormUrlEncodedContent(form));
        return answer.Headers.Location?.OriginalString;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _standIn.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }

    [GeneratedRegex("name=\"__csrf\" value=\"([^\"]+)\"")]
    private static partial Regex CsrfField();
}
