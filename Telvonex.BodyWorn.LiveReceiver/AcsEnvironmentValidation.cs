using Microsoft.Extensions.Options;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Checks that the ports are valid and that no path or address is empty; every failure is
/// reported, each naming its setting.
/// </summary>
internal class AcsEnvironmentValidation : IValidateOptions<AcsEnvironment>
{
    public ValidateOptionsResult Validate(string? name, AcsEnvironment options)
    {
        var failures = new[]
        {
            ValidationHelpers.ValidatePortNumber(options.AcsPortNumberBase),
            ValidationHelpers.ValidateNonEmptyString(options.AcsNatsBrokerAddress),
            ValidationHelpers.ValidatePortNumber(options.AcsNatsBrokerPort),
            ValidationHelpers.ValidateNonEmptyString(options.AcsServerCertificatePath),
            ValidationHelpers.ValidateNonEmptyString(options.AcsServerPrivateKeyPath),
            ValidationHelpers.ValidateNonEmptyString(options.AcsClientCertificatePath),
            ValidationHelpers.ValidateNonEmptyString(options.AcsClientPrivateKeyPath),
            ValidationHelpers.ValidateNonEmptyString(options.AcsComponentDataPath),
        }.OfType<string>().ToList();

        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }
}
