/*
 * Implemented by StreamSessionService, which returns null when no lease can be obtained.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface IMkvStreamLeaseProvider
    {
        Task<MkvStreamLease?> GetMkvStreamLeaseAsync(string sessionId);
    }
}
