/*
 * Implements ITimeService by returning the system clock's current UTC time.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal class TimeService : ITimeService
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
