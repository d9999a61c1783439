/*
 * Raises three notifications about a device's stream: active, available and unavailable. Each has
 * its own event-args type, and StreamSessionService subscribes to all three.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface ILiveEventsProvider
    {
        event EventHandler<StreamActiveEventReceivedEventArgs> StreamActiveEventReceived;
        event EventHandler<StreamAvailableEventReceivedEventArgs> StreamAvailableEventReceived;
        event EventHandler<StreamUnavailableEventReceivedEventArgs> StreamUnavailableEventReceived;
    }
}
