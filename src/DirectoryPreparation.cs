/*
 * Waits up to the given number of milliseconds for a pending directory fetch to make servers
 * available, and checks that the login is still current both before and after the wait. It returns
 * true at once if servers are already available. If the fetch finished with a fault, awaiting it
 * rethrows that error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EllaVan
{
    internal static class DirectoryPreparation
    {
        internal static async Task<bool> WaitAsync(Task pending,
            Func<bool> available, Func<bool> current, CancellationToken cancel, int milliseconds)
        {
            cancel.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException("Directory login changed");
            if (available()) return true;
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Cancelling the timer in finally ends the delay task once the fetch wins the
                // race.
                try { await Task.WhenAny(pending, Task.Delay(milliseconds, timer.Token)); }
                finally { timer.Cancel(); }
            }
            cancel.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException("Directory login changed");
            if (pending.IsCompleted) await pending;
            return available();
        }
    }
}
