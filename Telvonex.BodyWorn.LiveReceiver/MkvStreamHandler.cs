/*
 * Serves a session's MKV video stream over HTTP. HandleAsync looks up a lease for the session and,
 * if one exists, returns a streaming result whose callback copies the lease's stream to the
 * response. A missing session parameter returns 400, and an unknown session or missing stream
 * returns 404. Once streaming starts, StreamMkvAsync owns the lease and disposes it when the copy
 * ends, stopping early if the request is aborted or the host begins shutting down.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class MkvStreamHandler
{
    private readonly ILogger<MkvStreamHandler> logger;
    private readonly IMkvStreamLeaseProvider mkvStreamLeaseProvider;
    private readonly IHostApplicationLifetime lifetime;

    public MkvStreamHandler(ILogger<MkvStreamHandler> logger, IMkvStreamLeaseProvider mkvStreamLeaseProvider, IHostApplicationLifetime lifetime)
    {
        this.logger = logger;
        this.mkvStreamLeaseProvider = mkvStreamLeaseProvider;
        this.lifetime = lifetime;
    }

    public async Task<IResult> HandleAsync(string session, CancellationToken cancellationToken)
    {
        logger.LogInformation("Received request for /mkv with session=" + session);

        // Rejects the request with 400 before any lease lookup.
        if (session == null)
            return Results.BadRequest("Missing session query parameter");

        try
        {
            // A null lease and StreamSessionNotFoundException both map to 404, with different
            // messages.
            var mkvStreamLease = await mkvStreamLeaseProvider.GetMkvStreamLeaseAsync(session);

            if (mkvStreamLease == null)
            {
                logger.LogWarning("No MKV stream available for session " + session);
                return Results.NotFound("No MKV stream available for session " + session);
            }
            else
            {
                logger.LogInformation("Respond with MKV stream for session " + session);
                // The copy runs later, while the response body is written, so disposing the lease
                // is left to StreamMkvAsync rather than this method.
                return Results.Stream(async outputStream =>
                {
                    await StreamMkvAsync(mkvStreamLease, outputStream, session, cancellationToken);
                }, "video/x-matroska");

            }
        }
        catch (StreamSessionNotFoundException)
        {
            logger.LogWarning("No active stream session found for session " + session);
            return Results.NotFound("No active stream session found for session " + session);
        }
    }

    private async Task StreamMkvAsync(MkvStreamLease mkvStreamLease, Stream outputStream, string session, CancellationToken cancellationToken)
    {
        // Disposes the lease when copying finishes, fails or is cancelled.
        await using var _ = mkvStreamLease;
        // Linking the request token with ApplicationStopping ends the copy on either client
        // disconnect or host shutdown.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.ApplicationStopping);
        try
        {

            await mkvStreamLease.MkvStream.CopyToAsync(outputStream, linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a normal end of the stream and only logged; other
            // exceptions propagate out of the callback.
            logger.LogInformation($"MKV stream for session {session} was cancelled");
        }
    }
}
