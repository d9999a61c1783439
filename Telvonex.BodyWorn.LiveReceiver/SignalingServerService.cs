/*
 * Keeps one background live-events loop running for each signaling server named in the latest
 * UseSignalingServersCommandV2. Each command is compared with a dictionary of running connections
 * keyed by device ID. Devices no longer listed are cancelled and awaited, and new ones get a live
 * streamer and a loop that passes every event to the events consumer and reconnects until
 * cancelled. The dictionary is only touched under a lock on itself, and every await happens
 * outside that lock on copied lists.
 */
using System.IO.Pipelines;
using System.Security.Cryptography.X509Certificates;
using Telvonex.Acs.ServiceApi.AsyncApi.Channel;
using Telvonex.Acs.ServiceApi.AsyncApi.Client;
using Telvonex.Acs.ServiceApi.AsyncApi.Subscription;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.UseSignalingServers.V2;
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver;

#pragma warning disable CA1001
internal class SignalingServerService : IHostedService, IMessageHandler<ILiveStreamingCommandChannel, UseSignalingServersCommandV2>,
    INotifySubscriptionError<ILiveStreamingCommandChannel>
#pragma warning restore CA1001
{
    private readonly ILogger<SignalingServerService> logger;
    private readonly IOwnerClientService ownerClientService;
    private readonly ILiveEventsConsumer liveEventsService;
    private readonly ILiveStreamerProvider liveStreamerProvider;
    private readonly ILiveStreamerDebugWriter liveStreamerDebugWriter;
    /// <summary>
    /// Maps each device ID to its running loop task and the cancellation source that stops it.
    /// </summary>
    private readonly Dictionary<string, SignalingServerEventConnection> signalingServerEventConnections = new();
    private IAsyncDisposable? commandSubscription;
    
    public SignalingServerService(ILogger<SignalingServerService> logger,
        IOwnerClientService ownerClientService,
        ILiveEventsConsumer liveEventsService, ILiveStreamerProvider liveStreamerProvider,
        ILiveStreamerDebugWriter liveStreamerDebugWriter)
    {
        this.logger = logger;
        this.ownerClientService = ownerClientService;
        this.liveEventsService = liveEventsService;
        this.liveStreamerProvider = liveStreamerProvider;
        this.liveStreamerDebugWriter = liveStreamerDebugWriter;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var subscriber = this.ownerClientService.OwnerClient
            .GetSubscriber<ILiveStreamingCommandChannel>();
        this.logger.LogDebug("Subscribe to UseSignalingServersCommandV2");
        this.commandSubscription = await subscriber
            .SubscribeAsync<ILiveStreamingCommandChannel, UseSignalingServersCommandV2>(this, cancellationToken);
        this.logger.LogDebug("Subscribed to UseSignalingServersCommandV2");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (commandSubscription != null)
        {
            await commandSubscription.DisposeAsync();
        }

        // Stop any existing tasks, from a copy taken under the lock
        List<SignalingServerEventConnection> connections;
        // Only a snapshot is taken and the entries stay in the dictionary. The stopping happens
        // outside the lock because a lock block cannot contain an await.
        lock (signalingServerEventConnections)
        {
            connections = signalingServerEventConnections.Values.ToList();
        }

        foreach (var connection in connections)
        {
            await StopAsync(connection);
        }
    }

    public async Task HandleMessageAsync(UseSignalingServersCommandV2 message, CancellationToken ct)
    {
        this.logger.LogDebug("Received {MessageType}", message.GetType().Name);
        this.logger.LogDebug("Configuring signaling server event connections for device IDs: {DeviceIds}",
            string.Join(", ", message.SignalingServers));

        List<SignalingServerEventConnection> connectionsToRemove;
        
        // Example: with {A, B} running and a command listing [B, C], A is removed, C is started
        // and B keeps running; A is stopped only after the lock is released.
        lock (signalingServerEventConnections)
        {
            // Remove connections that are no longer present in the new list
            connectionsToRemove = this.GetConnectionsToRemove(message.SignalingServers);
            foreach (var deviceId in connectionsToRemove.Select(connection => connection.DeviceId))
            {
                this.signalingServerEventConnections.Remove(deviceId);
            }

            // Create new connections for devices not already connected
            foreach (var deviceId in message.SignalingServers.Except(signalingServerEventConnections.Keys))
            {
                AddSignalingServerEventConnection(deviceId);
            }
        }

        // The handler completes only after every removed loop has ended.
        await Task.WhenAll(connectionsToRemove.Select(StopAsync));
    }


    public void OnSubscriptionError(Exception exception)
    {
        this.logger.LogWarning(exception, "Subscription error for UseSignalingServersCommandV2");
    }

    private List<SignalingServerEventConnection> GetConnectionsToRemove(
        IReadOnlyList<string> signalingDeviceIds)
    {
        // Runs while the caller holds the lock, with a linear Contains scan of the new list for
        // each existing connection.
        return this.signalingServerEventConnections.Values
            .Where(connection => !signalingDeviceIds.Contains(connection.DeviceId))
            .ToList();
    }

    private void AddSignalingServerEventConnection(string deviceId)
    {
        try
        {
            this.logger.LogInformation("Adding signaling server event connection for device ID: {DeviceId}",
                deviceId);
            var liveStreamer = liveStreamerProvider.CreateLiveStreamer(deviceId);

            var cancellationSource = new CancellationTokenSource();
            // The async loop runs synchronously until its first incomplete await, still inside the
            // caller's lock, and then continues in the background. Its task is kept so StopAsync
            // can await it.
            var task = ProcessLiveEventsLoopAsync(liveStreamer, deviceId, cancellationSource.Token);

            SignalingServerEventConnection connection =
                new SignalingServerEventConnection(task, cancellationSource, deviceId);
            this.signalingServerEventConnections.TryAdd(deviceId, connection);
        }
        catch (Exception ex) when(ex.IsNotFatal())
        {
            // When creation fails, nothing is added, so a later command that lists this device
            // tries again.
            this.logger.LogError(ex, "Error adding signaling server event connection for device ID: {DeviceId}", deviceId);
        } 
    }

    /// <summary>
    /// Cancels, then waits for the loop to end, so the token is no longer in use when its source is
    /// disposed in finally.
    /// </summary>
    private async Task StopAsync(SignalingServerEventConnection connection)
    {
        // Cancel and cleanup existing command task
        await connection.CancellationTokenSource.CancelAsync();
        try
        {
            await connection.ConnectionTask;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("Signaling server event connection for {DeviceId} is canceled.", connection.DeviceId);
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            // A faulted task is stopped too; its loop has already logged the error.
        }
        finally
        {
            connection.CancellationTokenSource.Dispose();
        }
    }

    private async Task ProcessLiveEventsLoopAsync(ILiveStreamer liveStreamer, string deviceId, CancellationToken ct)
    {
        // Create a pipe for event logging
        var logPipe = new Pipe();
        var writeStream = logPipe.Writer.AsStream();

        try
        {
            // Start writing events to stream
            var logWriterTask = this.liveStreamerDebugWriter.WriteToDebugFileAsync(logPipe, $"events_{deviceId}", ct);

            try
            {
                // Each pass opens a fresh event stream. A stream that ends normally is reopened at
                // once, while a LiveStreamingException first costs a one-minute wait.
                while (!ct.IsCancellationRequested)
                {
                    await ProcessLiveEventsAsync(liveStreamer, deviceId, writeStream, ct);
                }
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug("Live event processing canceled for device ID {DeviceId}", deviceId);
            }
            catch (Exception ex) when(ex.IsNotFatal())
            {
                this.logger.LogError(ex, "Error processing live events for device ID {DeviceId}", deviceId);
                // Rethrowing ends this device's loop and faults its task, and StopAsync later
                // absorbs that fault.
                throw;
            }
            finally
            {
                // This runs on cancellation, error and normal exit alike, so the writer task is
                // always awaited before the outer finally disposes the stream.
                this.logger.LogInformation("Live event processing stopped for device ID {DeviceId}", deviceId);
                
                // Wait for the log writer to finish
                await logWriterTask;
            }
        }
        finally
        {
            // Dispose the stream last
            if(writeStream is not null)
            {
                await writeStream.DisposeAsync();
            }
        }
    }
    
    private async Task ProcessLiveEventsAsync(ILiveStreamer liveStreamer, string deviceId, Stream? debugOutput, CancellationToken ct)
    {
        try
        {
            // Process events until the connection is done
            // Each event is handled before the next is read, so events keep their order.
            await foreach (LiveEvent liveEvent in liveStreamer.GetEventsAsync(debugOutput, ct).WithCancellation(ct))
            {
                // Any exception here other than LiveStreamingException, including one from the
                // consumer, leaves this method and ends the device's loop.
                await liveEventsService.HandleLiveEventAsync(liveStreamer, liveEvent, ct);
            }
        }
        catch (LiveStreamingException lsex)
        {
            // The error is only logged as a warning, so the loop stays alive.
            logger.LogWarning($"Error processing live events from {deviceId}: {lsex.Message}");
            // Cancellation during the wait throws OperationCanceledException, which the loop
            // treats as a normal stop.
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
        }
    }
}
