/*
 * Shares one owner client, created on the first read of OwnerClient and disposed with this service
 * only if it was ever created.
 */
using Telvonex.Acs.ServiceApi.AsyncApi.Client;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class OwnerClientService : IOwnerClientService, IAsyncDisposable
{
    private readonly Lazy<IOwnerClient> ownerClientLazy;

    public OwnerClientService(IClientFactory clientFactory)
    {
        // Lazy's default mode runs this factory at most once, even when several callers read
        // OwnerClient at the same time.
        this.ownerClientLazy = new Lazy<IOwnerClient>(() => clientFactory.CreateOwnerClient(AcsConstants.ComponentId, nameof(OwnerClientService)));
    }

    public IOwnerClient OwnerClient => this.ownerClientLazy.Value;

    public async ValueTask DisposeAsync()
    {
        if (this.ownerClientLazy.IsValueCreated)
        {
            await this.ownerClientLazy.Value.DisposeAsync();
        }
    }
}
