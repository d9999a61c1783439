/*
 * Exposes NATS connection state changes as an event; StreamServerInfoService reacts to Connected.
 */
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface INatsConnectionEvents
    {
        event EventHandler<ConnectionEventArgs>? ConnectionEventOccurred;
    }
}
