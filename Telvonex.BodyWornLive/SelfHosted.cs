/*
 * Turns a signaling server's HTTPS API into ILiveStreamer calls. Create checks its arguments and
 * builds a SelfHostedLiveStreamer, whose constructor fixes one HttpClient with the certificate
 * check, Authorization and extra headers for its whole life. Every call goes through SendAsync,
 * which writes the request and its answer to the optional debug stream and turns connection
 * failures and refused statuses into LiveStreamingException. GET events is read line by line as
 * JSON events, POST mkv hands back the response stream, POST frames is cut lazily into
 * length-prefixed frames, and POST activate only needs a success status.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Creates live streamers for a self-hosted signaling server, reached over HTTPS.
    /// </summary>
    public static class SelfHosted
    {
        /// <summary>
        /// Every request of the streamer carries the authentication and the given headers; the
        /// server's certificate is checked as the TLS options say, its name against the host of
        /// serverHostAndPort or one of subjectAlternativeNames.
        /// </summary>
        public static ILiveStreamer Create(
            string serverHostAndPort,
            TlsOptions tlsOptions,
            Authentication authentication,
            IEnumerable<string>? subjectAlternativeNames,
            IReadOnlyDictionary<string, string>? httpHeaders)
        {
            // Checked here so that a missing argument throws ArgumentNullException naming it,
            // before any HTTP setup is done.
            if (tlsOptions == null)
            {
                throw new ArgumentNullException(nameof(tlsOptions));
            }
            if (authentication == null)
            {
                throw new ArgumentNullException(nameof(authentication));
            }
            return new SelfHostedLiveStreamer(
                new Uri($"https://{serverHostAndPort}/"),
                tlsOptions.ToSelfHostedTlsMap(),
                authentication,
                subjectAlternativeNames ?? Enumerable.Empty<string>(),
                httpHeaders ?? new Dictionary<string, string>());
        }
    }

    /// <summary>
    /// Its only instance state is the HttpClient set up once in the constructor; each method sends
    /// its own request through it.
    /// </summary>
    internal class SelfHostedLiveStreamer : ILiveStreamer
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, used both for request
        /// bodies and for event lines.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// The event line's "type" names the class; a line of any other type is skipped.
        /// </summary>
        private static readonly Dictionary<string, Type> EventTypes = new Dictionary<string, Type>
        {
            { "StreamAvailable", typeof(StreamAvailableEvent) },
            { "StreamUnavailable", typeof(StreamUnavailableEvent) },
            { "StreamActive", typeof(StreamActiveEvent) },
            { "Position", typeof(PositionEvent) },
        };

        private readonly HttpClient _httpClient;

        public SelfHostedLiveStreamer(
            Uri baseAddress,
            Dictionary<string, object> tlsMap,
            Authentication authentication,
            IEnumerable<string> subjectAlternativeNames,
            IReadOnlyDictionary<string, string> httpHeaders)
        {
            var handler = new SocketsHttpHandler();
            // The callback replaces the platform check, so it alone decides the handshake; the
            // accepted names are the base host first, then the extra names, e.g. "cams.local" plus
            // "cams".
            handler.SslOptions.RemoteCertificateValidationCallback =
                CreateCertificateValidator(tlsMap, new[] { baseAddress.Host }.Concat(subjectAlternativeNames).ToList());
            _httpClient = new HttpClient(handler) { BaseAddress = baseAddress };
            // A default header, so every request, the long-lived events request included, carries
            // the same Authorization value.
            _httpClient.DefaultRequestHeaders.Authorization = authentication.ToHeaderValue();
            // Each extra header goes on every request; Add throws InvalidOperationException for a
            // content header name such as Content-Type.
            foreach (var header in httpHeaders)
            {
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Nothing is sent until enumeration starts, and the request stays open while it runs;
        /// disposing the enumerator disposes the reader and the response, which ends the
        /// connection.
        /// </summary>
        public async IAsyncEnumerable<LiveEvent> GetEventsAsync(
            Stream? debugOutput = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(HttpMethod.Get, "events", null, false, debugOutput, cancellationToken);
            // The reader decodes UTF-8 by default and disposes the content stream with itself.
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
            string? line;
            // The server keeps the response open; each line is one event, read as it arrives.
            while ((line = await ReadLineAsync(reader, cancellationToken)) != null)
            {
                // The raw line is written before parsing, so a line that makes ParseEvent throw is
                // still recorded.
                await WriteDebugLineAsync(debugOutput, line, cancellationToken);
                // Null for a missing or unknown type, and such a line is skipped; a line that is
                // not JSON, an empty one included, throws instead.
                var liveEvent = ParseEvent(line);
                if (liveEvent != null)
                {
                    yield return liveEvent;
                }
            }
        }

        /// <summary>
        /// Yields at most one stream, or nothing when the server answers 404; the caller must
        /// finish with the stream before disposing the enumerator, since that disposes the
        /// response.
        /// </summary>
        public async IAsyncEnumerable<Stream> GetMkvStreamAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The response, and so the stream, stays open until the enumerator is disposed.
            using var response = await SendAsync(HttpMethod.Post, "mkv",
                ToMediaRequest(device, session, videoOptions, audioOptions), true, debugOutput, cancellationToken);
            // Reachable only because allowNotFound is true here; every other failing status has
            // already thrown in SendAsync.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                yield break;
            }
            // The iterator stays suspended here, so the using on the response is not left until
            // the caller moves on or disposes it.
            yield return await response.Content.ReadAsStreamAsync(cancellationToken);
        }

        /// <summary>
        /// Sources is built from the same options that shape the request, and the response is
        /// handed on rather than disposed here.
        /// </summary>
        public async Task<IFrames> GetFramesAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default)
        {
            // No using: ReadFramesAsync owns and disposes this response; a 404 throws, since
            // allowNotFound is false.
            var response = await SendAsync(HttpMethod.Post, "frames",
                ToMediaRequest(device, session, videoOptions, audioOptions), false, debugOutput, cancellationToken);
            var sources = new List<Source>();
            // A source for each medium whose options yield a map, Video before Audio; with
            // neither, Sources is empty.
            if (videoOptions.ToSelfHostedVideoRxMap() != null)
            {
                sources.Add(new Source(MediaKey.Video));
            }
            if (audioOptions.ToSelfHostedAudioRxMap() != null)
            {
                sources.Add(new Source(MediaKey.Audio));
            }
            // ReadFramesAsync is an async iterator, so the body is read only once Frames is
            // enumerated.
            return new SelfHostedFrames(sources, ReadFramesAsync(response, cancellationToken));
        }

        public async Task ActivateStreamingAsync(
            Device device,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default)
        {
            // Disposed at once, since only the status counts, and that is checked in SendAsync.
            using var response = await SendAsync(HttpMethod.Post, "activate", new { device }, false, debugOutput, cancellationToken);
        }

        /// <summary>
        /// Written as camelCase, e.g. {"device":…,"session":"abc","video":…,"audio":null}; a
        /// BodyWornCamera is written with "type":"BodyWornCamera" and its wearer fields, because
        /// the property is declared as Device.
        /// </summary>
        private static object ToMediaRequest(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions)
        {
            return new
            {
                device,
                session,
                video = videoOptions.ToSelfHostedVideoRxMap(),
                audio = audioOptions.ToSelfHostedAudioRxMap(),
            };
        }

        /// <summary>
        /// Returns the response once its headers are in, for a success status or, where allowed,
        /// 404; anything else, and a failure to connect, throws LiveStreamingException.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(
            HttpMethod method, string path, object? body, bool allowNotFound, Stream? debugOutput, CancellationToken cancellationToken)
        {
            var requestText = $"{method} {new Uri(_httpClient.BaseAddress!, path)}";
            await WriteDebugLineAsync(debugOutput, requestText, cancellationToken);
            // Disposing the request also disposes its JSON content once the send is done.
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: JsonOptions);
            }

            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, without buffering the
                // body, so the events and media responses can stream for as long as the server
                // keeps them open.
                response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                // Only failures such as an unreachable host or a certificate the callback refused
                // arrive here; cancellation passes through as OperationCanceledException.
                await WriteDebugLineAsync(debugOutput, $"{requestText} failed: {exception.Message}", cancellationToken);
                throw new LiveStreamingException($"{requestText} failed: {exception.Message}", exception);
            }

            var outcome = $"{requestText} answered {(int)response.StatusCode} {response.ReasonPhrase}";
            await WriteDebugLineAsync(debugOutput, outcome, cancellationToken);
            // Any 2xx status passes; 404 passes only for callers that allow it, which here is the
            // mkv request.
            if (response.IsSuccessStatusCode || (allowNotFound && response.StatusCode == HttpStatusCode.NotFound))
            {
                return response;
            }
            // The caller never receives a refused response, so it is disposed here before the
            // throw.
            response.Dispose();
            throw new LiveStreamingException(outcome);
        }

        /// <summary>
        /// The using ends the response when the enumeration finishes, fails or is disposed early.
        /// </summary>
        private static async IAsyncEnumerable<Frame> ReadFramesAsync(
            HttpResponseMessage response, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using (response)
            {
                var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // Each frame is one byte of MediaKey, four bytes of big-endian length, then the data.
                var header = new byte[5];
                // With throwOnEndOfStream false, fewer than five bytes means the body has ended,
                // so the loop stops; a partial header of one to four bytes is dropped.
                while (await stream.ReadAtLeastAsync(header, header.Length, false, cancellationToken) == header.Length)
                {
                    // E.g. header bytes 00 00 00 10 00 give key 0 and a length of 4096; a length
                    // with the top bit set is negative, so the array allocation throws
                    // OverflowException.
                    var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
                    // Throws EndOfStreamException if the body ends inside a frame's data, so a cut
                    // frame is never yielded; a zero length yields an empty frame.
                    await stream.ReadExactlyAsync(data, cancellationToken);
                    // Each frame gets its own new array, so the caller may keep it after the loop
                    // reads on.
                    yield return new Frame((MediaKey)header[0], data);
                }
            }
        }

        /// <summary>
        /// A connection lost while the events are read is a LiveStreamingException like a
        /// connection that could not be made.
        /// </summary>
        private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            try
            {
                // Null when the server closes the response, which ends the events enumeration
                // without error; cancellation is not caught.
                return await reader.ReadLineAsync(cancellationToken);
            }
            catch (IOException exception)
            {
                throw new LiveStreamingException($"Reading events failed: {exception.Message}", exception);
            }
        }

        private static LiveEvent? ParseEvent(string line)
        {
            try
            {
                // Parse returns null for the literal null, and the null-conditional chain then
                // makes type null, so that line is skipped.
                var node = JsonNode.Parse(line);
                // Throws InvalidOperationException when "type" is not a string, e.g. "type":5, or
                // when the line is not an object, and the catch turns that into
                // LiveStreamingException.
                var type = node?["type"]?.GetValue<string>();
                // The lookup is case-sensitive, so "streamActive" is not found and that line is
                // skipped.
                if (type == null || !EventTypes.TryGetValue(type, out var eventType))
                {
                    return null;
                }
                // The whole object is bound to the chosen class; "type" and other unknown fields
                // are ignored, e.g. {"type":"Position","latitude":1.5,"longitude":2} gives a
                // PositionEvent.
                return (LiveEvent?)node.Deserialize(eventType, JsonOptions);
            }
            catch (Exception exception) when (exception is JsonException || exception is InvalidOperationException)
            {
                // The message carries the whole line, so the input that failed shows up with the
                // error.
                throw new LiveStreamingException($"Unreadable event line: {line}", exception);
            }
        }

        private static async Task WriteDebugLineAsync(Stream? debugOutput, string line, CancellationToken cancellationToken)
        {
            if (debugOutput != null)
            {
                // Written as UTF-8 with a newline and not flushed here, so any buffering is up to
                // the given stream.
                await debugOutput.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), cancellationToken);
            }
        }

        /// <summary>
        /// NoVerification accepts any certificate. The other kinds accept a chain that ends in a
        /// certificate of "ca"; VerifySelfSigned also wants one of the names on the certificate.
        /// </summary>
        private static RemoteCertificateValidationCallback CreateCertificateValidator(
            Dictionary<string, object> tlsMap, IReadOnlyList<string> serverNames)
        {
            // The map must hold "kind" and, for any kind but NoVerification, "ca" as PEM text; a
            // missing key throws KeyNotFoundException while the streamer is being built.
            var kind = (string)tlsMap["kind"];
            if (kind == "NoVerification")
            {
                // The errors argument is ignored, so any name, chain or expiry problem passes.
                return (sender, certificate, chain, errors) => true;
            }

            var caCertificates = new X509Certificate2Collection();
            // Every certificate in the PEM text is imported, so "ca" may hold several roots; they
            // are parsed once, not on each handshake.
            caCertificates.ImportFromPem((string)tlsMap["ca"]);
            // Any kind other than these two strings gets the chain check without the name check.
            var verifyServerName = kind == "VerifySelfSigned";
            return (sender, certificate, chain, errors) =>
            {
                if (certificate is not X509Certificate2 serverCertificate)
                {
                    return false;
                }
                // A new chain on each handshake; the platform's chain and its errors do not decide
                // the outcome.
                using var customChain = new X509Chain();
                // The chain is valid only if it ends in a certificate from CustomTrustStore; the
                // machine's root store is not consulted.
                customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                // No CRL or OCSP lookups are made during the handshake, so revocation is not
                // checked.
                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                customChain.ChainPolicy.CustomTrustStore.AddRange(caCertificates);
                // The certificates the server sent are offered as intermediates, e.g. server, then
                // intermediate, then a root in "ca"; a null chain adds none.
                foreach (var element in chain?.ChainElements ?? Enumerable.Empty<X509ChainElement>())
                {
                    customChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
                // E.g. with the names "cams.local" and "cams", a certificate issued for "cams"
                // passes VerifySelfSigned even though the URL used cams.local.
                return customChain.Build(serverCertificate)
                    && (!verifyServerName || serverNames.Any(name => serverCertificate.MatchesHostname(name)));
            };
        }

        /// <summary>
        /// Sources is known before any frame is read, while Frames starts reading the response only
        /// when it is enumerated.
        /// </summary>
        private sealed record SelfHostedFrames(IReadOnlyList<Source> Sources, IAsyncEnumerable<Frame> Frames) : IFrames;
    }
}
