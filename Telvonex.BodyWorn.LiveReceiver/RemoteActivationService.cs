/*
 * Activates a device's stream on command. It caches the latest stream-available event for each
 * device serial, and when an ActivateDeviceStreamCommandV1 arrives it calls ActivateStreamingAsync
 * on the connection that reported that device. StartAsync attaches the event handler and then
 * subscribes to the command, and StopAsync undoes both. The cache is shared by the event handler
 * and the message handler, and both guard it by locking the list itself.
 */
using System.Linq;
using Telvonex.Acs.ServiceApi.AsyncApi.Channel;
using Telvonex.Acs.ServiceApi.AsyncApi.Client;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.ActivateDeviceStream.V1;
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver;

#pragma warning disable CA1001
/// <summary>
/// Hosted service that activates a device's stream when an ActivateDeviceStreamCommandV1 message is received.
/// </summary>
internal class RemoteActivationService : IHostedService, IMessageHandler<ILiveStreamingCommandChannel, ActivateDeviceStreamCommandV1>, INotifySubscriptionError<ILiveStreamingCommandChannel>
#pragma warning restore CA1001
{
    private readonly ILogger<RemoteActivationService> logger;
    private readonly IOwnerClientService ownerClientService;
    private readonly ILiveEventsProvider liveEventsProvider;
    /// <summary>
    /// Holds at most one entry per serial, because each new event replaces the earlier one. Nothing
    /// else removes entries, so a device stays activatable through its last reported connection.
    /// </summary>
    private readonly List<StreamAvailableEventReceivedEventArgs> streamAvailableEvents = new();
    private IAsyncDisposable? commandSubscription;

    public RemoteActivationService(ILogger<RemoteActivationService> logger, IOwnerClientService ownerClientService, ILiveEventsProvider liveEventsProvider)
    {
        this.logger = logger;
        this.ownerClientService = ownerClientService;
        this.liveEventsProvider = liveEventsProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The handler is attached before subscribing, so events that arrive while the subscription
        // is being set up are already cached.
        this.liveEventsProvider.StreamAvailableEventReceived += this.OnStreamAvailableEventReceived;

        var subscriber = this.ownerClientService.OwnerClient
            .GetSubscriber<ILiveStreamingCommandChannel>();
        this.logger.LogDebug("Subscribe to ActivateDeviceStreamCommandV1");
        this.commandSubscription = await subscriber
            .SubscribeAsync<ILiveStreamingCommandChannel, ActivateDeviceStreamCommandV1>(this, cancellationToken);
        this.logger.LogDebug("Subscribed to ActivateDeviceStreamCommandV1");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        this.liveEventsProvider.StreamAvailableEventReceived -= this.OnStreamAvailableEventReceived;
        // commandSubscription stays null if StartAsync failed before the subscription completed.
        if (this.commandSubscription != null)
        {
            await this.commandSubscription.DisposeAsync();
        }
    }

    public async Task HandleMessageAsync(ActivateDeviceStreamCommandV1 message, CancellationToken ct)
    {
        StreamAvailableEventReceivedEventArgs? streamAvailableEvent;
        lock (streamAvailableEvents)
        {
            // Only the lookup runs under the lock. The activation call below runs outside it.
            streamAvailableEvent = streamAvailableEvents.SingleOrDefault(e =>
                e.StreamAvailableEvent.Device.Serial == message.DeviceId.Serial);
        }

        // A command for a serial that has not been seen is logged and dropped, with no retry.
        if (streamAvailableEvent == null)
        {
            this.logger.LogWarning("No stream available event found for device serial {DeviceSerial}",
                message.DeviceId.Serial);
            return;
        }

        this.logger.LogInformation("Activating stream for device serial {DeviceSerial}",
            message.DeviceId.Serial);
        await streamAvailableEvent.SignalingServerConnection.ActivateStreamingAsync(
            streamAvailableEvent.StreamAvailableEvent.Device, null, ct);
    }

    public void OnSubscriptionError(Exception exception)
    {
        this.logger.LogWarning(exception, "Subscription error for ActivateDeviceStreamCommandV1");
    }

    private void OnStreamAvailableEventReceived(object? sender, StreamAvailableEventReceivedEventArgs e)
    {
        lock (streamAvailableEvents)
        {
            // For example, if serial X is cached from connection A and a new event for X arrives
            // from connection B, A's entry is replaced, so later commands go through B.
            var existingEvent = streamAvailableEvents.SingleOrDefault(existingEvent =>
                existingEvent.StreamAvailableEvent.Device.Serial == e.StreamAvailableEvent.Device.Serial);
            if (existingEvent != null)
            {
                streamAvailableEvents.Remove(existingEvent);
            }

            streamAvailableEvents.Add(e);
        }
    }
}
