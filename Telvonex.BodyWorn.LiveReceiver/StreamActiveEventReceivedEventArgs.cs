/*
 * Pairs a StreamActiveEvent with the signaling server connection that delivered it, so handlers
 * can act back through that same connection.
 */
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class StreamActiveEventReceivedEventArgs(
    StreamActiveEvent streamActiveEvent,
    ILiveStreamer signalingServerConnection)
    : EventArgs
{
    public StreamActiveEvent StreamActiveEvent { get; } = streamActiveEvent;
    public ILiveStreamer SignalingServerConnection { get; } = signalingServerConnection;
}
