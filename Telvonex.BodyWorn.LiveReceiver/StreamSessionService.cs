/*
 * Keeps the list of active stream sessions and answers lease requests for them by session id. Live
 * events drive the list: a stream-active event replaces any session with that device serial, while
 * stream-available and stream-unavailable events only remove that serial's sessions. Each new
 * session writes debug output into a pipe kept per serial, which a debug writer task consumes.
 * These pipe resources outlive individual sessions and are released only in StopAsync. One async
 * lock guards both collections. Removed sessions are disposed after the lock is released, except
 * in StopAsync, which disposes everything while holding it.
 */
using System.IO.Pipelines;
using Telvonex.Core.Threading;
using Telvonex.Core.Threading.CrashOnFaulted;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal class StreamSessionService : IHostedService, IMkvStreamLeaseProvider
    {
        private readonly ILiveEventsProvider liveEventsProvider;
        private readonly ILiveStreamerDebugWriter liveStreamerDebugWriter;
        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Guarded by sessionLock. Every add first removes that serial's existing sessions, so the
        /// list holds at most one session per serial.
        /// </summary>
        private readonly List<StreamSession> activeSessions = new List<StreamSession>();
        /// <summary>
        /// Keyed by device serial. An entry is created on the first active event for a serial and
        /// kept across later sessions until StopAsync.
        /// </summary>
        private readonly Dictionary<string, DeviceDebugResources> deviceDebugResources = new Dictionary<string, DeviceDebugResources>();
        /// <summary>
        /// An AsyncLock is used because holders await while inside it, which a plain lock cannot
        /// span.
        /// </summary>
        private readonly AsyncLock sessionLock = new AsyncLock();
        
        public StreamSessionService(
            ILiveEventsProvider liveEventsProvider,
            ILiveStreamerDebugWriter liveStreamerDebugWriter,
            ILoggerFactory loggerFactory)
        {
            this.liveEventsProvider = liveEventsProvider;
            this.liveStreamerDebugWriter = liveStreamerDebugWriter;
            this.loggerFactory = loggerFactory;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            liveEventsProvider.StreamActiveEventReceived += OnStreamActiveEventReceived;
            liveEventsProvider.StreamAvailableEventReceived += OnStreamAvailableEventReceived;
            liveEventsProvider.StreamUnavailableEventReceived += OnStreamUnavailableEventReceived;
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            liveEventsProvider.StreamActiveEventReceived -= OnStreamActiveEventReceived;
            liveEventsProvider.StreamAvailableEventReceived -= OnStreamAvailableEventReceived;
            liveEventsProvider.StreamUnavailableEventReceived -= OnStreamUnavailableEventReceived;
            // The token passed to StopAsync only bounds the wait for the lock; all disposal
            // happens while the lock is held.
            using (await sessionLock.LockAsync(cancellationToken))
            {
                foreach (var session in activeSessions)
                {
                    await session.DisposeAsync();
                }
                activeSessions.Clear();
                
                // The keys are copied with ToList because CleanUpDeviceDebugResourcesAsync removes
                // entries from the dictionary being iterated.
                foreach (var serial in deviceDebugResources.Keys.ToList())
                {
                    await CleanUpDeviceDebugResourcesAsync(serial);
                }
            }
        }
        
        public async Task<MkvStreamLease?> GetMkvStreamLeaseAsync(string sessionId)
        {
            StreamSession? streamSession;
            using (await sessionLock.LockAsync(CancellationToken.None))
            {
                // Throws StreamSessionNotFoundException when no session matches; a null result
                // comes only from the session itself.
                streamSession =
                    activeSessions.FirstOrDefault(session => session.SessionId == sessionId)
                    ?? throw new StreamSessionNotFoundException($"No active stream session found for session {sessionId}");
            }

            // Runs after the lock is released, so a slow acquisition does not block event
            // handling. If the session is disposed in the meantime, it returns null.
            return await streamSession.TryGetMkvStreamLeaseAsync();
        }

        public async Task HandleStreamActiveEventReceivedAsync(StreamActiveEventReceivedEventArgs e)
        {
            List<StreamSession> removedSessions;
            using (await sessionLock.LockAsync(CancellationToken.None))
            {
                var serial = e.StreamActiveEvent.Device.Serial;
                // Example: serial A has session s1; an active event for A with session s2 leaves
                // activeSessions as [s2], and s1 is disposed after the lock is released.
                removedSessions = RemoveActiveSessions(serial);
                var resources = GetOrCreateDeviceDebugResources(serial);
                // AsStream(true) leaves the pipe writer open when a session's stream is disposed,
                // so the shared per-serial pipe survives from one session to the next.
                activeSessions.Add(
                    new StreamSession(
                        resources.Pipe.Writer.AsStream(true),
                        e.SignalingServerConnection,
                        e.StreamActiveEvent.Device,
                        e.StreamActiveEvent.SessionId,
                        loggerFactory.CreateLogger<StreamSession>()));
            }

            // The removed sessions are disposed outside the lock, so canceling their lease
            // attempts does not hold up other event handlers.
            await DisposeSessionsAsync(removedSessions);
        }

        /// <summary>
        /// Only removes that serial's sessions; its debug pipe and writer task remain until
        /// StopAsync.
        /// </summary>
        public Task HandleStreamAvailableEventReceivedAsync(StreamAvailableEventReceivedEventArgs e)
        {
            return CleanUpSessionsAsync(e.StreamAvailableEvent.Device.Serial);
        }

        public Task HandleStreamUnavailableEventReceivedAsync(StreamUnavailableEventReceivedEventArgs e)
        {
            return CleanUpSessionsAsync(e.StreamUnavailableEvent.Device.Serial);
        }
        
        private async Task CleanUpSessionsAsync(string serial)
        {
            List<StreamSession> removedSessions;
            using (await sessionLock.LockAsync(CancellationToken.None))
            {
                removedSessions = RemoveActiveSessions(serial);
            }
            await DisposeSessionsAsync(removedSessions);
        }
        
        /// <summary>
        /// Each handler starts its async work and passes the task to CrashOnFaulted without
        /// awaiting it. Overlapping events are serialized only by sessionLock.
        /// </summary>
        private void OnStreamActiveEventReceived(object? sender, StreamActiveEventReceivedEventArgs e)
        {
            HandleStreamActiveEventReceivedAsync(e).CrashOnFaulted();
        }

        private void OnStreamAvailableEventReceived(object? sender, StreamAvailableEventReceivedEventArgs e)
        {
            HandleStreamAvailableEventReceivedAsync(e).CrashOnFaulted();
        }

        private void OnStreamUnavailableEventReceived(object? sender, StreamUnavailableEventReceivedEventArgs e)
        {
           HandleStreamUnavailableEventReceivedAsync(e).CrashOnFaulted();
        }
        
        /// <summary>
        /// The caller must hold sessionLock. Creating the resources also calls
        /// WriteToDebugFileAsync, whose task is stored with the pipe.
        /// </summary>
        private DeviceDebugResources GetOrCreateDeviceDebugResources(string serial)
        {
            if (!deviceDebugResources.TryGetValue(serial, out var resources))
            {
                resources = DeviceDebugResources.Create(liveStreamerDebugWriter, serial);
                deviceDebugResources[serial] = resources;
            }
            return resources;
        }
        
        /// <summary>
        /// The caller must hold sessionLock; a serial with no entry is a no-op.
        /// </summary>
        private async Task CleanUpDeviceDebugResourcesAsync(string serial)
        {
            if (deviceDebugResources.Remove(serial, out var resources))
            {
                await resources.DisposeAsync();
            }
        }
        
        /// <summary>
        /// The caller must hold sessionLock. Matches are copied with ToList before removal so the
        /// list is not modified while being enumerated.
        /// </summary>
        private List<StreamSession> RemoveActiveSessions(string serial)
        {
            var removedSessions = activeSessions.Where(session => session.Serial == serial).ToList();
            foreach (var session in removedSessions)
            {
                activeSessions.Remove(session);
            }

            return removedSessions;
        }
        
        /// <summary>
        /// Awaits each disposal in order, one session at a time.
        /// </summary>
        private static async Task DisposeSessionsAsync(List<StreamSession> streamSessions)
        {
            foreach (var session in streamSessions)
            {
                await session.DisposeAsync();
            }
        }

        /// <summary>
        /// Bundles one device's pipe with the debug writer task that reads it and the token source
        /// that cancels that task.
        /// </summary>
        private sealed class DeviceDebugResources(
            Pipe pipe,
            Task debugWriterTask,
            CancellationTokenSource cts)
        {
            public static DeviceDebugResources Create(
                ILiveStreamerDebugWriter liveStreamerDebugWriter,
                string serial)
            {
                var cts = new CancellationTokenSource();
                var pipe = new Pipe();
                // Example: serial X123 gives the base file name mkv_stream_X123.
                var debugWriterTask = liveStreamerDebugWriter.WriteToDebugFileAsync(pipe, $"mkv_stream_{serial}", cts.Token);
                return new DeviceDebugResources(pipe, debugWriterTask, cts);
            }

            public Pipe Pipe { get; } = pipe;

            public async ValueTask DisposeAsync()
            {
                // Cancels first, then completes the writer side, then awaits the writer task, so
                // the task has ended when this returns; any exception from it surfaces through the
                // await.
                await cts.CancelAsync();
                await Pipe.Writer.CompleteAsync();
                await debugWriterTask;
            }
        }
    }
}
