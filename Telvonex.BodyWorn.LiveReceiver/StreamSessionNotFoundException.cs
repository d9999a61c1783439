using System;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Exception thrown when a StreamSession cannot be found.
/// </summary>
internal sealed class StreamSessionNotFoundException : Exception
{
    public StreamSessionNotFoundException() : base() { }

    public StreamSessionNotFoundException(string message) : base(message) { }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so the original cause stays attached when
    /// rethrown.
    /// </summary>
    public StreamSessionNotFoundException(string message, Exception innerException)
        : base(message, innerException) { }
}
