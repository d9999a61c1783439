/*
 * Carries a stream-unavailable event together with the signaling connection it came from;
 * StreamSessionService reads only the event's device serial.
 */
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal class StreamUnavailableEventReceivedEventArgs(
        StreamUnavailableEvent streamUnavailableEvent,
        ILiveStreamer signalingServerConnection)
        : EventArgs
    {
        public StreamUnavailableEvent StreamUnavailableEvent { get; } = streamUnavailableEvent;

        public ILiveStreamer SignalingServerConnection { get; } = signalingServerConnection;
    }
}
