using System;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Thrown when a signaling server cannot be reached, is not trusted, or refuses a request.
    /// </summary>
    public class LiveStreamingException : Exception
    {
        public LiveStreamingException(string message) : base(message) { }

        public LiveStreamingException(string message, Exception innerException) : base(message, innerException) { }
    }
}
