/*
 * Relays NATS client connection callbacks to .NET subscribers by wrapping the event, client ID and
 * state in a ConnectionEventArgs and raising ConnectionEventOccurred.
 */
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class NatsConnectionEvents : INatsConnectionEvents, INatsClientConnectionEventListener
{
    public event EventHandler<ConnectionEventArgs>? ConnectionEventOccurred;

    public void OnConnectionEvent(ConnectionEvent connectionEvent, string clientId, ConnectionState connectionState)
    {
        ConnectionEventOccurred?.Invoke(this, new ConnectionEventArgs(connectionEvent, clientId, connectionState));
    }
}
