namespace Telvonex.BodyWorn.LiveReceiver;

internal static class ExceptionExtensions
{
    /// <summary>
    /// False for exceptions after which the process cannot be trusted to go on, such as running
    /// out of memory; those are left to end it.
    /// </summary>
    public static bool IsNotFatal(this Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException
            or System.Runtime.InteropServices.SEHException or ThreadAbortException);
}
