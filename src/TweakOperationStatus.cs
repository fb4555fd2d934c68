/*
 * Tracks the single tweak operation that may run at a time, as an immutable snapshot that is
 * replaced under a lock on every change. TryStart opens an operation only when none is running.
 * Report then advances its stage and status, with progress that never moves backward, until a
 * terminal stage lets the next TryStart succeed. TryReportTerminalFailure and AdvanceProgressFloor
 * also write through the same lock. The static helpers turn a sub-step's local 0–100 percent into
 * a slice of the overall bar.
 */
namespace WinOneShot;

/// <summary>
/// Coordinates one-at-a-time Tweaks operations until completion is reported by the worker.
/// </summary>
internal sealed record TweakOperationSnapshot(
    string OperationName,
    TweakOperationStage Stage,
    string Status,
    double? Progress)
{
    /// <summary>
    /// A terminal snapshot lets TryStart and TryReportTerminalFailure replace it, and it makes
    /// Report throw.
    /// </summary>
    public bool IsTerminal => Stage is TweakOperationStage.Completed
        or TweakOperationStage.Failed
        or TweakOperationStage.CompletedWithBackgroundCleanup
        or TweakOperationStage.Canceled;

    /// <summary>
    /// Canceled and Failed are terminal but keep the progress display so the outcome stays
    /// visible.
    /// </summary>
    public bool ShouldDismissProgress => Stage is TweakOperationStage.Completed
        or TweakOperationStage.CompletedWithBackgroundCleanup;
}

internal sealed class TweakOperationStatus
{
    /// <summary>
    /// Guards every read and replacement of current; a snapshot a caller already holds never
    /// changes afterwards.
    /// </summary>
    private readonly object syncRoot = new();
    private TweakOperationSnapshot? current;

    public TweakOperationSnapshot? Current
    {
        get
        {
            lock (syncRoot)
            {
                return current;
            }
        }
    }

    /// <summary>
    /// A null or terminal snapshot is overwritten, so a finished or failed run does not block the
    /// next start; progress restarts at 0.
    /// </summary>
    public bool TryStart(string operationName, string status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationName);

        lock (syncRoot)
        {
            if (current is { IsTerminal: false })
            {
                return false;
            }

            current = new TweakOperationSnapshot(
                operationName,
                TweakOperationStage.Preparing,
                status,
                0);
            return true;
        }
    }

    /// <summary>
    /// Example: local 50, start 20, length 40 gives 20 + 0.5 × 40 = 40; with minimumProgress 45 the
    /// result is 45.
    /// </summary>
    internal static double ScaleProgress(
        double localProgress,
        double rangeStart,
        double rangeLength,
        double minimumProgress = 0)
    {
        var clampedLocalProgress = Math.Clamp(localProgress, 0, 100);
        var scaledProgress = Math.Clamp(
            rangeStart + (clampedLocalProgress / 100 * rangeLength),
            0,
            100);
        return Math.Max(Math.Clamp(minimumProgress, 0, 100), scaledProgress);
    }

    /// <summary>
    /// Example: group 10–70 (start 10, length 60) with weights completed 2, category 1, total 4
    /// gives start 10 + 60 × 2/4 = 40 and length 60 × 1/4 = 15. A total of zero or less is treated
    /// as 1, and the category is capped so its slice cannot run past the group.
    /// </summary>
    internal static (double Start, double Length) AllocateProgressRange(
        double groupStart,
        double groupLength,
        int completedWeight,
        int categoryWeight,
        int totalWeight)
    {
        var allocationWeight = Math.Max(1, totalWeight);
        var clampedCompletedWeight = Math.Clamp(completedWeight, 0, allocationWeight);
        var clampedCategoryWeight = Math.Clamp(
            categoryWeight,
            0,
            allocationWeight - clampedCompletedWeight);
        return (
            groupStart + (groupLength * clampedCompletedWeight / allocationWeight),
            groupLength * clampedCategoryWeight / allocationWeight);
    }

    public TweakOperationSnapshot Report(
        TweakOperationStage stage,
        string status,
        double? progress = null)
    {
        lock (syncRoot)
        {
            // Callers must have a successful TryStart first; reporting after a terminal stage
            // throws.
            if (current is null || current.IsTerminal)
            {
                throw new InvalidOperationException("No tweak operation is running.");
            }

            if (stage == TweakOperationStage.Idle)
            {
                throw new ArgumentOutOfRangeException(nameof(stage));
            }

            // A null progress keeps the previous value, and the Max below stops regressions:
            // current 60 with a request of 40 stays at 60.
            var requestedProgress = progress.HasValue
                ? Math.Clamp(progress.Value, 0, 100)
                : current.Progress ?? 0;
            var nextProgress = Math.Max(current.Progress ?? 0, requestedProgress);

            current = current with
            {
                Stage = stage,
                Status = status,
                Progress = nextProgress
            };
            return current;
        }
    }

    /// <summary>
    /// Atomically publishes a terminal failure only when no operation is still
    /// running. Returns null when an operation is in progress.
    /// </summary>
    public TweakOperationSnapshot? TryReportTerminalFailure(
        string operationName,
        string status)
    {
        lock (syncRoot)
        {
            if (current is not null && !current.IsTerminal)
            {
                return null;
            }

            // Replaces a terminal snapshot, or creates the first one, with progress 100.
            current = new TweakOperationSnapshot(
                operationName,
                TweakOperationStage.Failed,
                status,
                100);
            return current;
        }
    }

    /// <summary>
    /// Keeps policy completion monotonic after unconditional UI-side progress.
    /// </summary>
    public double AdvanceProgressFloor(double progress)
    {
        lock (syncRoot)
        {
            var clamped = Math.Clamp(progress, 0, 100);
            // The value is stored only while an operation runs; otherwise the clamped input is
            // just returned.
            if (current is { IsTerminal: false })
            {
                clamped = Math.Max(current.Progress ?? 0, clamped);
                current = current with { Progress = clamped };
            }

            return clamped;
        }
    }
}
