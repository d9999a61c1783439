/*
 * Supplies NATS connection settings from the bound AcsEnvironment options, reading them again on
 * every access.
 */
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection;
using Telvonex.Acs.ServiceApi.NatsCommunication.Connection.Configuration;
using Microsoft.Extensions.Options;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class NatsConnectionSettingsProvider(
    ILogger<NatsConnectionSettingsProvider> logger,
    IOptions<AcsEnvironment> acsEnvironment)
    : IConnectionSettingsProvider
{
    public int Port => acsEnvironment.Value.AcsNatsBrokerPort;

    public Task<ClientTlsOptions?> GetClientTlsOptionsAsync(CancellationToken ct)
    {
        // Relative paths resolve against the current working directory, so the result depends on
        // where the process is started.
        var clientCertFullPath = Path.GetFullPath(acsEnvironment.Value.AcsClientCertificatePath);
        var clientKeyFullPath = Path.GetFullPath(acsEnvironment.Value.AcsClientPrivateKeyPath);
        logger.LogDebug("Reading client certificate from cert file '{CertFilePath}' and key file '{KeyFilePath}'",
            clientCertFullPath, clientKeyFullPath);

        // Neither file is opened here. Only their absolute paths are passed on, with null as the
        // third option, in an already completed task.
        return Task.FromResult<ClientTlsOptions?>(new ClientTlsOptions(clientCertFullPath, clientKeyFullPath, null));
    }
}
