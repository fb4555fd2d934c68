using WinOneShot.Localization;

namespace WinOneShot;

/// <summary>
/// Executes an atomically planned script: recognised operations are performed
/// in-process, every other contiguous unit remains the original PowerShell
/// script. If no native operation matches, the original script is unchanged.
/// </summary>
internal static class NativeScriptOperationRunner
{
    /// <summary>
    /// allowPartialFailure is passed only to PowerShell steps; native steps ignore it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Task<bool> InvokeScriptAsync(
        string scriptContent,
        Action<string> log,
        bool allowPartialFailure = false,
        Action<TweakOperationStage, string, double?>? status = null,
        CancellationToken cancellationToken = default)
        => ExecutePlanAsync(scriptContent, log, false, allowPartialFailure, status, cancellationToken);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Task<bool> UndoScriptAsync(
        string scriptContent,
        Action<string> log,
        Action<TweakOperationStage, string, double?>? status = null,
        CancellationToken cancellationToken = default)
        => ExecutePlanAsync(scriptContent, log, true, false, status, cancellationToken);

    private static async Task<bool> ExecutePlanAsync(
        string scriptContent,
        Action<string> log,
        bool isUndo,
        bool allowPartialFailure,
        Action<TweakOperationStage, string, double?>? status,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ScriptExecutionStep> plan =
            NativeScriptOperationPlanner.CreatePlan(scriptContent);
        bool success = true;

        status?.Invoke(
            TweakOperationStage.Preparing,
            LocalizationService.Get("Tweaks.Script.Preparing"),
            0);
        // Cancellation is checked before the first step and between steps. A native step that has
        // started is not interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        for (int index = 0; index < plan.Count; index++)
        {
            if (index > 0)
                cancellationToken.ThrowIfCancellationRequested();

            ScriptExecutionStep step = plan[index];
            // Progress runs from 10% up to below 80% across the steps. For example, with 4 steps
            // the values are 10, 27.5, 45 and 62.5.
            double stepPercent = plan.Count == 0
                ? 80 : 10 + ((double)index / plan.Count) * 70;
            status?.Invoke(
                TweakOperationStage.Running,
                TweakScriptStatusFormatter.FormatRunningStep(step, index, plan.Count),
                stepPercent);

            bool stepSucceeded;
            if (step.NativeOperation is { } operation)
            {
                stepSucceeded = ExecuteNativeOperation(operation, log);
            }
            else if (!string.IsNullOrWhiteSpace(step.PowerShell))
            {
                stepSucceeded = isUndo
                    ? await InvokeScriptManager.UndoScriptCancelableAsync(
                        step.PowerShell, log, cancellationToken)
                    : await InvokeScriptManager.InvokeScriptCancelableAsync(
                        step.PowerShell, log, allowPartialFailure, cancellationToken);
            }
            else
            {
                continue;
            }

            // A failed step does not stop the run. Later steps still execute, and the overall
            // result becomes false.
            success &= stepSucceeded;
        }

        status?.Invoke(
            TweakOperationStage.Verifying,
            LocalizationService.Get("Tweaks.Script.Verifying"),
            90);
        status?.Invoke(
            success ? TweakOperationStage.Completed : TweakOperationStage.Failed,
            LocalizationService.Get(success
                ? "Tweaks.Script.Succeeded" : "Tweaks.Script.Failed"),
            success ? 100 : 0);
        return success;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool ExecuteNativeOperation(
        NativeScriptOperation operation, Action<string> log)
    {
        log($"Executing supported operation through .NET: {TweakScriptStatusFormatter.DescribeNativeOperation(operation)}");
        // The Name, Value and ValueType fields are filled by the planner for the kinds that use
        // them, which the null-forgiving reads here rely on.
        return operation.Kind switch
        {
            NativeScriptOperationKind.SetRegistryValue =>
                RegistryManager.ChangeRegistryKey(
                    operation.Target,
                    operation.Name!,
                    operation.Value!,
                    operation.ValueType!,
                    log),
            NativeScriptOperationKind.DeleteRegistryValue =>
                RegistryManager.DeleteRegistryValue(operation.Target, operation.Name!, log),
            NativeScriptOperationKind.SetServiceStartupType =>
                ServiceManager.ChangeServiceStartupType(
                    operation.Target, (string)operation.Value!, log),
            NativeScriptOperationKind.DisableScheduledTask =>
                TaskSchedulerManager.DisableTask(operation.Target, log),
            NativeScriptOperationKind.EnableScheduledTask =>
                TaskSchedulerManager.EnableTask(operation.Target, log),
            _ => false,
        };
    }
}
