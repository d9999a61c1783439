using Microsoft.AspNetCore.Mvc;
using Telvonex.Acs.ServiceApi.AsyncApi.Client;
using Telvonex.Acs.ServiceApi.AsyncApi.PublisherAndRequester;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Status;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamActive.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamAvailable.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamUnavailable.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.Position.V1;
using Telvonex.BodyWorn.LiveReceiver;

// The start: creates the receiver's classes and joins them.
var builder = WebApplication.CreateBuilder(args);
#if DEBUG
// The defaults come first, so environment variables and the command line still override them.
new AppSettingsDefaults().Add(builder.Configuration);
builder.Configuration.AddEnvironmentVariables().AddCommandLine(args);
#endif
builder.Services.AddApplicationConfigurationOptionValidators(builder.Configuration);

// ILogger goes into log4net, which LogConfiguration sets up from the data folder.
builder.Logging.ClearProviders();
builder.Logging.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true });
builder.Logging.AddFilter("Telvonex", LogLevel.Debug);

var services = builder.Services;
services.AddSingleton<LogConfiguration>();
services.AddSingleton<ServerConfiguration>();
services.AddSingleton<ITimeService, TimeService>();
services.AddSingleton<IFileService, FileService>();
services.AddSingleton<ILiveStreamerDebugWriter, LiveStreamerDebugWriter>();
services.AddSingleton<ILiveStreamerProvider, LiveStreamerProvider>();
services.AddSingleton<LiveEventsService>();
services.AddSingleton<ILiveEventsProvider>(provider => provider.GetRequiredService<LiveEventsService>());
services.AddSingleton<ILiveEventsConsumer>(provider => provider.GetRequiredService<LiveEventsService>());
services.AddSingleton<NatsConnectionEvents>();
services.AddSingleton<INatsConnectionEvents>(provider => provider.GetRequiredService<NatsConnectionEvents>());
services.AddSingleton<INatsClientConnectionEventListener>(provider => provider.GetRequiredService<NatsConnectionEvents>());
services.AddSingleton<IConnectionSettingsProvider, NatsConnectionSettingsProvider>();
services.AddSingleton<IClientFactory, NatsClientFactory>();
services.AddSingleton<IOwnerClientService, OwnerClientService>();
AddLazyEventPublisher<DeviceStreamActiveEventV1>(services);
AddLazyEventPublisher<DeviceStreamAvailableEventV1>(services);
AddLazyEventPublisher<DeviceStreamUnavailableEventV1>(services);
AddLazyEventPublisher<PositionEventV1>(services);
services.AddSingleton<MkvStreamHandler>();

services.AddHostedService<StreamServerInfoService>();
services.AddSingleton<StreamSessionService>();
services.AddSingleton<IMkvStreamLeaseProvider>(provider => provider.GetRequiredService<StreamSessionService>());
services.AddHostedService(provider => provider.GetRequiredService<StreamSessionService>());
services.AddHostedService<SignalingServerService>();
services.AddHostedService<RemoteActivationService>();

builder.WebHost.ConfigureKestrel(options =>
{
    var serverConfiguration = options.ApplicationServices.GetRequiredService<ServerConfiguration>();
    options.ListenLocalhost(serverConfiguration.LiveStreamServerPort,
        listen => listen.UseHttps(serverConfiguration.ServerCertificate));
});

var app = builder.Build();
app.MapGet("/mkv", ([FromQuery] string? session, MkvStreamHandler mkvStreamHandler, CancellationToken cancellationToken) =>
    mkvStreamHandler.HandleAsync(session!, cancellationToken));

// The first read of the settings validates them, so a bad setting stops the start with its
// message before the host runs.
app.Services.GetRequiredService<LogConfiguration>().ConfigureLog4Net();
app.Run();

static void AddLazyEventPublisher<TMessage>(IServiceCollection services)
    where TMessage : class
{
    services.AddSingleton(provider => new Lazy<IPublisher<ILiveStreamingEventChannel, TMessage>>(
        () => provider.GetRequiredService<IOwnerClientService>().OwnerClient.GetPublisher<ILiveStreamingEventChannel, TMessage>()));
}
