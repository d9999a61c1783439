#if DEBUG
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Provides default settings for the local debug environment.
/// </summary>
public class AppSettingsDefaults : IConfigurationSource
{
    /// <summary>
    /// Adds the default settings to the configuration builder.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The configuration builder with the default settings.</returns>
    public IConfigurationBuilder Add(IConfigurationBuilder builder)
    {
        builder.Sources.Add(this);
        return builder;
    }

    /// <summary>
    /// Builds the configuration provider.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The added to the configuration builder</returns>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new MemoryConfigurationProvider(new MemoryConfigurationSource
        {
            InitialData = new Dictionary<string, string?>
            {
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsPortNumberBase)}"] = "33000",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsNatsBrokerAddress)}"] = "127.0.0.1",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsNatsBrokerPort)}"] = "32111",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsServerCertificatePath)}"] =
                    "Config/Debug/Certificates/receiver-certificate.pem",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsServerPrivateKeyPath)}"] =
                    "Config/Debug/Certificates/receiver-privateKey.pem",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsClientCertificatePath)}"] =
                    "Config/Debug/Certificates/receiver-certificate.pem",
                [$"{nameof(AcsEnvironment)}:{nameof(AcsEnvironment.AcsClientPrivateKeyPath)}"] =
                    "Config/Debug/Certificates/receiver-privateKey.pem"
            }
        });
    }
}
#endif
