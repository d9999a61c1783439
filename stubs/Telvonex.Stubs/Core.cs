// Stand-in for the Telvonex.Core helpers that the receiver calls: invariant-culture text,
// CrashOnFaulted and AsyncLock.

namespace Telvonex.Core.Text
{
    /// <summary>
    /// Text helpers.
    /// </summary>
    public static class Txt
    {
        /// <summary>
        /// Formats the interpolated text with the invariant culture.
        /// </summary>
        public static string I(FormattableString text) => FormattableString.Invariant(text);
    }
}

namespace Telvonex.Core.Threading.CrashOnFaulted
{
    /// <summary>
    /// Keeps the fault of a task that nobody awaits from being lost.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Ends the process with the task's exception when the task faults.
        /// </summary>
        public static void CrashOnFaulted(this Task task)
        {
            task.ContinueWith(
                faulted => Environment.FailFast("A task that must not fail has faulted.", faulted.Exception),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}

namespace Telvonex.Core.Threading
{
    /// <summary>
    /// A lock that can be held across awaits; disposing what LockAsync returns releases it.
    /// </summary>
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim semaphore = new(1, 1);

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            await semaphore.WaitAsync(cancellationToken);
            return new Releaser(semaphore);
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            public void Dispose() => semaphore.Release();
        }
    }
}
