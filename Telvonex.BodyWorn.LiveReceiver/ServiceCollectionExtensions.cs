namespace Telvonex.BodyWorn.LiveReceiver;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

internal static class ServiceCollectionExtensions
{
    /// <summary>
    ///     Configure options with startup validation to fail fast if the required
    ///     services and configurations are not present.
    /// </summary>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddApplicationConfigurationOptionValidators(
        this IServiceCollection serviceCollection, IConfiguration configuration)
    {
        serviceCollection
            .AddOptions<AcsEnvironment>().Bind(configuration.GetSection(nameof(AcsEnvironment)))
            .ValidateOnStart();
        // Registered with ValidateOnStart so invalid settings stop the host during startup rather
        // than on first use.
        serviceCollection.AddSingleton<IValidateOptions<AcsEnvironment>, AcsEnvironmentValidation>();

        return serviceCollection;
    }
}
