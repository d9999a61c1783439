/*
 * Immutable event data: the constructor's three values are kept in get-only properties, so every
 * handler sees the same event, client id and state.
 */
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// One connection callback of the bus client.
/// </summary>
internal class ConnectionEventArgs(ConnectionEvent connectionEvent, string clientId, ConnectionState connectionState) : EventArgs
{
    public ConnectionEvent ConnectionEvent { get; } = connectionEvent;

    public string ClientId { get; } = clientId;

    public ConnectionState ConnectionState { get; } = connectionState;
}
