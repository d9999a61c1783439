/*
 * Declares the debug writer that StreamSessionService feeds through a pipe, under a base file name
 * chosen per device.
 */
using System.IO.Pipelines;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface ILiveStreamerDebugWriter
    {
        Task WriteToDebugFileAsync(Pipe pipe, string baseFileName, CancellationToken ct);
    }
}
