/*
 * Sets how a live-streaming connection checks its server's TLS certificate and which video and
 * audio codecs it asks to receive, and declares the media records and streaming contract that use
 * these settings. Each options class is built only through static factories over a private
 * constructor. Each one converts itself into a string-keyed dictionary for internal use, and for
 * TLS that dictionary names one of "NoVerification", "VerifySelfSigned" or
 * "VerifySelfSignedIgnoreServerName". Certificates passed as objects are turned into concatenated
 * PEM text before being stored. ILiveStreamer takes a device, a session and these options to yield
 * events, MKV streams or frames, or to activate streaming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    public class TlsOptions
    {
        /// <summary>
        /// Concatenated PEM text of the trusted CA certificates; null means no certificate
        /// verification at all, as ToSelfHostedTlsMap shows.
        /// </summary>
        private readonly string? _caCertificatesPem;
        /// <summary>
        /// Only read when a PEM is present; false selects the kind that skips matching the server
        /// name.
        /// </summary>
        private readonly bool _verifyServerName;

        private TlsOptions(string? caCertificatesPem, bool verifyServerName)
        {
            _caCertificatesPem = caCertificatesPem;
            _verifyServerName = verifyServerName;
        }

        public static TlsOptions SystemCertificates()
        {
            using (var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                // OpenExistingOnly makes opening fail rather than create the store when it does
                // not exist on the machine.
                rootStore.Open(OpenFlags.OpenExistingOnly);
                using (var intermediateStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
                {
                    intermediateStore.Open(OpenFlags.OpenExistingOnly);
                    // Union merges roots and intermediates and drops certificates that compare
                    // equal, so one found in both stores is written once. ToPemFormat enumerates
                    // eagerly inside both using blocks, before the stores are disposed.
                    return new TlsOptions(ToPemFormat(rootStore.Certificates.Cast<X509Certificate2>().Union(intermediateStore.Certificates.Cast<X509Certificate2>())), true);
                }
            }
        }

        public static TlsOptions CustomCACertificates(string caCertificatesPem)
        {
            if(caCertificatesPem == null)
            {
                throw new ArgumentNullException(nameof(caCertificatesPem));
            }
            return new TlsOptions(caCertificatesPem, true);
        }

        public static TlsOptions InsecureCustomCACertificatesIgnoreServerName(string caCertificatesPem)
        {
            if (caCertificatesPem == null)
            {
                throw new ArgumentNullException(nameof(caCertificatesPem));
            }
            return new TlsOptions(caCertificatesPem, false);
        }

        public static TlsOptions CustomCACertificates(IEnumerable<X509Certificate2> caCertificates)
        {
            if (caCertificates == null)
            {
                throw new ArgumentNullException(nameof(caCertificates));
            }

            return new TlsOptions(ToPemFormat(caCertificates), true);
        }

        public static TlsOptions InsecureCustomCACertificatesIgnoreServerName(IEnumerable<X509Certificate2> caCertificates)
        {
            if (caCertificates == null)
            {
                throw new ArgumentNullException(nameof(caCertificates));
            }

            return new TlsOptions(ToPemFormat(caCertificates), false);
        }

        /// <summary>
        /// A null PEM makes the map report NoVerification, and the server-name flag is then never
        /// consulted.
        /// </summary>
        public static TlsOptions InsecureTrustAny()
        {
            return new TlsOptions(null, false);
        }

        /// <summary>
        /// Returns only a "kind" entry when no CA is set; otherwise it adds the PEM under "ca" and
        /// picks the kind from the server-name flag.
        /// </summary>
        internal Dictionary<string, object> ToSelfHostedTlsMap()
        {
            if (_caCertificatesPem == null)
            {
                return new Dictionary<string, object>
                {
                    { "kind", "NoVerification" },
                };
            }
            return new Dictionary<string, object>
            {
                { "kind", _verifyServerName ? "VerifySelfSigned" : "VerifySelfSignedIgnoreServerName" },
                { "ca", _caCertificatesPem },
            };
        }

        /// <summary>
        /// Each certificate's raw DER bytes become one BEGIN/END block. An empty collection yields
        /// an empty string, which is not null and so still selects a verifying kind.
        /// </summary>
        private static String ToPemFormat(IEnumerable<X509Certificate2> certificates)
        {
            if (certificates == null)
            {
                throw new ArgumentNullException(nameof(certificates));
            }
            var pemText = new StringBuilder();
            foreach (var certificate in certificates)
            {
                // AppendLine uses Environment.NewLine, so line endings follow the platform.
                pemText.AppendLine("-----BEGIN CERTIFICATE-----");
                var base64String = Convert.ToBase64String(certificate.RawData);
                // Splits the Base64 text into 64-character lines; for example, 1000 bytes encode
                // to 1336 characters, giving 20 full lines and a final line of 56.
                for (var i = 0; i < base64String.Length; i += 64)
                {
                    // Clamps the last chunk so Substring never reads past the end.
                    var substringLength = Math.Min(64, base64String.Length - i);
                    pemText.AppendLine(base64String.Substring(i, substringLength));
                }
                pemText.AppendLine("-----END CERTIFICATE-----");
            }
            return pemText.ToString();
        }
    }

    public class VideoOptions
    {
        /// <summary>
        /// Shared instance for requesting no video; its map is null.
        /// </summary>
        public static VideoOptions None { get; } = new VideoOptions(VideoCodec.None);

        private readonly VideoCodec _receiveCodec;

        private VideoOptions(VideoCodec receiveCodec)
        {
            _receiveCodec = receiveCodec;
        }

        public static VideoOptions WithH264()
        {
            return new VideoOptions(VideoCodec.H264);
        }

        /// <summary>
        /// Any enum value other than None or H264 throws instead of producing text.
        /// </summary>
        public override string ToString()
        {
            switch (_receiveCodec)
            {
                case VideoCodec.None:
                    return "No video requested";
                case VideoCodec.H264:
                    return "H264 video requested";
                default:
                    throw new InvalidOperationException("Unknown video codec option");
            }
        }

        /// <summary>
        /// Returns an empty map when H264 was chosen and null otherwise, so the presence of the map
        /// alone tells the two cases apart.
        /// </summary>
        internal Dictionary<string, object>? ToSelfHostedVideoRxMap()
        {
            if (_receiveCodec == VideoCodec.H264)
            {
                return new Dictionary<string, object>();
            }
            return null;
        }
    }

    /// <summary>
    /// Built only through WithAac, so every instance carries the Aac codec.
    /// </summary>
    public class AudioOptions
    {
        private readonly AudioCodec _receiveCodec;

        private AudioOptions(AudioCodec receiveCodec)
        {
            _receiveCodec = receiveCodec;
        }

        public static AudioOptions WithAac()
        {
            return new AudioOptions(AudioCodec.Aac);
        }

        internal Dictionary<string, object>? ToSelfHostedAudioRxMap()
        {
            // Unlike video, audio has more than one codec, so the map names the one requested.
            if (_receiveCodec == AudioCodec.Aac)
            {
                return new Dictionary<string, object>
                {
                    { "codec", "Aac" },
                };
            }
            // Reached for None or Opus, producing no audio map.
            return null;
        }
    }

    enum VideoCodec
    {
        None,
        H264,
    }

    enum AudioCodec
    {
        None,
        Opus,
        Aac,
    }

    /// <summary>
    /// These byte values tag each Source and Frame with its medium.
    /// </summary>
    public enum MediaKey : byte
    {
        Video = 0x00,
        Audio = 0x01,
    }

    /// <summary>
    /// One medium of a frames response.
    /// </summary>
    public record Source(MediaKey MediaKey);

    /// <summary>
    /// One frame of a medium, its data as sent by the server.
    /// </summary>
    public record Frame(MediaKey MediaKey, byte[] Data);

    /// <summary>
    /// Sources lists the media present in a frames response, and Frames yields their frames, each
    /// tagged with a MediaKey.
    /// </summary>
    public interface IFrames
    {
        IReadOnlyList<Source> Sources { get; }
        IAsyncEnumerable<Frame> Frames { get; }
    }

    public interface ILiveStreamer
    {
        IAsyncEnumerable<LiveEvent> GetEventsAsync(
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same device, session and codec options as GetFramesAsync, but yields streams
        /// rather than an IFrames result.
        /// </summary>
        IAsyncEnumerable<Stream> GetMkvStreamAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default);

        Task<IFrames> GetFramesAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Needs only the device, with no session or codec options.
        /// </summary>
        Task ActivateStreamingAsync(
            Device device,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default);
    }
}
