/*
 * Announces this receiver's live-stream TCP port by publishing StreamServerInfoEventV1. It
 * publishes in two cases: when a PublishStreamServerInfoCommandV1 arrives on the command channel,
 * and each time the NATS connection reports Connected, so the port is announced again after every
 * reconnect. StartAsync hooks the connection event and subscribes to the command; StopAsync
 * unhooks the event and disposes the subscription. A publish failure that is not fatal is logged
 * and swallowed, so neither path faults on it.
 */
using Telvonex.Acs.ServiceApi.AsyncApi;
using Telvonex.Acs.ServiceApi.AsyncApi.Channel;
using Telvonex.Acs.ServiceApi.AsyncApi.Client;
using Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester;
using Telvonex.Acs.ServiceApi.AsyncApi.Subscription;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.PublishStreamServerInfo.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.StreamServerInfo.V1;
using Telvonex.Core.Threading.CrashOnFaulted;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal class StreamServerInfoService(
        ILogger<StreamServerInfoService> logger,
        ServerConfiguration serverConfiguration,
        IOwnerClientService ownerClientService,
        INatsConnectionEvents natsConnectionEvents) : IHostedService, IMessageHandler<
        ILiveStreamingCommandChannel, PublishStreamServerInfoCommandV1>,
        INotifySubscriptionError<ILiveStreamingCommandChannel>
    {
        /// <summary>
        /// The publisher is created on first publish rather than at construction, so the owner
        /// client is not used until something is actually sent.
        /// </summary>
        private readonly Lazy<IPublisher<ILiveStreamingEventChannel, StreamServerInfoEventV1>> streamServerEventPublisher = new (
            () => ownerClientService.OwnerClient.GetPublisher<ILiveStreamingEventChannel, StreamServerInfoEventV1>());
        /// <summary>
        /// Stays null until StartAsync has subscribed, which is why StopAsync checks it before
        /// disposing.
        /// </summary>
        private IAsyncDisposable? commandSubscription;
        
        public async Task StartAsync(CancellationToken cancellationToken)
        { 
            // The handler is hooked before subscribing, so a Connected event raised while the
            // subscription is still pending also triggers a publish.
            natsConnectionEvents.ConnectionEventOccurred += HandleConnectionEventOccurred;
            var subscriber = ownerClientService.OwnerClient.GetSubscriber<ILiveStreamingCommandChannel>();
            logger.LogDebug("Subscribe to PublishStreamServerInfoCommandV1");
            commandSubscription =
                await subscriber.SubscribeAsync<ILiveStreamingCommandChannel, PublishStreamServerInfoCommandV1>(this,cancellationToken);
            logger.LogDebug("Subscribed to PublishStreamServerInfoCommandV1");
        }

        public async Task HandleMessageAsync(PublishStreamServerInfoCommandV1 message, CancellationToken ct)
        { 
            logger.LogDebug($"Received {message.GetType().Name}");
            await PublishStreamServerInfoEventAsync(ct);
        }
        
        /// <summary>
        /// A subscription error is only logged; nothing here retries or recreates the subscription.
        /// </summary>
        public void OnSubscriptionError(Exception exception)
        { 
            logger.LogWarning(exception, "Subscription error for PublishStreamServerInfoCommandV1");
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        { 
            natsConnectionEvents.ConnectionEventOccurred -= HandleConnectionEventOccurred;
            if (commandSubscription != null)
            { 
                await commandSubscription.DisposeAsync();
            }
        }

        private void HandleConnectionEventOccurred(object? sender, ConnectionEventArgs args)
        {
            if (args.ConnectionState == ConnectionState.Connected)
            {
                logger.LogInformation("NATS client connected");
                // The event handler is synchronous, so the publish runs without a cancellation
                // token and its task is passed to CrashOnFaulted instead of being awaited.
                PublishStreamServerInfoEventAsync(CancellationToken.None).CrashOnFaulted();
            }
        }

        private async Task PublishStreamServerInfoEventAsync(CancellationToken ct)
        {
            logger.LogDebug("Publish StreamServerInfoEventV1");
            try
            { 
                // The event carries only the configured live-stream server port.
                await streamServerEventPublisher.Value.PublishAsync(new StreamServerInfoEventV1
                {
                    TcpPort = serverConfiguration.LiveStreamServerPort
                }, ct);
            }
            catch (Exception exception) when (exception.IsNotFatal())
            { 
                // Only non-fatal exceptions are swallowed here; fatal ones still propagate to the
                // command handler or to the CrashOnFaulted task.
                logger.LogWarning(exception, "Failed to publish StreamServerInfoEventV1");
            }
        }
    }
}
