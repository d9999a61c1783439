/*
 * Derives the live-stream server's port and TLS certificate from the AcsEnvironment options. The
 * port is computed once in the constructor. The certificate is read from its PEM files only on the
 * first access to ServerCertificate.
 */
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class ServerConfiguration
{
    private readonly IOptions<AcsEnvironment> acsEnvironment;
    private readonly Lazy<X509Certificate2> serverCertificateLazy;

    public ServerConfiguration(IOptions<AcsEnvironment> acsEnvironment)
    {
        this.acsEnvironment = acsEnvironment;
        // A missing or unreadable file therefore throws on the first use of ServerCertificate, not
        // at construction, and Lazy's default mode rethrows that cached exception on later reads.
        serverCertificateLazy = new Lazy<X509Certificate2>(GetServerCertificate);
        // This sum is cast to ushort and kept for the service's lifetime.
        this.LiveStreamServerPort = (ushort)(acsEnvironment.Value.AcsPortNumberBase + AcsConstants.MatroskaLiveStreamServerPortOffset);
    }

    public ushort LiveStreamServerPort { get; }
    public X509Certificate2 ServerCertificate => this.serverCertificateLazy.Value;

    private X509Certificate2 GetServerCertificate()
    {
        var serverCertWithKey =
            X509Certificate2.CreateFromPemFile(acsEnvironment.Value.AcsServerCertificatePath,
                acsEnvironment.Value.AcsServerPrivateKeyPath);

        // Recreate the certificate to load the private key
        return X509CertificateLoader.LoadPkcs12(serverCertWithKey.Export(X509ContentType.Pfx), null);
    }
}
