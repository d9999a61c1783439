/*
 * Integration tests against one receiver process shared through ReceiverFixture, driven by bus
 * commands and by lines sent through the stub signaling server. They check what the receiver
 * publishes on the bus, serves over HTTPS, posts to the stub and writes to its log files. The
 * fixture and its Published queue are shared across the class, so each test uses its own signaling
 * server id, serials and sessions. The announcement test counts relative to a starting value.
 */
using System.Net;
using System.Text;

namespace Telvonex.Tests;

/// <summary>
/// The receiver's jobs, run through its start; each test uses its own signaling server, serials
/// and sessions.
/// </summary>
public class ReceiverJobsTests(ReceiverFixture fixture) : IClassFixture<ReceiverFixture>
{
    /// <summary>
    /// Sample event lines; tests rewrite serials and session ids with Replace so their results
    /// don't collide with those of other tests.
    /// </summary>
    private static readonly string[] EventLines = SelfHostedTests.EventLines;

    /// <summary>
    /// Counts the stream port announcements recorded so far; matching the port leaves out any other
    /// StreamServerInfo message.
    /// </summary>
    private int Announcements() => fixture.Published.Count(message =>
        message.Subject == "LiveStreamingEventChannel.StreamServerInfoEventV1"
        && (int?)message.Body["tcpPort"] == ReceiverFixture.PortBase + 54);

    [Fact]
    public void Start_AnnouncesTheStreamPortFirstAndFillsTheDebugLog()
    {
        // Relies on the fixture's subscription existing before the receiver starts, so the start
        // announcement is the first message recorded.
        var first = fixture.Published.First();

        Assert.Equal("LiveStreamingEventChannel.StreamServerInfoEventV1", first.Subject);
        Assert.Equal(ReceiverFixture.PortBase + 54, (int?)first.Body["tcpPort"]);
        // The receiver's debug log names this subscription, showing that the command subscription
        // was made at start.
        Assert.Contains("Subscribed to UseSignalingServersCommandV2", fixture.ReadLogs("telvonex_bwliverecv.debugLog.log"));
    }

    [Fact]
    public async Task Start_WithoutTheDataPath_StopsWithTheValidationMessage()
    {
        using var receiver = ReceiverFixture.StartReceiver(Path.GetTempPath(), new Dictionary<string, string>());

        // Stderr is read to its end before waiting for exit, so a full pipe can't keep the process
        // from exiting.
        var errors = await receiver.StandardError.ReadToEndAsync();
        await receiver.WaitForExitAsync();

        Assert.NotEqual(0, receiver.ExitCode);
        Assert.Contains("Expected AcsComponentDataPath to be non-empty.", errors);
    }

    [Fact]
    public async Task UseSignalingServers_ReplacesTheEventsConnectionAndLogsItsLines()
    {
        // sig-1 comes first so that the second command has a connection to replace; the next call
        // waits until sig-1 is gone and sig-2 is the only open stream.
        await fixture.UseSignalingServerAsync("sig-1");

        await fixture.UseSignalingServerAsync("sig-2");
        await fixture.SendEventAsync("sig-2", EventLines[3]);

        // The raw line must show up in the receiver's per-server debug log, named events_ plus the
        // server id.
        await fixture.WaitUntilAsync(() => Task.FromResult(fixture.ReadLogs("events_sig-2_*.log").Contains(EventLines[3])));
    }

    [Fact]
    public async Task EventLines_ArePublishedAsV1EventsWithTheirDevicesAndFields()
    {
        await fixture.UseSignalingServerAsync("sig-3");

        foreach (var line in EventLines)
        {
            // Replacing CAM- with CAM-3 turns CAM-1 into CAM-31 and CAM-2 into CAM-32, serials no
            // other test uses.
            await fixture.SendEventAsync("sig-3", line.Replace("CAM-", "CAM-3"));
        }

        var available = await fixture.WaitForPublishedAsync("DeviceStreamAvailableEventV1", "CAM-31");
        var active = await fixture.WaitForPublishedAsync("DeviceStreamActiveEventV1", "CAM-32");
        var position = await fixture.WaitForPublishedAsync("PositionEventV1", "CAM-32");
        var unavailable = await fixture.WaitForPublishedAsync("DeviceStreamUnavailableEventV1", "CAM-32");
        Assert.Equal(("sys-1", "w-7", "Ann Smith"), ((string?)available["device"]!["id"]!["systemId"],
            (string?)available["device"]!["wearer"]!["id"], (string?)available["device"]!["wearer"]!["name"]));
        // DateTimeOffset equality compares instants, so the offset the receiver writes doesn't
        // matter.
        Assert.Equal(DateTimeOffset.Parse("2026-12-13T10:00:00+01:00"), available["timestamp"]!.GetValue<DateTimeOffset>());
        // The active line carries no wearer, so the published device keeps wearer null.
        Assert.Null(active["device"]!["wearer"]);
        Assert.Equal(("s-1", "Manual"), ((string?)active["sessionId"], (string?)active["triggerType"]));
        Assert.Equal((59.33, 18.06), ((double)position["latitude"]!, (double)position["longitude"]!));
        Assert.Equal(DateTimeOffset.Parse("2026-12-13T10:01:00+01:00"), unavailable["timestamp"]!.GetValue<DateTimeOffset>());
    }

    [Fact]
    public async Task Mkv_ServesAnActiveSessionUntilItsDeviceIsUnavailable()
    {
        await fixture.UseSignalingServerAsync("sig-4");
        // Moves the active line to CAM-4 and session s-4, then waits for its publish so the
        // session is known before /mkv is called.
        await fixture.SendEventAsync("sig-4", EventLines[1].Replace("CAM-2", "CAM-4").Replace("s-1", "s-4"));
        await fixture.WaitForPublishedAsync("DeviceStreamActiveEventV1", "CAM-4");
        using var client = fixture.CreateHttpClient();

        var response = await client.GetAsync("/mkv?session=s-4");

        Assert.Equal("video/x-matroska", response.Content.Headers.ContentType?.MediaType);
        // The receiver serves the stub's bytes unchanged, with the Matroska media type.
        Assert.Equal(fixture.Media, await response.Content.ReadAsByteArrayAsync());
        // Without a session parameter the endpoint answers 400; with an unknown session it answers
        // 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/mkv")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/mkv?session=unknown")).StatusCode);
        // The per-device stream log records the receiver's POST to the stub's /mkv on base+7.
        await fixture.WaitUntilAsync(() => Task.FromResult(
            fixture.ReadLogs("mkv_stream_CAM-4_*.log").Contains($"POST https://localhost:{ReceiverFixture.PortBase + 7}/mkv answered 200")));

        await fixture.SendEventAsync("sig-4", EventLines[4].Replace("CAM-2", "CAM-4"));
        await fixture.WaitForPublishedAsync("DeviceStreamUnavailableEventV1", "CAM-4");

        // Once the device is unavailable its session is gone, so /mkv answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/mkv?session=s-4")).StatusCode);
    }

    [Fact]
    public async Task ActivateDeviceStream_PostsThroughTheServerThatOfferedTheStream()
    {
        await fixture.UseSignalingServerAsync("sig-5");
        await fixture.SendEventAsync("sig-5", EventLines[0].Replace("CAM-1", "CAM-5"));
        await fixture.WaitForPublishedAsync("DeviceStreamAvailableEventV1", "CAM-5");

        // No signaling server ever offered NOPE; it is sent first, and messages are handled one at
        // a time, so its command is done by the time CAM-5's activation shows up.
        await fixture.PublishCommandAsync("ActivateDeviceStreamCommandV1", new { deviceId = new { serial = "NOPE" } });
        await fixture.PublishCommandAsync("ActivateDeviceStreamCommandV1", new { deviceId = new { serial = "CAM-5" } });

        // Basic credentials with an empty user and the fixture's API key as the password.
        var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":test-api-key"));
        await fixture.WaitUntilAsync(() => Task.FromResult(fixture.Activations.Contains($"activate CAM-5 sig-5 {authorization}")));
        Assert.DoesNotContain(fixture.Activations, activation => activation.StartsWith("activate NOPE"));
        Assert.Contains("No stream available event found for device serial NOPE", fixture.ReadLogs("telvonex_bwliverecv.debugLog.log"));
    }

    [Fact]
    public async Task PublishStreamServerInfo_IsAnsweredWithTheStreamPort()
    {
        // The start announcement and answers from earlier tests are already in the shared queue,
        // so the check counts from here.
        var before = Announcements();

        await fixture.PublishCommandAsync("PublishStreamServerInfoCommandV1", new { });

        await fixture.WaitUntilAsync(() => Task.FromResult(Announcements() == before + 1));
    }
}
