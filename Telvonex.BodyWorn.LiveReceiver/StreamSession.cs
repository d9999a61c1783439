/*
 * Represents one device streaming session and hands out at most one MKV stream lease at a time. A
 * lock guards two flags. isDisposed makes disposal run once and blocks new leases afterwards.
 * isLeaseAvailable is cleared while a lease is being created or held. It is set again when
 * creation returns nothing, is canceled or fails without a fatal error, or when the lease calls
 * back on disposal. Disposing cancels the token that is passed into lease creation.
 */
using Telvonex.BodyWornLive;
using Microsoft.Extensions.Logging;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal class StreamSession : IAsyncDisposable
    {
        private readonly ILiveStreamer signalingServerConnection;
        private readonly Device device;
        /// <summary>
        /// The same stream is given to every lease this session creates; this class never disposes
        /// it.
        /// </summary>
        private readonly Stream debugOutput;
        private readonly ILogger<StreamSession> logger;
        private readonly Lock syncRoot = new Lock();
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private bool isDisposed;
        /// <summary>
        /// True when no lease is held or being created; it starts true so the first request can
        /// proceed.
        /// </summary>
        private bool isLeaseAvailable = true;

        public StreamSession(
            Stream debugOutput,
            ILiveStreamer signalingServerConnection,
            Device device,
            string sessionId,
            ILogger<StreamSession> logger)
        {
            logger.LogInformation($"Creating stream session {sessionId} of device {device.Serial}");
            
            Serial = device.Serial;
            SessionId = sessionId;
            this.logger = logger;
            this.signalingServerConnection = signalingServerConnection;
            this.device = device;
            this.debugOutput = debugOutput;
        }

        public string Serial { get; }
        
        public string SessionId { get; }

        public async ValueTask DisposeAsync()
        {
            // The check and set happen under the lock, so concurrent calls dispose only once;
            // cancellation runs after the lock is released.
            using (syncRoot.EnterScope())
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
            }

            logger.LogInformation($"Disposing stream session {SessionId} of device {Serial}");
            
            // Signals the token that TryGetMkvStreamLeaseAsync passes to
            // MkvStreamLease.TryCreateAsync.
            await cancellationTokenSource.CancelAsync();
            // Later TryGetMkvStreamLeaseAsync calls see isDisposed and return null before they
            // read this source's Token.
            cancellationTokenSource.Dispose();
        }

        public async Task<MkvStreamLease?> TryGetMkvStreamLeaseAsync()
        {
            using (syncRoot.EnterScope())
            {
                if (isDisposed)
                {
                    return null;
                }

                if (!isLeaseAvailable)
                {
                    logger.LogWarning($"Lease is unavailable for session {SessionId} of device {Serial}");
                    return null;
                }

                // The slot is claimed under the lock, so when two callers race, only one proceeds
                // and the other gets null and a warning.
                isLeaseAvailable = false;
            }

            try
            {
                // HandleLeaseDisposed is passed in so the lease can reopen the slot when it is
                // disposed.
                var lease = await MkvStreamLease.TryCreateAsync(
                    signalingServerConnection,
                    device,
                    SessionId,
                    debugOutput,
                    HandleLeaseDisposed,
                    cancellationTokenSource.Token);
                // Null means no stream was available; the slot is released so a later request can
                // try again.
                if (lease == null)
                {
                    logger.LogInformation($"No stream available for session {SessionId} of device {Serial}");
                    using (syncRoot.EnterScope())
                    {
                        isLeaseAvailable = true;
                    }
                    return null;
                }

                logger.LogInformation($"Lease acquired for session {SessionId} of device {Serial}");
                return lease;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, such as from DisposeAsync, releases the slot and returns null
                // instead of throwing.
                logger.LogInformation($"Stream acquisition canceled for session {SessionId} of device {Serial}");
                using (syncRoot.EnterScope())
                {
                    isLeaseAvailable = true;
                }
                return null;
            }
            catch (Exception exception) when (exception.IsNotFatal())
            {
                // A non-fatal error also releases the slot. A fatal exception propagates and
                // leaves isLeaseAvailable false.
                logger.LogWarning(exception, $"Error acquiring stream for session {SessionId} of device {Serial}");
                using (syncRoot.EnterScope())
                {
                    isLeaseAvailable = true;
                }
                return null;
            }
        }

        /// <summary>
        /// This runs under the same lock that guards the claim, so reopening the slot cannot
        /// interleave with a check. It does not look at isDisposed.
        /// </summary>
        private void HandleLeaseDisposed()
        {
            using (syncRoot.EnterScope())
            {
                logger.LogInformation($"Lease disposed for session {SessionId} of device {Serial}");
                isLeaseAvailable = true;
            }
        }
    }
}
