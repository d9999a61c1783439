/*
 * Starts a broker, a stub signaling server and the built receiver process, then records what the
 * receiver does in three shared collections. InitializeAsync writes one certificate pair, starts
 * nats-server, starts the HTTPS stub, connects a test bus connection and subscribes to every event
 * subject. It then lays out a registry tree and a data folder, launches the receiver with
 * environment settings, and waits until the receiver's HTTPS port answers. Published fills from
 * the bus subscription, and OpenEventStreams and Activations fill from the stub's endpoints. Tests
 * drive the receiver by publishing commands and by writing lines into open event streams.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NATS.Client.Core;

namespace Telvonex.Tests;

/// <summary>
/// Runs the built receiver as the start command does, beside nats-server with TLS and
/// client-certificate verification and a signaling server of the test's on port base+7, and keeps
/// what the receiver publishes on the bus.
/// </summary>
public sealed class ReceiverFixture : IAsyncLifetime
{
    /// <summary>
    /// The receiver's ports are derived from this base: the stub signaling server listens on base+7
    /// and the receiver's HTTPS stream port is base+54, that is 43054.
    /// </summary>
    public const int PortBase = 43000;
    private const int NatsPort = 43111;
    /// <summary>
    /// Written into the fake registry; the activation test expects it as the password of a Basic
    /// authorization header with an empty user name.
    /// </summary>
    private const string ApiKey = "test-api-key";

    /// <summary>
    /// Everything the run writes (certificate, registry tree, receiver data and logs) lives here,
    /// and DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("receiver-").FullName;
    private readonly StringBuilder receiverOutput = new();
    private Process? natsServer;
    private Process? receiver;
    private TestHttpsServer? signalingServer;
    private NatsConnection? bus;

    /// <summary>
    /// The receiver's build output of the same configuration as the tests'.
    /// </summary>
    private static readonly string ReceiverBin =
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "Telvonex.Tests"), "Telvonex.BodyWorn.LiveReceiver");

    public string LogsPath => Path.Combine(folder, "data", "logs");

    /// <summary>
    /// 200,000 random bytes that the stub's /mkv endpoint returns, so a test can compare what the
    /// receiver serves byte for byte.
    /// </summary>
    public byte[] Media { get; } = RandomNumberGenerator.GetBytes(200_000);

    /// <summary>
    /// Every event the receiver publishes, as subject and parsed JSON, in the order the background
    /// reader started in InitializeAsync receives them.
    /// </summary>
    public ConcurrentQueue<(string Subject, JsonNode Body)> Published { get; } = new();

    /// <summary>
    /// Keyed by the Acs-Device-Id header of each open /events request and removed when that request
    /// ends, so the keys show which signaling servers the receiver is connected to now.
    /// </summary>
    public ConcurrentDictionary<string, Channel<string>> OpenEventStreams { get; } = new();

    /// <summary>
    /// "activate SERIAL DEVICE-ID AUTHORIZATION" for each /activate request.
    /// </summary>
    public ConcurrentQueue<string> Activations { get; } = new();

    public async Task InitializeAsync()
    {
        // The same certificate and key serve as the broker's certificate, as its CA and as the
        // client certificate for both this connection and the receiver.
        var (certificatePath, keyPath) = TestCertificates.WritePem(TestCertificates.Localhost, folder);
        // --tlsverify makes the broker demand a client certificate signed by the given CA, so
        // every client here needs the PEM pair.
        natsServer = Process.Start("nats-server",
            $"-a 127.0.0.1 -p {NatsPort} --tlsverify --tlscert {certificatePath} --tlskey {keyPath} --tlscacert {certificatePath}");
        signalingServer = await TestHttpsServer.StartAsync(MapSignalingServer, port: PortBase + 7);
        // A connection whose first attempt failed goes on retrying by itself; each try gets a new one.
        await WaitUntilAsync(async () =>
        {
            bus = new NatsConnection(new NatsOpts
            {
                Url = $"tls://localhost:{NatsPort}",
                TlsOpts = new NatsTlsOpts { CertFile = certificatePath, KeyFile = keyPath, CaFile = certificatePath },
            });
            // ContinueWith turns a failed connect into false instead of an exception, so the loop
            // keeps trying until nats-server is listening.
            if (await bus.ConnectAsync().AsTask().ContinueWith(connecting => connecting.IsCompletedSuccessfully))
            {
                return true;
            }
            await bus.DisposeAsync();
            return false;
        });
        // The > wildcard matches any remaining subject tokens, so every message name on the event
        // channel is caught.
        var events = await bus!.SubscribeCoreAsync<string>("LiveStreamingEventChannel.>");
        // The broker answers a ping only after it has taken the subscription.
        await bus.PingAsync();
        // Reads in the background so InitializeAsync can go on; Published keeps the order in which
        // the broker delivered the messages.
        _ = Task.Run(async () =>
        {
            await foreach (var message in events.Msgs.ReadAllAsync())
            {
                Published.Enqueue((message.Subject, JsonNode.Parse(message.Data!)!));
            }
        });

        // A registry key laid out as folders with one file per value, under the REGISTRY_ROOT
        // handed to the receiver.
        var stationKey = Path.Combine(folder, "registry", "HKEY_LOCAL_MACHINE", "Software", "Telvonex Communications", "Telvonex Camera Station Server");
        Directory.CreateDirectory(Path.Combine(stationKey, "Protected"));
        File.WriteAllText(Path.Combine(stationKey, "ExternalApiPublicCertificatePath"), certificatePath);
        File.WriteAllText(Path.Combine(stationKey, "Protected", "ExternalApiKey"), ApiKey + "\n");
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        // The log configuration comes from the receiver project's Config folder, three levels
        // above its build output, and is copied into the data folder the receiver is given.
        File.Copy(Path.GetFullPath(Path.Combine(ReceiverBin, "../../../Config/log4net.config")), Path.Combine(folder, "data", "log4net.config"));

        // The double underscore maps each name into the AcsEnvironment section of .NET
        // configuration; SSL_CERT_FILE points OpenSSL's default trust file at the test
        // certificate.
        receiver = StartReceiver(folder, new Dictionary<string, string>
        {
            ["AcsEnvironment__AcsPortNumberBase"] = $"{PortBase}",
            ["AcsEnvironment__AcsNatsBrokerPort"] = $"{NatsPort}",
            ["AcsEnvironment__AcsServerCertificatePath"] = certificatePath,
            ["AcsEnvironment__AcsServerPrivateKeyPath"] = keyPath,
            ["AcsEnvironment__AcsClientCertificatePath"] = certificatePath,
            ["AcsEnvironment__AcsClientPrivateKeyPath"] = keyPath,
            ["AcsEnvironment__AcsComponentDataPath"] = Path.Combine(folder, "data"),
            ["REGISTRY_ROOT"] = Path.Combine(folder, "registry"),
            ["SSL_CERT_FILE"] = certificatePath,
        });
        // The output event fires on another thread while WaitUntilAsync may read the text, so both
        // sides take the same lock.
        receiver.OutputDataReceived += (_, line) => { lock (receiverOutput) receiverOutput.AppendLine(line.Data); };
        receiver.BeginOutputReadLine();
        // The HTTPS port opens once every hosted service has started.
        using var client = CreateHttpClient();
        // Any completed response counts as up, even an error status such as 400 for /mkv without a
        // session; only a failed connection keeps the loop going.
        await WaitUntilAsync(async () => (await client.GetAsync("/mkv").ContinueWith(t => t.IsCompletedSuccessfully)));
    }

    /// <summary>
    /// Runs the built dll with dotnet; stdout and stderr are redirected, so a caller must read them
    /// (the fixture reads stdout, the startup test reads stderr).
    /// </summary>
    public static Process StartReceiver(string workingDirectory, Dictionary<string, string> environment)
    {
        var startInfo = new ProcessStartInfo("dotnet", Path.Combine(ReceiverBin, "Telvonex.BodyWorn.LiveReceiver.dll"))
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in environment)
        {
            startInfo.Environment[name] = value;
        }
        return Process.Start(startInfo)!;
    }

    /// <summary>
    /// Accepts only the test certificate, by thumbprint, so the receiver's port base+54 can be
    /// reached without trusting that certificate system-wide.
    /// </summary>
    public HttpClient CreateHttpClient() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == TestCertificates.Localhost.Thumbprint,
    })
    { BaseAddress = new Uri($"https://localhost:{PortBase + 54}") };

    public async Task PublishCommandAsync(string messageName, object message)
    {
        // The subject is the channel name, a dot and the message class name; default JSON options
        // keep property names exactly as written in the object passed in.
        await bus!.PublishAsync($"LiveStreamingCommandChannel.{messageName}", JsonSerializer.SerializeToUtf8Bytes(message));
    }

    /// <summary>
    /// Has the receiver use only this signaling server, and waits for its events request.
    /// </summary>
    public async Task UseSignalingServerAsync(string signalingServer)
    {
        // The names are camelCase so the receiver's web-style JSON reading binds them.
        await PublishCommandAsync("UseSignalingServersCommandV2", new { signalingServers = new[] { signalingServer } });
        // Done only when this server is the only open events stream, which also proves that the
        // receiver dropped its earlier connections.
        await WaitUntilAsync(() => Task.FromResult(OpenEventStreams.Keys.SequenceEqual([signalingServer])));
    }

    /// <summary>
    /// Throws KeyNotFoundException if no events request from that server is open; the /events
    /// handler adds the newline and flushes each line.
    /// </summary>
    public async Task SendEventAsync(string signalingServer, string line) => await OpenEventStreams[signalingServer].Writer.WriteAsync(line);

    public async Task<JsonNode> WaitForPublishedAsync(string messageName, string serial)
    {
        JsonNode? found = null;
        // Scans the whole queue on each poll; the first message with this name and device serial
        // wins, so an earlier publish for the same serial is the one returned.
        await WaitUntilAsync(() => Task.FromResult((found = Published.FirstOrDefault(message =>
            message.Subject == $"LiveStreamingEventChannel.{messageName}"
            && (string?)message.Body["device"]?["id"]?["serial"] == serial).Body) != null));
        return found!;
    }

    /// <summary>
    /// FileShare.ReadWrite lets it read files the receiver still has open for writing; the matching
    /// files are concatenated in enumeration order.
    /// </summary>
    public string ReadLogs(string pattern) => string.Concat(Directory.EnumerateFiles(LogsPath, pattern).Select(path =>
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }));

    public async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Checks first, then sleeps 100 ms between tries; after 151 failed checks, about 15
        // seconds, it throws with everything the receiver printed.
        for (var attempt = 0; !await condition(); attempt++)
        {
            if (attempt == 150)
            {
                lock (receiverOutput)
                {
                    throw new TimeoutException("The condition was not met. Receiver output:\n" + receiverOutput);
                }
            }
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        // Kill(true) ends the receiver's whole process tree.
        receiver?.Kill(true);
        natsServer?.Kill();
        await (signalingServer?.DisposeAsync() ?? ValueTask.CompletedTask);
        await (bus?.DisposeAsync() ?? ValueTask.CompletedTask);
        Directory.Delete(folder, true);
    }

    private void MapSignalingServer(WebApplication app)
    {
        // A long-lived response: it registers a channel under the caller's id and streams each
        // line a test writes to it until the receiver aborts the request.
        app.MapGet("/events", async (HttpContext context) =>
        {
            var deviceId = context.Request.Headers["Acs-Device-Id"].ToString();
            var lines = Channel.CreateUnbounded<string>();
            // A new request with the same id replaces the earlier channel.
            OpenEventStreams[deviceId] = lines;
            try
            {
                // Starting the response sends the headers at once, so the receiver sees its events
                // connection open before any line arrives.
                await context.Response.StartAsync();
                await foreach (var line in lines.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync(line + "\n");
                    await context.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            // Runs once the receiver disconnects, which is how UseSignalingServerAsync sees a
            // dropped server leave the keys.
            OpenEventStreams.TryRemove(deviceId, out _);
        });
        app.MapPost("/activate", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            // Records the serial from the body, the calling server id and the Authorization
            // header, in the form the activation test looks for.
            Activations.Enqueue($"activate {body!["device"]!["serial"]} {context.Request.Headers["Acs-Device-Id"]} {context.Request.Headers.Authorization}");
        });
        // The receiver fetches Matroska data here by POST, and its own /mkv endpoint serves what
        // comes back.
        app.MapPost("/mkv", () => Results.Bytes(Media));
    }
}
