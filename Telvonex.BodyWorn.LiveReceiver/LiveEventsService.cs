/*
 * Turns live events from a body-worn signaling-server connection into versioned events sent to the
 * live-streaming channel. HandleLiveEventAsync picks one handler by the event's runtime type. Each
 * handler logs the event and raises a local .NET event (the position handler has none). It then
 * maps the event to its V1 contract through static converters that share ToLiveStreamingDevice,
 * awaits the matching publisher and logs again. Subscribers run synchronously before publishing,
 * so one that throws stops that event from being published.
 */
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamActive.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamAvailable.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamUnavailable.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.Position.V1;
using Telvonex.BodyWornLive;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWorn.LiveReceiver
{
    using static Telvonex.Core.Text.Txt;

    /// <summary>
    /// One instance both exposes the three stream events and accepts incoming live events. The
    /// constructor parameters are captured into the readonly fields below.
    /// </summary>
    internal class LiveEventsService (
        ILogger<LiveEventsService> logger,
        Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamActiveEventV1>> deviceStreamActiveEventPublisher,
        Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamAvailableEventV1>> deviceStreamAvailableEventPublisher,
        Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamUnavailableEventV1>> deviceStreamUnavailableEventPublisher,
        Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, PositionEventV1>> positionEventPublisher) : ILiveEventsProvider, ILiveEventsConsumer
    {
        private readonly ILogger<LiveEventsService> logger = logger;
        /// <summary>
        /// Each publisher is wrapped in Lazy, so it is first resolved when its Value is read in a
        /// handler. An event kind that never arrives never creates its publisher.
        /// </summary>
        private readonly Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamActiveEventV1>> deviceStreamActiveEventPublisher = deviceStreamActiveEventPublisher;
        private readonly Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamAvailableEventV1>> deviceStreamAvailableEventPublisher = deviceStreamAvailableEventPublisher;
        private readonly Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, DeviceStreamUnavailableEventV1>> deviceStreamUnavailableEventPublisher = deviceStreamUnavailableEventPublisher;
        private readonly Lazy<Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester.IPublisher<ILiveStreamingEventChannel, PositionEventV1>> positionEventPublisher = positionEventPublisher;

        /// <summary>
        /// Raised on the caller's thread inside the handler, before the V1 event is published. The
        /// args pair the received event with the connection it arrived on.
        /// </summary>
        public event EventHandler<StreamActiveEventReceivedEventArgs>? StreamActiveEventReceived;
        public event EventHandler<StreamAvailableEventReceivedEventArgs>? StreamAvailableEventReceived;
        public event EventHandler<StreamUnavailableEventReceivedEventArgs>? StreamUnavailableEventReceived;

        public async Task HandleLiveEventAsync(ILiveStreamer signalingServerConnection, Telvonex.BodyWornLive.LiveEvent liveEvent, CancellationToken ct)
        {
            // Type patterns never match null, and no default case exists. A null event, or a
            // LiveEvent subtype not listed here, is ignored without logging or publishing.
            switch (liveEvent)
            {
                case StreamAvailableEvent streamAvailableEvent:
                    await HandleStreamAvailableEventAsync(signalingServerConnection, streamAvailableEvent, ct);
                    break;
                case StreamUnavailableEvent streamUnavailableEvent:
                    await HandleStreamUnavailableEventAsync(signalingServerConnection, streamUnavailableEvent, ct);
                    break;
                case StreamActiveEvent streamActiveEvent:
                    await HandleStreamActiveEventAsync(signalingServerConnection, streamActiveEvent, ct);
                    break;
                case PositionEvent positionEvent:
                    // Position events carry no connection and raise no local event; they are only
                    // logged and published.
                    await HandlePositionEventAsync(positionEvent, ct);
                    break;
            }
        }

        private async Task HandleStreamActiveEventAsync(ILiveStreamer signalingServerConnection, StreamActiveEvent streamActiveEvent, CancellationToken ct)
        {
            logger.LogDebug($"Received {ToText(streamActiveEvent)} SessionId:{streamActiveEvent.SessionId} TriggerType:{streamActiveEvent.TriggerType}");          
            // The null-conditional Invoke skips the call when no handler is attached. Handlers
            // finish before publishing starts.
            StreamActiveEventReceived?.Invoke(this, new StreamActiveEventReceivedEventArgs(streamActiveEvent, signalingServerConnection));
  
            var deviceStreamActiveEventV1 = GetDeviceStreamActiveEventV1(streamActiveEvent);

            // Reading Value creates the publisher on first use. The token is passed through, so
            // cancellation surfaces from PublishAsync and the second log line is skipped.
            await deviceStreamActiveEventPublisher.Value.PublishAsync(deviceStreamActiveEventV1, ct);

            logger.LogDebug($"Published DeviceStreamActiveEventV1");
        }

        private async Task HandleStreamUnavailableEventAsync(ILiveStreamer signalingServerConnection, StreamUnavailableEvent streamUnavailableEvent, CancellationToken ct)
        {
            logger.LogDebug("Received " + ToText(streamUnavailableEvent));

            // Raised before the mapping, so subscribers see the unavailable state even if
            // publishing later fails.
            StreamUnavailableEventReceived?.Invoke(this, new StreamUnavailableEventReceivedEventArgs(streamUnavailableEvent, signalingServerConnection));

            var componentApiEvent = GetDeviceStreamUnavailableEventV1(streamUnavailableEvent);

            await deviceStreamUnavailableEventPublisher.Value.PublishAsync(componentApiEvent, ct);

            logger.LogDebug($"Published " + componentApiEvent.GetType().Name);
        }

        private async Task HandleStreamAvailableEventAsync(ILiveStreamer signalingServerConnection, StreamAvailableEvent streamAvailableEvent, CancellationToken ct)
        {
            logger.LogDebug("Received " + ToText(streamAvailableEvent));
            StreamAvailableEventReceived?.Invoke(this, new StreamAvailableEventReceivedEventArgs(streamAvailableEvent, signalingServerConnection));
            var componentApiEvent = GetDeviceStreamAvailableEventV1(streamAvailableEvent);
            // Same order as the other stream handlers: notify local subscribers, map, then await
            // the publish.
            await deviceStreamAvailableEventPublisher.Value.PublishAsync(componentApiEvent, ct);
            logger.LogDebug($"Published " + componentApiEvent.GetType().Name);
        }

        private async Task HandlePositionEventAsync(PositionEvent positionEvent, CancellationToken ct)
        {
            // Eph appears in this log line but is not copied by GetPositionEventV1.
            logger.LogDebug(I($"Received {ToText(positionEvent)} Latitude:{positionEvent.Latitude} Longitude:{positionEvent.Longitude} Eph:{positionEvent.Eph}"));
            var positionEventV1 = GetPositionEventV1(positionEvent);
            await positionEventPublisher.Value.PublishAsync(positionEventV1, ct);
            logger.LogDebug("Published PositionEventV1");
        }

        /// <summary>
        /// Only the active-stream contract carries SessionId and TriggerType. The source Time is
        /// renamed to Timestamp, as in every mapper here.
        /// </summary>
        private static DeviceStreamActiveEventV1 GetDeviceStreamActiveEventV1(StreamActiveEvent streamActiveEvent)
            => new ()
            {
                Device = ToLiveStreamingDevice(streamActiveEvent.Device),
                Timestamp = streamActiveEvent.Time,
                SessionId = streamActiveEvent.SessionId,
                TriggerType = streamActiveEvent.TriggerType
            };

        /// <summary>
        /// Carries just the device identity and the time of the event.
        /// </summary>
        private static DeviceStreamUnavailableEventV1 GetDeviceStreamUnavailableEventV1(StreamUnavailableEvent streamUnavailableEvent)
            => new()
            {
                Device = ToLiveStreamingDevice(streamUnavailableEvent.Device),
                Timestamp = streamUnavailableEvent.Time
            };

        /// <summary>
        /// Same shape as the unavailable mapping: device plus Timestamp taken from Time.
        /// </summary>
        private static DeviceStreamAvailableEventV1 GetDeviceStreamAvailableEventV1(StreamAvailableEvent streamAvailableEvent)
            => new()
            {
                Device = ToLiveStreamingDevice(streamAvailableEvent.Device),
                Timestamp = streamAvailableEvent.Time,
            };

        /// <summary>
        /// Copies Latitude and Longitude as they are. No rounding or range check happens here.
        /// </summary>
        private static PositionEventV1 GetPositionEventV1 (PositionEvent positionEvent)
            => new ()
            {
                Device = ToLiveStreamingDevice(positionEvent.Device),
                Timestamp = positionEvent.Time,
                Latitude = positionEvent.Latitude,
                Longitude = positionEvent.Longitude,
            };
   
        /// <summary>
        /// The device Id combines SystemId and Serial. Wearer is filled only for a BodyWornCamera;
        /// for any other Device subtype it is null.
        /// </summary>
        private static LiveStreamingDevice ToLiveStreamingDevice(Telvonex.BodyWornLive.Device device)
            => new()
            {
                Id = new() { SystemId = device.SystemId, Serial = device.Serial},
                Wearer = device is BodyWornCamera bodyWornCamera ? ToWearerInfo(bodyWornCamera) : null,
            };

        /// <summary>
        /// Copies the wearer's Id and Name straight from the camera, so empty values stay empty.
        /// </summary>
        private static WearerInfo ToWearerInfo(BodyWornCamera bodyWornCamera)
            => new()
            {
                Id = bodyWornCamera.WearerId,
                Name = bodyWornCamera.WearerName
            };


        /// <summary>
        /// Shared prefix for each "Received" log line: the runtime type name, the event Time in
        /// round-trip "O" format, then SystemId and Serial. For example, a StreamAvailableEvent
        /// logs as "StreamAvailableEvent: &lt;time&gt; SystemId:&lt;id&gt; Serial:&lt;serial&gt;".
        /// </summary>
        private static string ToText (LiveEvent liveEvent)
            => I($"{liveEvent.GetType().Name}: {liveEvent.Time:O} SystemId:{liveEvent.Device.SystemId} Serial:{liveEvent.Device.Serial}");
    }
}
