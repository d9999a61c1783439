/*
 * Builds live streamer clients that connect to a local web proxy using settings from the Windows
 * registry. CreateLiveStreamer derives the proxy port from the configured port base and loads CA
 * certificates from a file whose path is stored in the registry. It authenticates with an API key
 * read from a protected registry path and sends the device id as a request header.
 */
using System;
using System.IO;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class LiveStreamerProvider : ILiveStreamerProvider
{
    private readonly IOptions<AcsEnvironment> acsEnvironment;

    public LiveStreamerProvider(IOptions<AcsEnvironment> acsEnvironment)
    {
        this.acsEnvironment = acsEnvironment;
    }

    /// <summary>
    /// The port is the configured base plus a fixed offset, narrowed to ushort; a base of 5000 with
    /// an offset of 10 would give 5010.
    /// </summary>
    private ushort WebProxyPort => (ushort)(acsEnvironment.Value.AcsPortNumberBase + AcsConstants.WebProxyPortOffset);
    public ILiveStreamer CreateLiveStreamer(string deviceId)
    {
        return SelfHosted.Create(
            serverHostAndPort: $"localhost:{WebProxyPort}",
            tlsOptions: GetTlsOptions(),
            authentication: GetAuthentication(),
            subjectAlternativeNames: null,
            httpHeaders: new Dictionary<string, string>
            {
                {  "Acs-Device-Id", deviceId }
            }
        );
    }

    private static Authentication GetAuthentication()
    {
        var apiKey = GetRegistryValue<string>(AcsConstants.ProtectedRegistryPath, AcsConstants.ExternalApiKeyValueName);

        // The API key is sent as the password, with an empty username.
        return Authentication.WithUsernamePassword(
            username: "",
            password: apiKey
        );
    }

    private static TlsOptions GetTlsOptions()
    {
        var certPath = GetRegistryValue<string>(AcsConstants.BaseRegistryPath, AcsConstants.ExternalApiPublicCertificatePathValueName);
        // The registry lookups and this file read run on every CreateLiveStreamer call, and any
        // failure reaches the caller as an exception.
        var caCerts = File.ReadAllText(certPath);

        return TlsOptions.CustomCACertificates(caCerts);
    }

    private class RegistryValueException : Exception
    {
        public RegistryValueException(string message) : base(message) { }
    }

    /// <summary>
    /// Registry.GetValue returns the null default here when the key or value is missing, which
    /// becomes RegistryValueException; a value of another type, such as an integer where a string
    /// is requested, also throws.
    /// </summary>
    private static T GetRegistryValue<T>(string path, string valueName)
    {
        var value = Registry.GetValue(path, valueName, null)
            ?? throw new RegistryValueException($"Registry value {valueName} not found in {path}");

        if (value is T typedValue)
            return typedValue;

        throw new RegistryValueException($"Registry value type mismatch. Found {value.GetType().Name}, expected {typeof(T).Name}");
    }
}
