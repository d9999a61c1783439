using Telvonex.BodyWornLive;
using System.Runtime.CompilerServices;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Represents a lease for an MKV stream from a signaling server device, disposing the underlying resources when no longer needed.
/// </summary>
internal class MkvStreamLease : IAsyncDisposable
{
    private readonly CancellationTokenSource cancellationTokenSource;
    private readonly IAsyncEnumerator<Stream> enumerator;
    private readonly Action leaseDisposed;
    private readonly Stream mkvStream;
    private bool isDisposed;

    private MkvStreamLease(
        CancellationTokenSource cancellationTokenSource,
        IAsyncEnumerator<Stream> enumerator,
        Stream mkvStream,
        Action leaseDisposed)
    {
        this.cancellationTokenSource = cancellationTokenSource;
        this.enumerator = enumerator;
        this.mkvStream = mkvStream;
        this.leaseDisposed = leaseDisposed;
    }

    /// <summary>
    /// Gets the MKV stream associated with this lease.
    /// </summary>
    public Stream MkvStream => mkvStream;

    /// <summary>
    /// Tries to create a new MKV stream lease from the specified signaling server device.
    /// </summary>
    /// <param name="signalingServerConnection">The live streamer connection to use for obtaining the stream.</param>
    /// <param name="device">The device to obtain the stream from.</param>
    /// <param name="sessionId">The session identifier for the stream.</param>
    /// <param name="debugOutput">Optional stream that receives debug output.</param>
    /// <param name="leaseDisposed">action to execute when the lease is disposed</param>
    /// <param name="cancellationToken">The cancellation token to use for stream operations.</param>
    /// <returns>The lease that was created, or null if no stream was available.</returns>
    public static async Task<MkvStreamLease?> TryCreateAsync(
        ILiveStreamer signalingServerConnection, Device device, string sessionId, Stream? debugOutput,
        Action leaseDisposed,
        CancellationToken cancellationToken)
    {
        // The linked source lets the lease cancel the stream on dispose without cancelling the
        // caller's token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var streamAsync = signalingServerConnection.GetMkvStreamAsync(
            device, sessionId, VideoOptions.WithH264(), AudioOptions.WithAac(), debugOutput, cts.Token);
        var enumerator = streamAsync.GetAsyncEnumerator(cts.Token);
        bool hasStream;
        try
        {
            // Only the first stream is taken; the enumerator stays open so the stream remains
            // valid for the lease's lifetime.
            hasStream = await enumerator.MoveNextAsync();
        }
        catch (Exception)
        {
            // On failure nothing is handed out, so the enumerator and token source are released
            // here before rethrowing.
            await enumerator.DisposeAsync();
            cts.Dispose();
            throw;
        }

        // An empty sequence means the device offered no stream; null is returned instead of a
        // lease.
        if (!hasStream)
        {
            await enumerator.DisposeAsync();
            cts.Dispose();
            return null;
        }

        return new MkvStreamLease(cts, enumerator, enumerator.Current, leaseDisposed);
    }

    /// <summary>
    /// Disposes the lease, closing the underlying stream and releasing resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Repeat calls do nothing, so the disposal callback runs at most once.
        if (!isDisposed)
        {
            isDisposed = true;

            // Cancelling first stops the producer before the stream and enumerator it feeds are
            // disposed.
            await cancellationTokenSource.CancelAsync();
            await mkvStream.DisposeAsync();
            await enumerator.DisposeAsync();
            cancellationTokenSource.Dispose();

            // Runs only after every resource is released, so the callback can assume the stream is
            // closed.
            leaseDisposed?.Invoke();
        }
    }
}
