/*
 * Reports a batch's terminal state while holding a caller-supplied lock, so checking whether
 * background work continues and reporting happen together for all code that locks the same object.
 * If work continues and cancellation was requested, it throws OperationCanceledException instead
 * of reporting; otherwise reportTerminal receives the continuation flag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace WinOneShot
{
    internal static class TweakBatchCancellation
    {
        public static void ReportTerminal(
            object cancellationSyncRoot,
            Func<bool> backgroundWorkContinues,
            CancellationToken cancellationToken,
            Action<bool> reportTerminal)
        {
            ArgumentNullException.ThrowIfNull(cancellationSyncRoot);
            ArgumentNullException.ThrowIfNull(backgroundWorkContinues);
            ArgumentNullException.ThrowIfNull(reportTerminal);

            lock (cancellationSyncRoot)
            {
                var backgroundContinues = backgroundWorkContinues();
                if (backgroundContinues)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                reportTerminal(backgroundContinues);
            }
        }
    }
}
