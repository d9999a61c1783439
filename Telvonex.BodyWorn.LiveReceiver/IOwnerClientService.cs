/*
 * Supplies the owner client from which publishers and subscribers are obtained.
 */
using Telvonex.Acs.ServiceApi.AsyncApi.Client;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface IOwnerClientService
    {
        IOwnerClient OwnerClient { get; }
    }
}
