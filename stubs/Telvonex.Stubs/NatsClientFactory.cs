// Stand-in for the Telvonex.Acs.ServiceApi client factory: owner clients over NATS.Net on the
// broker of this machine, with the client certificate, JSON bodies and one subject a message.

using System.Text.Json;
using NATS.Client.Core;
using Telvonex.Acs.ServiceApi.AsyncApi.Channel;
using Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester;
using Telvonex.Acs.ServiceApi.AsyncApi.Subscription;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status;

namespace Telvonex.Acs.ServiceApi.AsyncApi.Client;

/// <summary>
/// Connects each owner client to tls://localhost:{Port}, and tells the listener when its
/// connection opens or is lost.
/// </summary>
public sealed class NatsClientFactory(
    IConnectionSettingsProvider connectionSettingsProvider,
    INatsClientConnectionEventListener connectionEventListener) : IClientFactory
{
    public IOwnerClient CreateOwnerClient(string componentId, string name)
    {
        return new NatsOwnerClient(ConnectAsync(componentId, name));
    }

    private async Task<NatsConnection> ConnectAsync(string componentId, string name)
    {
        var tlsOptions = await connectionSettingsProvider.GetClientTlsOptionsAsync(CancellationToken.None);
        var connection = new NatsConnection(new NatsOpts
        {
            Url = $"tls://localhost:{connectionSettingsProvider.Port}",
            Name = componentId,
            TlsOpts = new NatsTlsOpts
            {
                CertFile = tlsOptions?.CertificatePath,
                KeyFile = tlsOptions?.PrivateKeyPath,
                CaFile = tlsOptions?.CaCertificatePath,
            },
        });
        connection.ConnectionOpened += (_, _) =>
        {
            connectionEventListener.OnConnectionEvent(ConnectionEvent.Opened, name, ConnectionState.Connected);
            return ValueTask.CompletedTask;
        };
        connection.ConnectionDisconnected += (_, _) =>
        {
            connectionEventListener.OnConnectionEvent(ConnectionEvent.Disconnected, name, ConnectionState.Disconnected);
            return ValueTask.CompletedTask;
        };
        await connection.ConnectAsync();
        return connection;
    }
}

internal sealed class NatsOwnerClient(Task<NatsConnection> connection) : IOwnerClient
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The channel interface's name without its leading I, a dot, and the message class name.
    /// </summary>
    internal static string Subject<TChannel, TMessage>() => $"{typeof(TChannel).Name[1..]}.{typeof(TMessage).Name}";

    public IPublisher<TChannel, TMessage> GetPublisher<TChannel, TMessage>()
        where TMessage : class
    {
        return new Publisher<TChannel, TMessage>(connection);
    }

    public ISubscriber<TChannel> GetSubscriber<TChannel>()
    {
        return new Subscriber<TChannel>(connection);
    }

    public async ValueTask DisposeAsync()
    {
        // A connection that never opened has nothing to close.
        if (connection.IsCompletedSuccessfully)
        {
            await connection.Result.DisposeAsync();
        }
    }

    private sealed class Publisher<TChannel, TMessage>(Task<NatsConnection> connection) : IPublisher<TChannel, TMessage>
    {
        public async Task PublishAsync(TMessage message, CancellationToken ct)
        {
            var natsConnection = await connection.WaitAsync(ct);
            await natsConnection.PublishAsync(Subject<TChannel, TMessage>(),
                JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions), cancellationToken: ct);
        }
    }

    private sealed class Subscriber<TChannel>(Task<NatsConnection> connection) : ISubscriber<TChannel>
    {
        public async Task<IAsyncDisposable> SubscribeAsync<TMessageChannel, TMessage>(
            IMessageHandler<TMessageChannel, TMessage> handler, CancellationToken ct)
            where TMessageChannel : TChannel
            where TMessage : class
        {
            var natsConnection = await connection.WaitAsync(ct);
            // SubscribeCoreAsync returns once the broker has the subscription, so no message
            // published after this call is missed.
            var subscription = await natsConnection.SubscribeCoreAsync<byte[]>(
                Subject<TMessageChannel, TMessage>(), cancellationToken: ct);
            return new Subscription<TMessageChannel, TMessage>(subscription, handler);
        }
    }

    /// <summary>
    /// Hands the messages to the handler one at a time; an unreadable body or a handler's
    /// exception goes to the handler's OnSubscriptionError and the next message is still handled.
    /// </summary>
    private sealed class Subscription<TChannel, TMessage> : IAsyncDisposable
        where TMessage : class
    {
        private readonly INatsSub<byte[]> subscription;
        private readonly CancellationTokenSource cancellation = new();
        private readonly Task handlingTask;

        public Subscription(INatsSub<byte[]> subscription, IMessageHandler<TChannel, TMessage> handler)
        {
            this.subscription = subscription;
            handlingTask = Task.Run(() => HandleMessagesAsync(handler));
        }

        private async Task HandleMessagesAsync(IMessageHandler<TChannel, TMessage> handler)
        {
            await foreach (var natsMessage in subscription.Msgs.ReadAllAsync(cancellation.Token))
            {
                try
                {
                    var message = JsonSerializer.Deserialize<TMessage>(natsMessage.Data ?? [], JsonOptions)
                        ?? throw new JsonException($"No {typeof(TMessage).Name} in the message on {natsMessage.Subject}");
                    await handler.HandleMessageAsync(message, cancellation.Token);
                }
                catch (Exception exception) when (!cancellation.IsCancellationRequested)
                {
                    (handler as INotifySubscriptionError<TChannel>)?.OnSubscriptionError(exception);
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            await cancellation.CancelAsync();
            await subscription.DisposeAsync();
            try
            {
                await handlingTask;
            }
            catch (OperationCanceledException)
            {
            }
            cancellation.Dispose();
        }
    }
}
