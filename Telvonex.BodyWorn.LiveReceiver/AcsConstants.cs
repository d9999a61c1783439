/*
 * Fixed identifiers for this receiver: its component id, two port offsets, registry locations
 * under the local machine hive, and the names of registry values for the external API.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal static class AcsConstants
    {
        public const string ComponentId = "telvonex_bwliverecv";
        /// <summary>
        /// Both port values are offsets, not absolute port numbers.
        /// </summary>
        public const int MatroskaLiveStreamServerPortOffset = 54;
        public const int WebProxyPortOffset = 7;
        public const string BaseRegistryPath = @"HKEY_LOCAL_MACHINE\Software\Telvonex Communications\Telvonex Camera Station Server";
        /// <summary>
        /// This is a Protected subkey of BaseRegistryPath.
        /// </summary>
        public const string ProtectedRegistryPath = @"HKEY_LOCAL_MACHINE\Software\Telvonex Communications\Telvonex Camera Station Server\Protected";
        public const string ExternalApiPublicCertificatePathValueName = "ExternalApiPublicCertificatePath";
        public const string ExternalApiKeyValueName = "ExternalApiKey";
    }
}
