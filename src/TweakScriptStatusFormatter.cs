/*
 * Builds the status line shown for each script execution step. Native operations are described
 * from their kind and target. PowerShell text is parsed to find the first command that does real
 * work, and the generic step message is used when no command name is found. Step indexes arrive
 * zero-based and are shown one-based.
 */
using System.Management.Automation.Language;
using WinOneShot.Localization;

namespace WinOneShot;

/// <summary>
/// Converts execution-step identity into concise, stable user-facing status text.
///
/// The formatter reports the first command that does real work, skipping
/// output-only commands, and falls back to the first command otherwise.
/// </summary>
internal static class TweakScriptStatusFormatter
{
    /// <summary>
    /// Matched case-insensitively, so "write-host" is skipped as well.
    /// </summary>
    private static readonly HashSet<string> StatusOnlyCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "Out-Host",
        "Start-Transcript",
        "Stop-Transcript",
        "Write-Debug",
        "Write-Host",
        "Write-Information",
        "Write-Output",
        "Write-Progress",
        "Write-Verbose",
        "Write-Warning"
    };

    /// <summary>
    /// A blank operation name yields the status alone, without a leading colon.
    /// </summary>
    internal static string FormatOperationStatus(string operationName, string status)
        => string.IsNullOrWhiteSpace(operationName)
            ? status
            : $"{operationName}: {status}";

    /// <summary>
    /// Index 0 of 3 steps is shown as step 1 of 3.
    /// </summary>
    internal static string FormatRunningStep(ScriptExecutionStep step, int stepIndex, int stepCount)
    {
        if (step.NativeOperation is not null)
        {
            return LocalizationService.Get(
                "Tweaks.Script.RunningNativeOperation",
                DescribeNativeOperation(step.NativeOperation),
                stepIndex + 1,
                stepCount);
        }

        var primaryCommand = FindPrimaryCommand(step.PowerShell);
        return string.IsNullOrWhiteSpace(primaryCommand)
            ? LocalizationService.Get("Tweaks.Script.RunningStep", stepIndex + 1, stepCount)
            : LocalizationService.Get(
                "Tweaks.Script.RunningCommand",
                primaryCommand,
                stepIndex + 1,
                stepCount);
    }

    /// <summary>
    /// These descriptions are literal text, not passed through LocalizationService; an unlisted
    /// kind falls back to its enum name.
    /// </summary>
    internal static string DescribeNativeOperation(NativeScriptOperation operation)
        => operation.Kind switch
        {
            NativeScriptOperationKind.SetRegistryValue =>
                $"Setting registry value {operation.Target}\\{operation.Name}",
            NativeScriptOperationKind.DeleteRegistryValue =>
                $"Deleting registry value {operation.Target}\\{operation.Name}",
            NativeScriptOperationKind.SetServiceStartupType =>
                $"Setting service {operation.Target} to {operation.Value}",
            NativeScriptOperationKind.DisableScheduledTask =>
                $"Disabling scheduled task {operation.Target}",
            NativeScriptOperationKind.EnableScheduledTask =>
                $"Enabling scheduled task {operation.Target}",
            _ => operation.Kind.ToString()
        };

    internal static string? FindPrimaryCommand(string? scriptContent)
    {
        if (string.IsNullOrWhiteSpace(scriptContent))
        {
            return null;
        }

        // Parse errors are discarded, so a script with errors still yields whatever AST the parser
        // builds.
        var ast = Parser.ParseInput(scriptContent, out _, out _);
        // Nested script blocks are searched, so commands inside braces count too; dynamic
        // invocations such as & $x have no name and are dropped.
        var commands = ast
            .FindAll(node => node is CommandAst, searchNestedScriptBlocks: true)
            .Cast<CommandAst>()
            .Select(command => command.GetCommandName())
            .Where(commandName => !string.IsNullOrWhiteSpace(commandName))
            .ToArray();

        // For "Write-Host 'x'; Set-Service ..." this returns Set-Service; a script made only of
        // Write-Host returns Write-Host.
        return commands.FirstOrDefault(commandName =>
                   !StatusOnlyCommands.Contains(commandName!)) ?? commands.FirstOrDefault();
    }
}
