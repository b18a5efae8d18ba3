/*
 * Starts the real server with --demo on a loopback port, then uses an HTTP client that keeps
 * cookies and follows no redirect. It checks that the home, diary and settings pages show the
 * demo's data with no sign-in step. It also checks that posting new OKX keys is turned away and
 * nothing is stored.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Torlefen.Server;

namespace Torlefen.Tests.Demo;

/// <summary>The server started with --demo: signed in on its own data, and nothing of the broker keys changes.</summary>
public sealed partial class DemoServerTests
{
    [Fact]
    public async Task DemoOpensSignedInOnItsDataAndRefusesNewBrokerKeys()
    {
        // Port 0 lets the system pick a free port; app.Urls gives the one chosen after StartAsync.
        var app = ServerApp.Build(["--demo", "--urls", "http://127.0.0.1:0"], new ServerOverrides { PasswordIterations = 1000 });
        await app.StartAsync();
        try
        {
            var host = app.Services.GetRequiredService<TorlefenHost>();
            // Pages are read only once the host reports Ready, with a limit of 30 seconds.
            await host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
            // Redirects are not followed, so the Location header of the refused post can be read.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
            {
                BaseAddress = new Uri(app.Urls.First()),
            };

            var home = await client.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);
            var html = WebUtility.HtmlDecode(await home.Content.ReadAsStringAsync());
            // The last day's total of daily.csv, a holding of positions.csv, the diary's latest entry.
            const string latest = "Controllo dei conti: OKX Europe e Alpaca coincidono con il registro.";
            Assert.Contains("10.412,46", html);
            Assert.Contains("Solana", html);
            Assert.Contains(latest, html);
            Assert.Contains(latest, WebUtility.HtmlDecode(await client.GetStringAsync("/diario")));

            var settings = await (await client.GetAsync("/impostazioni")).Content.ReadAsStringAsync();
            Assert.Contains("Nella modalità dimostrativa chiavi e capitale non si cambiano.", WebUtility.HtmlDecode(settings));
            // The token from the settings form's hidden __csrf field is sent back with the post,
            // as the page's own form would.
            var token = CsrfField().Match(settings).Groups[1].Value;
            var refused = await client.PostAsync("/azioni/chiavi/okx", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["OKX_API_KEY"] = "chiave", ["OKX_API_SECRET"] = "segreto", ["OKX_API_PASSPHRASE"] = "frase", ["__csrf"] = token,
            }));
            Assert.Equal("/impostazioni?errore=motore#conti", refused.Headers.Location?.OriginalString);
            // After the refusal, the secret store must still report the key as unset.
            Assert.False((await host.Services!.Secrets.StatusAsync("OKX_API_KEY")).IsSet);
        }
        finally
        {
            // Stopping and disposing inside finally releases the server even when an assertion
            // fails.
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// Captures the value attribute of the hidden __csrf input, which can be any run of characters
    /// except a double quote.
    /// </summary>
    [GeneratedRegex("name=\"__csrf\" value=\"([^\"]+)\"")]
    private static partial Regex CsrfField();
}
