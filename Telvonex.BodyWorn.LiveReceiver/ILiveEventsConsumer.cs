/*
 * Declares an asynchronous handler that receives each live event together with the signaling
 * connection it came from.
 */
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver
{ 
    internal interface ILiveEventsConsumer
    {
        Task HandleLiveEventAsync(ILiveStreamer signalingServerConnection, LiveEvent liveEvent, CancellationToken ct);
    }
}
