// Stand-in for the Telvonex.Acs.ServiceApi bus client: the interfaces that the receiver calls.
// NatsClientFactory does their work over NATS.Net.

namespace Telvonex.Acs.ServiceApi.AsyncApi.Client
{
    using Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester;
    using Telvonex.Acs.ServiceApi.AsyncApi.Subscription;

    public interface IClientFactory
    {
        /// <summary>
        /// The component id names the NATS connection; the name is the client id of its
        /// connection events.
        /// </summary>
        IOwnerClient CreateOwnerClient(string componentId, string name);
    }

    /// <summary>
    /// A client of the bus that publishes to and subscribes on the channels it is given.
    /// </summary>
    public interface IOwnerClient : IAsyncDisposable
    {
        IPublisher<TChannel, TMessage> GetPublisher<TChannel, TMessage>()
            where TMessage : class;

        ISubscriber<TChannel> GetSubscriber<TChannel>();
    }
}

namespace Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester
{
    public interface IPublisher<TChannel, TMessage>
    {
        Task PublishAsync(TMessage message, CancellationToken ct);
    }
}

namespace Telvonex.Acs.ServiceApi.AsyncApi.Subscription
{
    using Telvonex.Acs.ServiceApi.AsyncApi.Channel;

    public interface ISubscriber<TChannel>
    {
        /// <summary>
        /// Calls the handler for each message until the returned subscription is disposed.
        /// </summary>
        Task<IAsyncDisposable> SubscribeAsync<TMessageChannel, TMessage>(
            IMessageHandler<TMessageChannel, TMessage> handler, CancellationToken ct)
            where TMessageChannel : TChannel
            where TMessage : class;
    }
}

namespace Telvonex.Acs.ServiceApi.AsyncApi.Channel
{
    public interface IMessageHandler<TChannel, TMessage>
    {
        Task HandleMessageAsync(TMessage message, CancellationToken ct);
    }

    /// <summary>
    /// Implemented by a handler that wants to hear of messages it could not read or failed to
    /// handle.
    /// </summary>
    public interface INotifySubscriptionError<TChannel>
    {
        void OnSubscriptionError(Exception exception);
    }
}

namespace Telvonex.Acs.ServiceApi.NatsCommunication.Connection
{
    using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Configuration;

    public interface IConnectionSettingsProvider
    {
        /// <summary>
        /// The port of the broker on this machine.
        /// </summary>
        int Port { get; }

        Task<ClientTlsOptions?> GetClientTlsOptionsAsync(CancellationToken ct);
    }
}

namespace Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Configuration
{
    /// <summary>
    /// PEM files of the client certificate and key; a null CA means the system's trusted roots.
    /// </summary>
    public sealed record ClientTlsOptions(string CertificatePath, string PrivateKeyPath, string? CaCertificatePath);
}

namespace Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status
{
    public enum ConnectionEvent
    {
        Opened,
        Disconnected,
    }

    public enum ConnectionState
    {
        Connected,
        Disconnected,
    }

    public interface INatsClientConnectionEventListener
    {
        void OnConnectionEvent(ConnectionEvent connectionEvent, string clientId, ConnectionState connectionState);
    }
}
