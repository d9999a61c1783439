namespace Telvonex.BodyWorn.LiveReceiver
{
    using System.Diagnostics.CodeAnalysis;

    // Time is one external concept we can't control easily, but it's also a precondition for all other
    // parts of the system. Introducing this as a separate service makes it cheaper to mock tests.
    internal interface ITimeService
    {
        /// <summary>
        /// Expected in UTC.
        /// </summary>
        DateTime UtcNow { get; }
    }
}
