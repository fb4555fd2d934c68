namespace WinOneShot;

/// <summary>
/// One step of a planned script: either PowerShell text that runs as it is, or an operation that
/// runs in-process through .NET (NativeScriptOperationPlanner decides which).
/// </summary>
internal sealed record ScriptExecutionStep(string? PowerShell, NativeScriptOperation? NativeOperation)
{
    public static ScriptExecutionStep PowerShellStep(string powerShell) => new(powerShell, null);

    public static ScriptExecutionStep NativeStep(NativeScriptOperation operation) => new(null, operation);
}

/// <summary>
/// Target is the registry path, service name or task path. Name is the registry value's name;
/// Value and ValueType carry a registry value and its RegistryValueKind name, or a service's
/// startup type.
/// </summary>
internal sealed record NativeScriptOperation(
    NativeScriptOperationKind Kind,
    string Target,
    string? Name = null,
    object? Value = null,
    string? ValueType = null);

internal enum NativeScriptOperationKind
{
    SetRegistryValue,
    DeleteRegistryValue,
    SetServiceStartupType,
    DisableScheduledTask,
    EnableScheduledTask
}
