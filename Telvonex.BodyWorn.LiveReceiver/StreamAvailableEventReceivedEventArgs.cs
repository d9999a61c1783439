/*
 * Pairs a StreamAvailableEvent with its reporting connection. RemoteActivationService caches these
 * per serial and calls ActivateStreamingAsync on SignalingServerConnection.
 */
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class StreamAvailableEventReceivedEventArgs(
    StreamAvailableEvent streamAvailableEvent,
    ILiveStreamer signalingServerConnection)
    : EventArgs
{
    public StreamAvailableEvent StreamAvailableEvent { get; } = streamAvailableEvent;
    public ILiveStreamer SignalingServerConnection { get; } = signalingServerConnection;
}
