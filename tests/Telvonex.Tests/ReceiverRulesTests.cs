/*
 * Unit tests that build receiver classes directly with test doubles, without starting the process.
 * They cover the debug writer, using a clock that steps one second on each read, and a stream
 * session, using a scripted streamer. They also cover the signaling server service, whose streamer
 * provider picks a streamer by server id, and the environment validation. QueuedStreamer decides
 * each result by its call count, so the order of calls within a test matters.
 */
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.UseSignalingServers.V2;
using Telvonex.BodyWorn.LiveReceiver;
using Telvonex.BodyWornLive;

namespace Telvonex.Tests;

public class ReceiverRulesTests
{
    [Fact]
    public async Task DebugWriter_StartsANewFileAfterOneMegabyteAndDeletesItsOwnFilesOlderThanSevenDays()
    {
        var dataPath = Directory.CreateTempSubdirectory("debug-writer-").FullName;
        var logs = Directory.CreateDirectory(Path.Combine(dataPath, "logs")).FullName;
        // A fixed start makes the generated file names predictable; SteppingClock then adds a
        // second on each read of UtcNow.
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        // Two old files share the writer's base name and one doesn't; only the sig-1 file that is
        // 8 days old should be deleted.
        foreach (var (name, days) in new[] { ("events_sig-1_old.log", 8), ("events_sig-1_recent.log", 6), ("events_sig-2_old.log", 8) })
        {
            File.WriteAllText(Path.Combine(logs, name), "");
            File.SetLastWriteTimeUtc(Path.Combine(logs, name), now.AddDays(-days));
        }
        var writer = new LiveStreamerDebugWriter(NullLogger<LiveStreamerDebugWriter>.Instance, new FileService(),
            new SteppingClock(now), new LogConfiguration(Options.Create(new AcsEnvironment { AcsComponentDataPath = dataPath })));
        var pipe = new Pipe();

        // Writing starts before any data is sent, so the pipe drains as lines arrive; disposing
        // the stream completes the pipe writer, which ends the writer's loop.
        var writing = writer.WriteToDebugFileAsync(pipe, "events_sig-1", CancellationToken.None);
        await using (var stream = pipe.Writer.AsStream())
        {
            // 1,100 lines of 999 x characters and a newline, 1,100,000 bytes in all.
            for (var i = 0; i < 1100; i++)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(new string('x', 999) + "\n"));
            }
        }
        await writing;

        var files = Directory.GetFiles(logs).Select(Path.GetFileName).Order().ToList();
        // Seconds 02 and 04 come from SteppingClock reads made by the writer; the 8-day sig-1 file
        // is gone and the sig-2 one remains.
        Assert.Equal(["events_sig-1_20261213_120002.log", "events_sig-1_20261213_120004.log", "events_sig-1_recent.log", "events_sig-2_old.log"], files);
        // 1,049 lines of 1,000 bytes pass one megabyte; the other 51 go to the next file.
        Assert.Equal(1_049_000, new FileInfo(Path.Combine(logs, files[0]!)).Length);
        Assert.Equal(51_000, new FileInfo(Path.Combine(logs, files[1]!)).Length);
        Directory.Delete(dataPath, true);
    }

    [Fact]
    public async Task StreamSession_HandsOutOneLeaseAtATimeAndNoneOnceDisposed()
    {
        // A fresh streamer, because its Calls count decides each outcome.
        var streamer = new QueuedStreamer();
        var session = new StreamSession(Stream.Null, streamer, new Device { Serial = "CAM-1" }, "s-1", NullLogger<StreamSession>.Instance);

        // A failed and an empty acquisition both leave the slot free.
        Assert.Null(await session.TryGetMkvStreamLeaseAsync());
        Assert.Null(await session.TryGetMkvStreamLeaseAsync());
        // The third call yields a stream, so a lease comes back and stays held.
        var lease = await session.TryGetMkvStreamLeaseAsync();
        var whileHeld = await session.TryGetMkvStreamLeaseAsync();
        // Releasing the lease frees the slot for the next caller.
        await lease!.DisposeAsync();
        var afterRelease = await session.TryGetMkvStreamLeaseAsync();
        await afterRelease!.DisposeAsync();
        await session.DisposeAsync();

        Assert.Null(whileHeld);
        Assert.Null(await session.TryGetMkvStreamLeaseAsync());
        // Four calls: the two failing ones, the first lease and the lease after release; the
        // request made while held and the one after disposal never reached the streamer.
        Assert.Equal(4, streamer.Calls);
    }

    [Fact]
    public async Task SignalingServerService_StopsEveryConnectionWhenOneHasFaulted()
    {
        var waiting = new QueuedStreamer();
        // sig-1 gets a streamer whose events throw at once, and sig-2 gets one whose events wait
        // until they are cancelled.
        var service = new SignalingServerService(NullLogger<SignalingServerService>.Instance, null!, null!,
            new StreamerProvider(deviceId => deviceId == "sig-1" ? new QueuedStreamer { FailsEvents = true } : waiting), new NoDebugWriter());
        await service.HandleMessageAsync(new UseSignalingServersCommandV2 { SignalingServers = ["sig-1", "sig-2"] }, CancellationToken.None);

        // StopAsync must still cancel sig-2's waiting events after sig-1's connection has faulted.
        await service.StopAsync(CancellationToken.None);

        Assert.True(waiting.EventsStopped);
    }

    [Fact]
    public void AcsEnvironmentValidation_NamesEachBadSetting()
    {
        // 70000 is above the highest TCP port, 65535, and AcsComponentDataPath is left empty, so
        // exactly these two failures are expected, in this order.
        var environment = new AcsEnvironment
        {
            AcsPortNumberBase = 70000, AcsNatsBrokerAddress = "localhost", AcsNatsBrokerPort = 32111,
            AcsServerCertificatePath = "c.pem", AcsServerPrivateKeyPath = "k.pem", AcsClientCertificatePath = "c.pem", AcsClientPrivateKeyPath = "k.pem",
        };

        var failed = new AcsEnvironmentValidation().Validate(null, environment);
        environment.AcsPortNumberBase = 33000;
        environment.AcsComponentDataPath = "data";

        Assert.Equal(["Expected port number AcsPortNumberBase to not have the invalid value 70000.", "Expected AcsComponentDataPath to be non-empty."], failed.Failures);
        Assert.True(new AcsEnvironmentValidation().Validate(null, environment).Succeeded);
    }

    /// <summary>
    /// Each read of UtcNow returns one second later than the read before, so every clock read by
    /// the code under test shows up in its output.
    /// </summary>
    private sealed class SteppingClock(DateTime start) : ITimeService
    {
        private DateTime now = start;

        public DateTime UtcNow => now = now.AddSeconds(1);
    }

    /// <summary>
    /// Lets a test choose the streamer for each device id.
    /// </summary>
    private sealed class StreamerProvider(Func<string, ILiveStreamer> create) : ILiveStreamerProvider
    {
        public ILiveStreamer CreateLiveStreamer(string deviceId) => create(deviceId);
    }

    private sealed class NoDebugWriter : ILiveStreamerDebugWriter
    {
        /// <summary>
        /// Completes at once without reading the pipe.
        /// </summary>
        public Task WriteToDebugFileAsync(Pipe pipe, string baseFileName, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// Its first Matroska request fails, its second finds no stream, the others yield one. Its
    /// events fail at once when FailsEvents is set, else they wait until cancelled.
    /// </summary>
    private sealed class QueuedStreamer : ILiveStreamer
    {
        public int Calls { get; private set; }

        public bool FailsEvents { get; init; }

        public bool EventsStopped { get; private set; }

        public async IAsyncEnumerable<Stream> GetMkvStreamAsync(Device device, string session, VideoOptions videoOptions,
            AudioOptions audioOptions, Stream? debugOutput = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.Yield();
            // The count goes up on each enumeration rather than on each call, because an async
            // iterator runs only when it is enumerated.
            if (++Calls == 1)
            {
                throw new LiveStreamingException("refused");
            }
            if (Calls > 2)
            {
                yield return new MemoryStream([1, 2, 3]);
            }
        }

        public async IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream? debugOutput = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (FailsEvents)
            {
                throw new InvalidOperationException("bus closed");
            }
            try
            {
                // Waits until the token is cancelled; the cancellation passes through finally,
                // which records that the events stopped.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            finally
            {
                EventsStopped = true;
            }
            yield break;
        }

        /// <summary>
        /// These tests never call it; it throws if called.
        /// </summary>
        public Task<IFrames> GetFramesAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions,
            Stream? debugOutput = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task ActivateStreamingAsync(Device device, Stream? debugOutput = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
