/*
 * Hosts a throwaway HTTPS Kestrel app on loopback for tests. StartAsync builds a slim app, lets
 * the caller map endpoints, and starts it. The result exposes the bound port and stops the app on
 * disposal.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Telvonex.Tests;

/// <summary>
/// A Kestrel server on a free loopback port, its endpoints mapped by the test.
/// </summary>
internal sealed class TestHttpsServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private TestHttpsServer(WebApplication app)
    {
        this.app = app;
        // Read after the app has started, so with port 0 the URL carries the port the system
        // actually picked.
        Port = new Uri(app.Urls.First()).Port;
    }

    public int Port { get; }

    /// <summary>
    /// Port 0 takes a free port.
    /// </summary>
    public static async Task<TestHttpsServer> StartAsync(Action<WebApplication> map, X509Certificate2? certificate = null, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate ?? TestCertificates.Localhost)));
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return new TestHttpsServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first shuts the server down gracefully before its services are disposed.
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
