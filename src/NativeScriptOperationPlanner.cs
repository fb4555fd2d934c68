using System.Globalization;
using System.Text.RegularExpressions;

namespace WinOneShot;

/// <summary>
/// Converts only fully recognised straight-line administrative PowerShell
/// commands, together with consecutive literal-only PowerShell, into typed .NET
/// operations executed under WinOneShot's Administrator process. Every script is
/// planned atomically so native work cannot run before an invalid later step.
/// </summary>
internal static partial class NativeScriptOperationPlanner
{
    /// <summary>
    /// WasQuoted records whether the token came from a quoted string, so a quoted "1" stays a
    /// String registry value while a bare 1 becomes a DWord.
    /// </summary>
    private sealed record CommandToken(string Value, bool WasQuoted);

    /// <summary>
    /// Lower-case service names used in scripts are mapped to the service names passed on to
    /// ServiceManager; any name not listed is used unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> ServiceNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["diagtrack"] = "DiagTrack",
        ["wermgr"] = "WerSvc",
    };

    /// <summary>
    /// Each operation kind accepts only these parameter names. Any other parameter on the line
    /// makes the whole line fall back to PowerShell, so no flag is silently dropped.
    /// </summary>
    private static readonly HashSet<string> RegistrySetParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "Path", "LiteralPath", "Name", "Value", "Type", "PropertyType", "Force", "ErrorAction", "Confirm",
    };

    private static readonly HashSet<string> RegistryDeleteParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "Path", "LiteralPath", "Name", "Force", "ErrorAction", "Confirm",
    };

    private static readonly HashSet<string> ServiceParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "Name", "StartupType", "ErrorAction", "Confirm",
    };

    private static readonly HashSet<string> ScheduledTaskParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "TaskName", "TaskPath", "ErrorAction", "Confirm",
    };

    /// <summary>
    /// Returns at least one step for any input. When nothing can be made native, the result is a
    /// single PowerShell step holding the untouched original script.
    /// </summary>
    public static IReadOnlyList<ScriptExecutionStep> CreatePlan(string scriptContent)
    {
        if (string.IsNullOrWhiteSpace(scriptContent))
            return [ScriptExecutionStep.PowerShellStep(scriptContent)];

        // Line endings are unified first, so that "\r\n", "\n" and a lone "\r" all split into the
        // same lines.
        string normalizedScript = scriptContent
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        string[] lines = normalizedScript.Split('\n');

        // Windows servicing commands run as their own PowerShell steps,
        // separated from the surrounding literal-only lines. Every segment
        // is validated before the first step runs.
        if (TryCreateWindowsServicingBoundaryPlan(
                normalizedScript, lines, out IReadOnlyList<ScriptExecutionStep> boundaryPlan))
        {
            return boundaryPlan;
        }

        var plan = new List<ScriptExecutionStep>();
        var powerShell = new System.Text.StringBuilder();

        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            if (TryParseNativeOperation(line, out NativeScriptOperation? operation))
            {
                FlushPowerShellStep(powerShell, plan);
                plan.Add(ScriptExecutionStep.NativeStep(operation));
                continue;
            }

            // Once variables, script blocks, escapes or control flow appear, later lines may
            // depend on earlier state. From this line to the end, the script stays as one
            // PowerShell step, while any native steps already planned above it are kept.
            if (ContainsCrossStatementState(line))
            {
                FlushPowerShellStep(powerShell, plan);
                string remainder = string.Join(
                    '\n', lines[index..]).Trim();
                if (remainder.Length > 0)
                    plan.Add(ScriptExecutionStep.PowerShellStep(remainder));

                // A complex script with no recognised native operation must
                // keep its exact existing path instead of being split into
                // several PowerShell invocations.
                if (!plan.Any(step => step.NativeOperation is not null))
                    return [ScriptExecutionStep.PowerShellStep(scriptContent)];

                return plan;
            }

            // An unrecognised line that is not on the standalone list rejects the whole plan. This
            // happens before any step runs, so native work never runs ahead of a line that could
            // not be planned.
            if (!IsSafeStandalonePowerShellLine(line))
                return [ScriptExecutionStep.PowerShellStep(scriptContent)];

            powerShell.AppendLine(line);
        }

        FlushPowerShellStep(powerShell, plan);
        // A plan made only of PowerShell chunks is replaced by the original script, so that
        // scripts with no native operation keep a single invocation.
        if (!plan.Any(step => step.NativeOperation is not null))
            return [ScriptExecutionStep.PowerShellStep(scriptContent)];

        return plan;
    }

    private static bool TryCreateWindowsServicingBoundaryPlan(
        string normalizedScript, string[] lines,
        out IReadOnlyList<ScriptExecutionStep> plan)
    {
        // Servicing lines are found by InvokeScriptManager, so this split follows its definition
        // of a servicing command.
        int[] servicingLineIndexes = lines
            .Select((line, index) => (line, index))
            .Where(item => InvokeScriptManager.IsWindowsServicingCommand(item.line))
            .Select(item => item.index)
            .ToArray();

        // The fallback intentionally excludes embedded PowerShell tokens, escape
        // characters, assignment/control-flow syntax and unknown command lines.
        bool hasUnsupportedState = ContainsCrossStatementState(normalizedScript)
            || lines.Any(line => !InvokeScriptManager.IsWindowsServicingCommand(line)
                && !IsSafeStandalonePowerShellLine(line));
        // This path applies only when every line is either a servicing command or a
        // standalone-safe line. Otherwise the per-line native planner decides.
        if (servicingLineIndexes.Length == 0 || hasUnsupportedState)
        {
            plan = Array.Empty<ScriptExecutionStep>();
            return false;
        }

        var steps = new List<ScriptExecutionStep>();
        int start = 0;
        // For example, with servicing commands at lines 2 and 5, the steps are lines 0–1, line 2,
        // lines 3–4, line 5, and then 6 onward; empty chunks are skipped.
        foreach (int lineIndex in servicingLineIndexes)
        {
            AddPowerShellStep(lines[start..lineIndex], steps);
            AddPowerShellStep([lines[lineIndex]], steps);
            start = lineIndex + 1;
        }

        AddPowerShellStep(lines[start..], steps);
        plan = steps;
        return true;
    }

    private static void AddPowerShellStep(
        IEnumerable<string> lines, List<ScriptExecutionStep> steps)
    {
        string content = string.Join('\n', lines.ToArray()).Trim();
        if (content.Length > 0)
            steps.Add(ScriptExecutionStep.PowerShellStep(content));
    }

    /// <summary>
    /// These checks are deliberately broad: a '$' or brace anywhere, even inside a quoted string,
    /// counts as shared state and keeps the rest of the script as PowerShell.
    /// </summary>
    private static bool ContainsCrossStatementState(string scriptContent) =>
        scriptContent.Contains('`')
        || scriptContent.Contains('$')
        || VariableAssignmentRegex().IsMatch(scriptContent)
        || ControlFlowRegex().IsMatch(scriptContent)
        || scriptContent.Contains('{')
        || scriptContent.Contains('}');

    /// <summary>
    /// This lists the only non-native commands allowed to sit between native steps as separate
    /// PowerShell chunks. Blank lines and comments are also accepted.
    /// </summary>
    private static bool IsSafeStandalonePowerShellLine(string line)
    {
        string trimmed = line.Trim();
        return trimmed.Length == 0
            || trimmed.StartsWith('#')
            || trimmed.StartsWith("Set-MpPreference ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("[Environment]::SetEnvironmentVariable(", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("winget ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("cleanmgr.exe ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Write-Host ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Write-Output ", StringComparison.OrdinalIgnoreCase);
    }

    private static void FlushPowerShellStep(
        System.Text.StringBuilder powerShell,
        List<ScriptExecutionStep> steps)
    {
        string content = powerShell.ToString().Trim();
        powerShell.Clear();
        // A chunk made only of comments or blank lines is dropped, so it never becomes a
        // PowerShell invocation of its own.
        if (content.Length > 0
            && content.Split('\n').Any(line =>
                !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith('#')))
        {
            steps.Add(ScriptExecutionStep.PowerShellStep(content));
        }
    }

    private static bool TryParseNativeOperation(
        string line, out NativeScriptOperation? operation)
    {
        operation = null;
        // Lines containing ';' or '|' are refused at tokenizing, so a single line never carries
        // more than one command.
        if (!TryTokenize(line, out List<CommandToken> tokens) || tokens.Count == 0)
            return false;

        string command = tokens[0].Value;
        if (!TryParseParameters(tokens, out Dictionary<string, CommandToken> parameters))
            return false;

        if (command.Equals("Set-Service", StringComparison.OrdinalIgnoreCase))
            return TryCreateServiceOperation(parameters, out operation);
        if (command.Equals("Set-ItemProperty", StringComparison.OrdinalIgnoreCase)
            || command.Equals("New-ItemProperty", StringComparison.OrdinalIgnoreCase))
            return TryCreateRegistrySetOperation(parameters, out operation);
        if (command.Equals("Remove-ItemProperty", StringComparison.OrdinalIgnoreCase))
            return TryCreateRegistryDeleteOperation(parameters, out operation);
        if (command.Equals("Disable-ScheduledTask", StringComparison.OrdinalIgnoreCase)
            || command.Equals("Enable-ScheduledTask", StringComparison.OrdinalIgnoreCase))
            return TryCreateScheduledTaskOperation(command, parameters, out operation);

        return false;
    }

    private static bool TryCreateServiceOperation(
        Dictionary<string, CommandToken> parameters, out NativeScriptOperation? operation)
    {
        operation = null;
        if (HasUnsupportedParameters(parameters, ServiceParameters)
            || !TryGetLiteral(parameters, "Name", out string serviceName)
            || !TryGetLiteral(parameters, "StartupType", out string startupType))
        {
            return false;
        }

        // Matching is case-insensitive and also accepts "Disable". Any other startup type, such as
        // Boot or System, leaves the line as PowerShell.
        string normalizedStartupType = startupType.ToUpperInvariant() switch
        {
            "DISABLE" or "DISABLED" => "Disabled",
            "AUTOMATIC" => "Automatic",
            "AUTOMATICDELAYEDSTART" => "AutomaticDelayedStart",
            "MANUAL" => "Manual",
            _ => string.Empty,
        };
        if (normalizedStartupType.Length == 0)
            return false;

        operation = new NativeScriptOperation(
            NativeScriptOperationKind.SetServiceStartupType,
            ServiceNameAliases.GetValueOrDefault(serviceName, serviceName),
            Value: normalizedStartupType);
        return true;
    }

    private static bool TryCreateRegistrySetOperation(
        Dictionary<string, CommandToken> parameters, out NativeScriptOperation? operation)
    {
        operation = null;
        if (HasUnsupportedParameters(parameters, RegistrySetParameters)
            || !TryGetPath(parameters, out string path)
            || !TryGetLiteral(parameters, "Name", out string name)
            || !parameters.TryGetValue("Value", out CommandToken? valueToken)
            || valueToken is null
            || !TryConvertRegistryValue(
                valueToken,
                GetOptionalLiteral(parameters, "Type") ?? GetOptionalLiteral(parameters, "PropertyType"),
                out object value,
                out string valueType))
        {
            return false;
        }

        operation = new NativeScriptOperation(
            NativeScriptOperationKind.SetRegistryValue,
            NormalizeRegistryPath(path),
            name,
            value,
            valueType);
        return true;
    }

    private static bool TryCreateRegistryDeleteOperation(
        Dictionary<string, CommandToken> parameters, out NativeScriptOperation? operation)
    {
        operation = null;
        if (HasUnsupportedParameters(parameters, RegistryDeleteParameters)
            || !TryGetPath(parameters, out string path)
            || !TryGetLiteral(parameters, "Name", out string name))
        {
            return false;
        }

        operation = new NativeScriptOperation(
            NativeScriptOperationKind.DeleteRegistryValue,
            NormalizeRegistryPath(path),
            name);
        return true;
    }

    private static bool TryCreateScheduledTaskOperation(
        string command, Dictionary<string, CommandToken> parameters,
        out NativeScriptOperation? operation)
    {
        operation = null;
        if (HasUnsupportedParameters(parameters, ScheduledTaskParameters)
            || !TryGetLiteral(parameters, "TaskName", out string taskName))
        {
            return false;
        }

        string? taskPath = GetOptionalLiteral(parameters, "TaskPath");
        // A TaskName that already contains a backslash is taken as a full path, and TaskPath is
        // ignored. For example, TaskPath "\Microsoft\Windows\" with TaskName "X" gives
        // "\Microsoft\Windows\X".
        string fullTaskName = string.IsNullOrWhiteSpace(taskPath) || taskName.Contains('\\')
            ? taskName
            : taskPath.TrimEnd('\\') + "\\" + taskName;
        operation = new NativeScriptOperation(
            command.Equals("Disable-ScheduledTask", StringComparison.OrdinalIgnoreCase)
                ? NativeScriptOperationKind.DisableScheduledTask
                : NativeScriptOperationKind.EnableScheduledTask,
            fullTaskName);
        return true;
    }

    private static bool TryConvertRegistryValue(
        CommandToken valueToken, string? requestedType, out object value, out string valueType)
    {
        value = string.Empty;
        // With no -Type, a quoted value is a String, a bare value that parses as an int is a DWord
        // (for example, 0 or 0x1), and anything else is a String. An unknown type name passes through
        // here and is rejected below.
        valueType = requestedType?.ToUpperInvariant() switch
        {
            "DWORD" => "DWord",
            "QWORD" => "QWord",
            "STRING" => "String",
            "EXPANDSTRING" => "ExpandString",
            "MULTISTRING" => "MultiString",
            null when valueToken.WasQuoted => "String",
            null when TryParseDWord(valueToken.Value, out _) => "DWord",
            null => "String",
            var unsupported => unsupported,
        };

        if (!IsLiteral(valueToken.Value))
            return false;

        if (valueType.Equals("DWord", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryParseDWord(valueToken.Value, out int dword))
                return false;
            value = dword;
            valueType = "DWord";
            return true;
        }

        if (valueType.Equals("QWord", StringComparison.OrdinalIgnoreCase))
        {
            if (!long.TryParse(valueToken.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long qword))
                return false;
            value = qword;
            valueType = "QWord";
            return true;
        }

        // MultiString is recognised as a type but still returns false here, so that line runs
        // through PowerShell.
        if (valueType is not ("String" or "ExpandString"))
            return false;

        value = valueToken.Value;
        return true;
    }

    /// <summary>
    /// PowerShell reads a bare 0x-prefixed number as an int just as it does a decimal one, so
    /// 0xFFFFFFFF is -1.
    /// </summary>
    private static bool TryParseDWord(string text, out int dword) =>
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out dword)
            : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out dword);

    private static bool TryParseParameters(
        IReadOnlyList<CommandToken> tokens,
        out Dictionary<string, CommandToken> parameters)
    {
        parameters = new Dictionary<string, CommandToken>(StringComparer.OrdinalIgnoreCase);
        for (int index = 1; index < tokens.Count; index++)
        {
            CommandToken token = tokens[index];
            // Every token after the command must be a -Name switch. A positional argument rejects
            // the line.
            if (!token.Value.StartsWith('-') || token.Value.Length == 1)
                return false;

            string name = token.Value[1..];
            CommandToken? value = null;
            // A following token that does not start with '-' becomes the value. This means a
            // negative bare number is read as the next switch, not as a value.
            if (index + 1 < tokens.Count && !tokens[index + 1].Value.StartsWith('-'))
                value = tokens[++index];

            // A repeated parameter name, compared case-insensitively, rejects the line.
            if (!parameters.TryAdd(name, value))
                return false;
        }

        return true;
    }

    private static bool TryTokenize(string line, out List<CommandToken> tokens)
    {
        tokens = new List<CommandToken>();
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith('#')
            || trimmed.Contains(';') || trimmed.Contains('|'))
        {
            return false;
        }

        int index = 0;
        while (index < trimmed.Length)
        {
            while (index < trimmed.Length && char.IsWhiteSpace(trimmed[index]))
                index++;
            if (index >= trimmed.Length)
                break;

            // A token opens with a quote only at its start. A quote in the middle of a bare token
            // stays part of that token.
            char quote = trimmed[index] is '"' or '\'' ? trimmed[index++] : '\0';
            int start = index;
            if (quote != '\0')
            {
                while (index < trimmed.Length && trimmed[index] != quote)
                {
                    // Escaped or nested string state is not a literal value and
                    // must not be converted into an interpolated PowerShell
                    // string or a native .NET parameter.
                    if (trimmed[index] == '`')
                        return false;
                    index++;
                }

                // An unterminated quote rejects the line.
                if (index >= trimmed.Length)
                    return false;

                tokens.Add(new CommandToken(trimmed[start..index], true));
                index++;
                continue;
            }

            while (index < trimmed.Length && !char.IsWhiteSpace(trimmed[index]))
                index++;
            tokens.Add(new CommandToken(trimmed[start..index], false));
        }

        return tokens.Count > 0;
    }

    /// <summary>
    /// -Path is preferred over -LiteralPath when both are present.
    /// </summary>
    private static bool TryGetPath(
        Dictionary<string, CommandToken> parameters, out string path) =>
        TryGetLiteral(parameters, "Path", out path) ||
        TryGetLiteral(parameters, "LiteralPath", out path);

    private static bool TryGetLiteral(
        Dictionary<string, CommandToken> parameters, string name, out string value)
    {
        value = string.Empty;
        if (!parameters.TryGetValue(name, out CommandToken? token)
            || token is null || !IsLiteral(token.Value))
        {
            return false;
        }

        value = token.Value;
        return true;
    }

    private static string? GetOptionalLiteral(
        Dictionary<string, CommandToken> parameters, string name) =>
        TryGetLiteral(parameters, name, out string value) ? value : null;

    private static bool HasUnsupportedParameters(
        Dictionary<string, CommandToken> parameters,
        HashSet<string> supportedParameters) =>
        parameters.Keys.Any(parameter => !supportedParameters.Contains(parameter));

    // Avoids changing variable expressions, subexpressions, typed arrays or
    // script blocks into literal .NET write values.
    private static bool IsLiteral(string value) =>
        value.Length > 0 && value.IndexOfAny(new[] { '$', '(', ')', '[', ']', '{', '}', '`' }) < 0;

    /// <summary>
    /// Only the PowerShell drive prefixes are rewritten. A path already in HKEY_ form is passed
    /// through unchanged.
    /// </summary>
    private static string NormalizeRegistryPath(string path) => path
        .Replace("HKLM:", "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
        .Replace("HKCU:", "HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
        .Replace("HKCR:", "HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase)
        .Replace("HKU:", "HKEY_USERS", StringComparison.OrdinalIgnoreCase)
        .Replace("HKCC:", "HKEY_CURRENT_CONFIG", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Multiline mode lets this match an assignment at the start of any line of the script.
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*\$[A-Za-z_][A-Za-z0-9_:]*\s*=")]
    private static partial Regex VariableAssignmentRegex();

    [GeneratedRegex(@"(?im)^\s*(if|elseif|else|foreach|for|while|do|switch|try|catch|finally|function|filter|class)\b")]
    private static partial Regex ControlFlowRegex();
}
