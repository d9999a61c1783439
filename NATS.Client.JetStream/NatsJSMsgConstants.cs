/*
 * Keeps the "+TERM " prefix, trailing space included, as shared UTF-8 bytes.
 */
namespace NATS.Client.JetStream;

internal static class NatsJSMsgConstants
{
    /// <summary>
    /// ToArray copies the u8 literal into one array, built once when the type initializes.
    /// </summary>
    internal static readonly byte[] TermPrefix = "+TERM "u8.ToArray();
}
