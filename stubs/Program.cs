// Stand-in for the outside servers Torlefen calls, run as a program: stubs/start serves it on ports
// 443 and 8443 of 127.0.0.1 with the certificate it made, for host names it maps there. Not those services.
using System.Security.Cryptography.X509Certificates;

namespace Torlefen.Stubs;

internal static class Program
{
    /// <summary><c>hosts</c> lists the host names; otherwise the argument is the folder holding server.crt and server.key.</summary>
    public static async Task Main(string[] args)
    {
        if (args is ["hosts"])
        {
            Console.WriteLine(string.Join('\n', StandIn.Hosts));
            return;
        }
        var folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, ".local");
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "server.crt"), Path.Combine(folder, "server.key"));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var port in new[] { 443, 8443 })
                kestrel.Listen(System.Net.IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
        });
        var app = StandIn.Build(builder);
        app.Logger.LogWarning("Stand-in for {Count} hosts on 127.0.0.1:443 and :8443", StandIn.Hosts.Count);
        await app.RunAsync().ConfigureAwait(false);
    }
}
