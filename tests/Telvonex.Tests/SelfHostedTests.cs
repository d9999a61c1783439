/*
 * Exercises the self-hosted live streamer end to end against a real HTTPS server on loopback. Each
 * test maps only the endpoint it needs, builds a streamer through CreateStreamer, and checks both
 * what the client parses from responses and what it sends. Server handlers store captured request
 * data in local variables, which the test reads after the client call returns. The tests cover
 * event-line parsing with debug echo, activation headers and body, MKV stream retrieval,
 * length-prefixed frame decoding, TLS trust modes, error wrapping into LiveStreamingException, and
 * PEM formatting of CA certificates.
 */
using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Telvonex.BodyWornLive;

namespace Telvonex.Tests;

public class SelfHostedTests
{
    /// <summary>
    /// Five newline-delimited JSON events. The "Unknown" line has no matching event type and is
    /// expected to be dropped, so parsing yields four events while all five lines are echoed to
    /// debug output. The second device has no "type" field, so it should deserialize as the base
    /// Device.
    /// </summary>
    internal static readonly string[] EventLines =
    [
        """{"type":"StreamAvailable","time":"2026-12-13T10:00:00+01:00","device":{"type":"BodyWornCamera","systemId":"sys-1","serial":"CAM-1","wearerId":"w-7","wearerName":"Ann Smith"}}""",
        """{"type":"StreamActive","time":"2026-12-13T10:00:05+01:00","device":{"systemId":"sys-1","serial":"CAM-2"},"sessionId":"s-1","triggerType":"Manual"}""",
        """{"type":"Unknown","time":"2026-12-13T10:00:05+01:00","device":{"systemId":"sys-1","serial":"CAM-2"}}""",
        """{"type":"Position","time":"2026-12-13T10:00:06+01:00","device":{"systemId":"sys-1","serial":"CAM-2"},"latitude":59.33,"longitude":18.06,"eph":4.5}""",
        """{"type":"StreamUnavailable","time":"2026-12-13T10:01:00+01:00","device":{"systemId":"sys-1","serial":"CAM-2"}}""",
    ];

    /// <summary>
    /// Device sent by the activate, MKV and frame requests; its serial and wearer id are checked in
    /// the posted bodies.
    /// </summary>
    private static readonly Device Camera = new BodyWornCamera { SystemId = "sys-1", Serial = "CAM-1", WearerId = "w-7" };

    /// <summary>
    /// By default the client trusts the Localhost test certificate, which matches the "localhost"
    /// name it dials, so only the TLS test varies trust. Credentials are an empty username with
    /// password "key-1", and the extra Acs-Device-Id header is expected on every request.
    /// </summary>
    private static ILiveStreamer CreateStreamer(int port, TlsOptions? tlsOptions = null, string[]? subjectAlternativeNames = null) =>
        SelfHosted.Create($"localhost:{port}",
            tlsOptions ?? TlsOptions.CustomCACertificates(TestCertificates.Localhost.ExportCertificatePem()),
            Authentication.WithUsernamePassword("", "key-1"), subjectAlternativeNames,
            new Dictionary<string, string> { { "Acs-Device-Id", "sig-1" } });

    [Fact]
    public async Task GetEventsAsync_YieldsTheKnownEventsAndWritesEachLineToDebugOutput()
    {
        await using var server = await TestHttpsServer.StartAsync(app => app.MapGet("/events", async (HttpContext context) =>
        {
            foreach (var line in EventLines)
            {
                // Flushing after each line pushes every line to the client separately instead of
                // in one buffered response.
                await context.Response.WriteAsync(line + "\n");
                await context.Response.Body.FlushAsync();
            }
        }));
        var debugOutput = new MemoryStream();

        var events = await CreateStreamer(server.Port).GetEventsAsync(debugOutput).ToListAsync();

        var available = Assert.IsType<StreamAvailableEvent>(events[0]);
        var camera = Assert.IsType<BodyWornCamera>(available.Device);
        Assert.Equal(("sys-1", "CAM-1", "w-7", "Ann Smith"), (camera.SystemId, camera.Serial, camera.WearerId, camera.WearerName));
        // The +01:00 offset in the JSON is kept as a one-hour offset, not converted to UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.FromHours(1)), available.Time);
        var active = Assert.IsType<StreamActiveEvent>(events[1]);
        // IsType checks the exact type, so a device without a type field must stay a plain Device
        // and not become a BodyWornCamera.
        Assert.IsType<Device>(active.Device);
        Assert.Equal(("CAM-2", "s-1", "Manual"), (active.Device.Serial, active.SessionId, active.TriggerType));
        var position = Assert.IsType<PositionEvent>(events[2]);
        Assert.Equal((59.33, 18.06, 4.5), (position.Latitude, position.Longitude, position.Eph));
        Assert.IsType<StreamUnavailableEvent>(events[3]);
        // Four events from five lines confirms that the Unknown line was skipped rather than
        // turned into an event.
        Assert.Equal(4, events.Count);
        var debugText = Encoding.UTF8.GetString(debugOutput.ToArray());
        // Debug output holds each raw line with its newline, including the skipped Unknown line.
        Assert.All(EventLines, line => Assert.Contains(line + "\n", debugText));
    }

    [Fact]
    public async Task ActivateStreamingAsync_PostsTheDeviceWithAuthorizationAndHeaders()
    {
        // Filled by the server handler and read only after ActivateStreamingAsync has returned.
        string? authorization = null, deviceId = null, body = null;
        await using var server = await TestHttpsServer.StartAsync(app => app.MapPost("/activate", async (HttpContext context) =>
        {
            authorization = context.Request.Headers.Authorization;
            deviceId = context.Request.Headers["Acs-Device-Id"];
            body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        }));

        await CreateStreamer(server.Port).ActivateStreamingAsync(Camera);

        // Basic auth with an empty username and password key-1 encodes ":key-1", matching the
        // credentials given in CreateStreamer.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":key-1")), authorization);
        Assert.Equal("sig-1", deviceId);
        var device = JsonNode.Parse(body!)!["device"]!;
        Assert.Equal(("BodyWornCamera", "CAM-1", "w-7"), ((string?)device["type"], (string?)device["serial"], (string?)device["wearerId"]));
    }

    [Fact]
    public async Task GetMkvStreamAsync_YieldsTheServedBytesOnceAndNothingOn404()
    {
        // 100,000 bytes repeating 0 through 255, so any lost or reordered bytes would make the
        // comparison fail.
        var media = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        string? body = null;
        await using var server = await TestHttpsServer.StartAsync(app => app.MapPost("/mkv", async (HttpContext context) =>
        {
            body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // Only session s-1 gets media. Any other session gets 404, which the test expects to
            // produce an empty sequence rather than an exception.
            if (JsonNode.Parse(body)!["session"]!.GetValue<string>() != "s-1")
            {
                return Results.NotFound();
            }
            return Results.Bytes(media);
        }));
        var streamer = CreateStreamer(server.Port);

        var received = new List<byte[]>();
        await foreach (var stream in streamer.GetMkvStreamAsync(Camera, "s-1", VideoOptions.WithH264(), AudioOptions.WithAac()))
        {
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            received.Add(copy.ToArray());
        }
        // Parsed before the second call, because the s-2 request overwrites body.
        var request = JsonNode.Parse(body!)!;
        var missing = await streamer.GetMkvStreamAsync(Camera, "s-2", VideoOptions.WithH264(), AudioOptions.WithAac()).ToListAsync();

        // Single checks that the successful response produced exactly one stream.
        Assert.Equal(media, Assert.Single(received));
        Assert.Equal(("CAM-1", "Aac"), ((string?)request["device"]!["serial"], (string?)request["audio"]!["codec"]));
        Assert.NotNull(request["video"]);
        Assert.Empty(missing);
    }

    [Fact]
    public async Task GetFramesAsync_ListsTheRequestedSourcesAndYieldsEachFrame()
    {
        await using var server = await TestHttpsServer.StartAsync(app => app.MapPost("/frames", async (HttpContext context) =>
        {
            // Each frame is a 5-byte header (one media key byte, then a big-endian Int32 length)
            // followed by that many data bytes. For the 5000-byte frame the length bytes are 00 00
            // 13 88.
            foreach (var (key, data) in new[] { ((byte)0, new byte[] { 1, 2, 3 }), ((byte)1, new byte[5000]) })
            {
                var header = new byte[5];
                header[0] = key;
                BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), data.Length);
                await context.Response.Body.WriteAsync(header);
                await context.Response.Body.WriteAsync(data);
            }
        }));

        // Video is None, so only an audio source should be listed, even though the server still
        // sends a frame with key 0.
        var frames = await CreateStreamer(server.Port).GetFramesAsync(Camera, "s-1", VideoOptions.None, AudioOptions.WithAac());
        var received = await frames.Frames.ToListAsync();

        Assert.Equal(new Source(MediaKey.Audio), Assert.Single(frames.Sources));
        Assert.Equal(2, received.Count);
        // Key byte 0 decodes to Video and key byte 1 to Audio.
        Assert.Equal(MediaKey.Video, received[0].MediaKey);
        Assert.Equal(new byte[] { 1, 2, 3 }, received[0].Data);
        Assert.Equal((MediaKey.Audio, 5000), (received[1].MediaKey, received[1].Data.Length));
    }

    /// <summary>
    /// Each case names a trust setup and says whether activation against a server certificate
    /// issued for otherhost should succeed.
    /// </summary>
    public static TheoryData<string, bool> TrustCases => new()
    {
        { "CustomCACertificates", false },
        { "CustomCACertificatesWithAlternativeName", true },
        { "InsecureCustomCACertificatesIgnoreServerName", true },
        { "InsecureTrustAny", true },
        { "CustomCACertificatesOfAnother", false },
    };

    [Theory]
    [MemberData(nameof(TrustCases))]
    public async Task ServerCertificate_IsCheckedAsTheTlsOptionsSay(string trust, bool accepted)
    {
        // The server's certificate is for "otherhost", which is not the name the client dials.
        var serverCertificate = TestCertificates.Create("otherhost");
        var pem = serverCertificate.ExportCertificatePem();
        await using var server = await TestHttpsServer.StartAsync(app => app.MapPost("/activate", () => "ok"), serverCertificate);
        // The default arm covers CustomCACertificatesOfAnother: it ignores the server name but
        // trusts only the Localhost certificate, so its rejection comes from the unknown
        // certificate, not the name. Plain CustomCACertificates trusts the right certificate yet
        // fails on the name mismatch, and passing otherhost as an alternative name makes it pass.
        var streamer = trust switch
        {
            "CustomCACertificates" => CreateStreamer(server.Port, TlsOptions.CustomCACertificates(pem)),
            "CustomCACertificatesWithAlternativeName" => CreateStreamer(server.Port, TlsOptions.CustomCACertificates(pem), ["otherhost"]),
            "InsecureCustomCACertificatesIgnoreServerName" => CreateStreamer(server.Port, TlsOptions.InsecureCustomCACertificatesIgnoreServerName(pem)),
            "InsecureTrustAny" => CreateStreamer(server.Port, TlsOptions.InsecureTrustAny()),
            _ => CreateStreamer(server.Port, TlsOptions.InsecureCustomCACertificatesIgnoreServerName(TestCertificates.Localhost.ExportCertificatePem())),
        };

        // The request is started once here and awaited in whichever branch applies.
        var activation = streamer.ActivateStreamingAsync(Camera);

        if (accepted)
        {
            await activation;
        }
        else
        {
            await Assert.ThrowsAsync<LiveStreamingException>(() => activation);
        }
    }

    [Fact]
    public async Task Requests_ThrowLiveStreamingExceptionOnAnErrorStatusOrWhenNothingListens()
    {
        var debugOutput = new MemoryStream();
        int port;
        // This server answers every /events request with 401. Disposing it at the end of the block
        // leaves its port with no listener.
        await using (var server = await TestHttpsServer.StartAsync(app => app.MapGet("/events", () => Results.Unauthorized())))
        {
            port = server.Port;
            // AsTask adapts the ValueTask from ToListAsync to the Task that ThrowsAsync expects.
            await Assert.ThrowsAsync<LiveStreamingException>(() => CreateStreamer(port).GetEventsAsync(debugOutput).ToListAsync().AsTask());
        }

        // Nothing listens on the old port now, so a connection failure must also surface as
        // LiveStreamingException rather than a raw network exception.
        await Assert.ThrowsAsync<LiveStreamingException>(() => CreateStreamer(port).ActivateStreamingAsync(Camera));
        // The 401 status is written to debug output as well as raised as an exception.
        Assert.Contains("answered 401", Encoding.UTF8.GetString(debugOutput.ToArray()));
    }

    [Fact]
    public void TlsOptions_WrapsPemBodiesAt64AndRefusesNull()
    {
        var certificates = new[] { TestCertificates.Localhost, TestCertificates.Create("otherhost") };

        // Both certificates go through the map, and its "ca" entry holds their concatenated PEM
        // text.
        var pem = (string)TlsOptions.CustomCACertificates(certificates).ToSelfHostedTlsMap()["ca"];

        // Splitting on Environment.NewLine assumes the PEM uses the platform line ending;
        // RemoveEmptyEntries drops the trailing blank entry.
        var lines = pem.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.All(lines, line => Assert.InRange(line.Length, 1, 64));
        // Each certificate contributes one BEGIN and one END line, so two certificates give four
        // dashed lines.
        Assert.Equal(certificates.Length * 2, lines.Count(line => line.StartsWith("-----")));
        var imported = new X509Certificate2Collection();
        imported.ImportFromPem(pem);
        // Re-importing checks that the PEM round-trips every certificate in the given order.
        Assert.Equal(certificates.Select(c => c.Thumbprint), imported.Select(c => c.Thumbprint));
        // An empty certificate list yields an empty PEM value instead of throwing.
        Assert.Equal("", TlsOptions.CustomCACertificates(Array.Empty<X509Certificate2>()).ToSelfHostedTlsMap()["ca"]);
        Assert.Throws<ArgumentNullException>(() => TlsOptions.CustomCACertificates((string)null!));
        Assert.Throws<ArgumentNullException>(() => TlsOptions.CustomCACertificates((IEnumerable<X509Certificate2>)null!));
        Assert.Throws<ArgumentNullException>(() => TlsOptions.InsecureCustomCACertificatesIgnoreServerName((string)null!));
        Assert.Throws<ArgumentNullException>(() => TlsOptions.InsecureCustomCACertificatesIgnoreServerName((IEnumerable<X509Certificate2>)null!));
    }
}
