/*
 * Runs PowerShell scripts in a hidden child process and reports success as a boolean plus log
 * lines. Each run passes through PrepareScript, which patches known script shapes, then
 * BuildInstrumentedScript, which inserts checks so a failing native command in a terminal position
 * makes the script exit non-zero. CreatePowerShellInvocation may wrap that in a runspace host that
 * polls a signal file, then launches cmd.exe to set the code page and start powershell.exe with an
 * encoded command or a standard-input bootstrap. On cancellation the process is stopped
 * cooperatively, awaited, or killed, depending on the script text, and exit code plus filtered
 * error text decide success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Management.Automation.Language;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using WinOneShot.Localization;

namespace WinOneShot
{
    /// <summary>
    /// Raised when a canceled run could not be brought to an orderly end: the cooperative wait
    /// timed out, or the script exited with a code or error text that the cancellation checks
    /// reject. The public entry points rethrow it unchanged instead of turning it into a false
    /// result, so callers can tell it apart from an ordinary script failure.
    /// </summary>
    internal sealed class TweakScriptCleanupException : Exception
    {
        public TweakScriptCleanupException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds no mutable static state. Signal files, marker files, mutex names and PowerShell
    /// variable names each get a fresh GUID per run, so concurrent runs do not share any of them.
    /// </summary>
    internal static class InvokeScriptManager
    {
        /// <summary>
        /// Compared against the cmd.exe path length plus one separator plus the argument string.
        /// When the total is larger, the script is sent through standard input instead of an
        /// encoded command argument.
        /// </summary>
        private const int MaxCommandLineLength = 8000;
        /// <summary>
        /// First line that PowerShell writes to standard error when it serializes its streams as
        /// CLIXML; RemoveClixmlNonErrorNoise uses it to detect such output.
        /// </summary>
        private const string ClixmlHeader = "#< CLIXML";

        /// <summary>
        /// Absolute path built from the system directory, so the executable is not located through
        /// PATH.
        /// </summary>
        private static readonly string PowerShellExecutable = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        private static readonly string CmdExecutable = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        /// <summary>
        /// Run by BuildUtf8CommandArguments with 65001 before PowerShell starts, so the console
        /// output code page is UTF-8 and matches the UTF-8 decoders set on the redirected streams.
        /// </summary>
        private static readonly string ChcpExecutable = Path.Combine(Environment.SystemDirectory, "chcp.com");
        /// <summary>
        /// Used when the caller passes no timeout: after the cancel signal is written, a
        /// cooperative run gets this long to exit on its own before its process tree is killed.
        /// </summary>
        internal static readonly TimeSpan DefaultCooperativeCancellationTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// The encoder emits no preamble, so nothing is written to standard input ahead of the
        /// bootstrap's first character and the streams are decoded without expecting one.
        /// </summary>
        private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        /// <summary>
        /// Captures the S attribute of Obj or S elements in a CLIXML line; IsClixmlNonErrorLine
        /// requires every captured value to be progress or information before dropping the line.
        /// </summary>
        private static readonly Regex ClixmlStreamRecordPattern = new(
            "<(?:Obj|S)\\s+S=\"(?<stream>[^\"]+)\"",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// PowerShell function injected by PrepareScript when a script calls it. With "restart" it
        /// force-stops explorer.exe and starts it again; otherwise it compiles a small P/Invoke
        /// type once per session, guarded by the PSTypeName check so a second call does not fail on
        /// a duplicate type, and calls SendMessageTimeout with the constants shown.
        /// </summary>
        private const string ExplorerUpdateCompatibilityFunction = """
function Invoke-WinUtilExplorerUpdate {
    param([string]$action = "refresh")

    if ($action -eq "restart") {
        taskkill.exe /F /IM "explorer.exe"
        Start-Process "explorer.exe"
        return
    }

    if (-not ([System.Management.Automation.PSTypeName]'WinOneShotExplorerUpdate').Type) {
        Add-Type -TypeDefinition @"
using System;
using System.Runtime.InteropServices;
public static class WinOneShotExplorerUpdate {
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = false)]
    public static extern IntPtr SendMessageTimeout(
        IntPtr hWnd, uint message, IntPtr wParam, string lParam,
        uint flags, uint timeout, out IntPtr result);
}
"@
    }

    $result = [IntPtr]::Zero
    [WinOneShotExplorerUpdate]::SendMessageTimeout(
        [IntPtr]0xffff, 0x1A, [IntPtr]::Zero, "ImmersiveColorSet",
        0x2, 100, [ref]$result) | Out-Null
}
""";

        /// <summary>
        /// PrepareScript swaps a script for IdempotentBitLockerDisableScript only when the whole
        /// trimmed script equals this text, ignoring case.
        /// </summary>
        private const string BitLockerDisableCommand = """Disable-BitLocker -MountPoint $Env:SystemDrive""";
        /// <summary>
        /// AddSilentErrorActionIfMissing searches for this exact text, ignoring case, and appends
        /// -ErrorAction SilentlyContinue so items that cannot be deleted produce no error output
        /// that would fail the run.
        /// </summary>
        private const string UserTempCleanupCommand = """Remove-Item -Path "$Env:Temp\*" -Recurse -Force""";
        private const string WindowsTempCleanupCommand = """Remove-Item -Path "$Env:SystemRoot\Temp\*" -Recurse -Force""";
        /// <summary>
        /// Replaces any script matched by IsOneDriveRemovalScript. It denies delete rights on the
        /// user's OneDrive folder to the SID shown while setup uninstalls, restores the saved ACL
        /// in finally even when a step throws, and throws on a non-zero icacls or setup exit code.
        /// The folder is removed only if empty afterwards, and the user variable is cleared only if
        /// that removal took effect. The text contains OneDriveSetup.exe, Start-Process, Get-Acl
        /// and Set-Acl, so RequiresUninterruptibleCompletion matches it and a cancel waits for it
        /// to finish.
        /// </summary>
        private const string IdempotentOneDriveRemovalScript = """
$oneDrivePath = $Env:OneDrive
$administratorSid = '*S-1-5-32-544'
$originalOneDriveAcl = $null

try {
    if (-not [string]::IsNullOrWhiteSpace($oneDrivePath) -and (Test-Path -LiteralPath $oneDrivePath)) {
        $originalOneDriveAcl = Get-Acl -LiteralPath $oneDrivePath -ErrorAction Stop
        & icacls.exe $oneDrivePath /deny "${administratorSid}:(D,DC)" /Q | Out-Null
        if ($LASTEXITCODE -ne 0) {
            throw "Unable to protect the OneDrive folder before uninstalling it (icacls exit code $LASTEXITCODE)."
        }
    }

    $oneDriveSetup = @(
        (Join-Path $Env:SystemRoot 'System32\OneDriveSetup.exe')
        (Join-Path $Env:SystemRoot 'SysWOW64\OneDriveSetup.exe')
        (Join-Path $Env:LocalAppData 'Microsoft\OneDrive\Update\OneDriveSetup.exe')
    ) | Where-Object { Test-Path -LiteralPath $_ } | Select-Object -First 1

    if ($oneDriveSetup) {
        Write-Output 'Uninstalling OneDrive...'
        $uninstallProcess = Start-Process -FilePath $oneDriveSetup -ArgumentList '/uninstall' -Wait -PassThru
        if ($uninstallProcess.ExitCode -ne 0) {
            throw "OneDriveSetup.exe failed to uninstall OneDrive (exit code $($uninstallProcess.ExitCode))."
        }
    }
    else {
        Write-Output 'OneDrive is already uninstalled; no setup executable was found.'
    }

    Write-Output 'Removing leftover OneDrive files...'
    Stop-Process -Name FileCoAuth,OneDrive,OneDriveSetup,Explorer -Force -ErrorAction SilentlyContinue

    foreach ($leftoverPath in @(
        (Join-Path $Env:LocalAppData 'Microsoft\OneDrive')
        (Join-Path $Env:ProgramData 'Microsoft OneDrive')
    )) {
        if (Test-Path -LiteralPath $leftoverPath) {
            Remove-Item -LiteralPath $leftoverPath -Recurse -Force -ErrorAction Stop
        }
    }
}
finally {
    if ($null -ne $originalOneDriveAcl -and (Test-Path -LiteralPath $oneDrivePath)) {
        Set-Acl -LiteralPath $oneDrivePath -AclObject $originalOneDriveAcl -ErrorAction Stop
    }
}

if (-not [string]::IsNullOrWhiteSpace($oneDrivePath) -and (Test-Path -LiteralPath $oneDrivePath)) {
    $remainingItem = Get-ChildItem -LiteralPath $oneDrivePath -Force -ErrorAction Stop |
        Select-Object -First 1
    if ($null -eq $remainingItem) {
        Remove-Item -LiteralPath $oneDrivePath -Recurse -Force -ErrorAction Stop
        if (-not (Test-Path -LiteralPath $oneDrivePath)) {
            [Environment]::SetEnvironmentVariable('OneDrive', $null, 'User')
        }
    }
}

Get-Service -Name 'OneSyncSvc*' -ErrorAction SilentlyContinue |
    Set-Service -StartupType Disabled -ErrorAction SilentlyContinue
""";

        /// <summary>
        /// Checks the volume status first, so a second run on a drive already reported as
        /// FullyDecrypted writes a message instead of calling Disable-BitLocker again.
        /// </summary>
        private const string IdempotentBitLockerDisableScript = """
$volume = Get-BitLockerVolume -MountPoint $Env:SystemDrive -ErrorAction Stop
if ($volume.VolumeStatus -eq 'FullyDecrypted') {
    Write-Output 'BitLocker is already disabled on the system drive.'
}
else {
    Disable-BitLocker -MountPoint $Env:SystemDrive
}
""";

        [SupportedOSPlatform("windows")]
        public static Task<bool> InvokeScriptAsync(
            string scriptContent,
            Action<string> log,
            bool allowPartialFailure = false)
        {
            return InvokeScriptCancelableAsync(
                scriptContent,
                log,
                allowPartialFailure,
                CancellationToken.None);
        }

        [SupportedOSPlatform("windows")]
        public static async Task<bool> InvokeScriptCancelableAsync(
            string scriptContent,
            Action<string> log,
            bool allowPartialFailure,
            CancellationToken cancellationToken,
            TimeSpan? cooperativeCancellationTimeout = null)
        {
            // Checked before the empty-script shortcut, so an already canceled token throws even
            // when there is nothing to run.
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(scriptContent))
            {
                log("Script content is empty, skipping execution.");
                return true;
            }

            try
            {
                log("Executing script...");
                return await ExecutePowerShellScriptAsync(
                    scriptContent,
                    log,
                    allowPartialFailure,
                    cancellationToken,
                    cooperativeCancellationTimeout);
            }
            catch (OperationCanceledException)
            {
                log(LocalizationService.Get("Tweaks.Script.Canceled"));
                throw;
            }
            catch (TweakScriptCleanupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log("Error executing script: " + ex.Message);
                log("Exception type: " + ex.GetType().FullName);
                log("Stack trace: " + ex.StackTrace);
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        public static Task<bool> UndoScriptAsync(string scriptContent, Action<string> log)
        {
            return UndoScriptCancelableAsync(scriptContent, log, CancellationToken.None);
        }

        [SupportedOSPlatform("windows")]
        public static async Task<bool> UndoScriptCancelableAsync(
            string scriptContent,
            Action<string> log,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(scriptContent))
            {
                log("Undo script content is empty, skipping execution.");
                return true;
            }

            try
            {
                log("Executing undo script...");
                return await ExecutePowerShellScriptAsync(
                    scriptContent,
                    log,
                    allowPartialFailure: false,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                log(LocalizationService.Get("Tweaks.Script.UndoCanceled"));
                throw;
            }
            catch (TweakScriptCleanupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log("Error executing undo script: " + ex.Message);
                log("Exception type: " + ex.GetType().FullName);
                log("Stack trace: " + ex.StackTrace);
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        public static Task<bool> StartScriptInBackgroundAsync(string scriptContent, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(scriptContent))
            {
                log("Script content is empty, skipping execution.");
                return Task.FromResult(true);
            }

            try
            {
                // The overload without signal or mutex arguments, so neither the servicing guards
                // nor the cooperative wrapper are added.
                var invocation = CreatePowerShellInvocation(PrepareScript(scriptContent));
                var process = Process.Start(invocation.StartInfo);
                if (process == null)
                {
                    log("Failed to start background PowerShell process.");
                    return Task.FromResult(false);
                }

                // Both reads start before the standard-input write so a child that fills one pipe
                // cannot block while the script text is still being written.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                var standardInputTask = WriteStandardInputAsync(
                    process,
                    invocation.StandardInput,
                    CancellationToken.None);
                // Read before the observer task starts, because the observer disposes the process
                // when it finishes and the Id cannot be read after that.
                var processId = process.Id;
                // The discarded task owns the process from here: it waits for exit, logs the
                // result, swallows its own exceptions and disposes the process.
                _ = ObserveBackgroundScriptAsync(process, standardInputTask, outputTask, errorTask, log);
                log($"Script started in background (process {processId}).");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                log("Failed to start background PowerShell script: " + ex.Message);
                return Task.FromResult(false);
            }
        }

        [SupportedOSPlatform("windows")]
        private static async Task<bool> ExecutePowerShellScriptAsync(
            string scriptContent,
            Action<string> log,
            bool allowPartialFailure,
            CancellationToken cancellationToken,
            TimeSpan? cooperativeCancellationTimeout = null)
        {
            string? cancellationSignalPath = null;
            string? servicingMarkerPath = null;
            string? servicingMutexName = null;

            try
            {
                var preparedScript = PrepareScript(scriptContent);
                // A plain substring test on the prepared text, so it matches the replacement
                // script that PrepareScript installs for the removal case.
                var requiresUninterruptibleCompletion = RequiresUninterruptibleCompletion(preparedScript);
                var containsWindowsServicing = ContainsWindowsServicingCommand(preparedScript);
                // Uninterruptible handling takes precedence: a script that matches it never gets
                // the signal file or wrapper, even if it also has try/finally blocks or a
                // servicing command.
                var requiresCooperativeCompletion =
                    !requiresUninterruptibleCompletion &&
                    (RequiresCooperativeCompletion(preparedScript) || containsWindowsServicing);

                // The file's existence is the cancel request; the wrapper polls for it every 50
                // ms, and the servicing guards check it before and after each guarded statement.
                cancellationSignalPath = requiresCooperativeCompletion
                    ? Path.Combine(
                        Path.GetTempPath(),
                        $"WinOneShot-Cancel-{Guid.NewGuid():N}.signal")
                    : null;
                // Created only for servicing scripts; the instrumented servicing statement writes
                // it while the guarded command runs and deletes it in its own finally.
                servicingMarkerPath = containsWindowsServicing
                    ? Path.Combine(
                        Path.GetTempPath(),
                        $"WinOneShot-Servicing-{Guid.NewGuid():N}.active")
                    : null;
                // A Local\ name keeps the mutex per session. The wrapper creates it, and each
                // guarded servicing statement opens it with OpenExisting, so the wrapper must
                // start first; it does, because the servicing script runs inside the wrapper.
                servicingMutexName = requiresCooperativeCompletion
                    ? $"Local\\WinOneShot-ServicingGate-{Guid.NewGuid():N}"
                    : null;

                var invocation = CreatePowerShellInvocation(
                    preparedScript,
                    cancellationSignalPath,
                    servicingMarkerPath,
                    servicingMutexName);

                using var process = Process.Start(invocation.StartInfo);
                if (process == null)
                {
                    log("Failed to start PowerShell process.");
                    return false;
                }

                // Registered only when a signal file exists; the callback just writes the file. It
                // is disposed when the try block is left, which comes before the finally deletes
                // the signal file.
                using var cancellationRegistration = cancellationSignalPath == null
                    ? default
                    : cancellationToken.Register(
                        static state => SignalCooperativeCancellation((string)state!),
                        cancellationSignalPath);

                // Both streams drain while standard input is written and the exit is awaited;
                // reading them only after exit could deadlock on a full pipe.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                try
                {
                    // Cooperative and uninterruptible runs write standard input with
                    // CancellationToken.None, so a cancel cannot leave the script text half
                    // written; plain runs let the token abort the write and fall to the kill
                    // handler.
                    await WriteStandardInputAsync(
                        process,
                        invocation.StandardInput,
                        requiresCooperativeCompletion || requiresUninterruptibleCompletion
                            ? CancellationToken.None
                            : cancellationToken);
                    // Throws OperationCanceledException on cancel; the when filters below route it
                    // by mode, with cooperative checked before uninterruptible and the unfiltered
                    // handler catching plain runs.
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (requiresCooperativeCompletion)
                {
                    log(LocalizationService.Get(containsWindowsServicing
                        ? "Tweaks.Script.ServicingCancelWaiting"
                        : "Tweaks.Script.SafeCancelWaiting"));
                    try
                    {
                        if (containsWindowsServicing)
                        {
                            // DISM component cleanup is not proven to be fully
                            // interruptible. Cancellation is a request only.
                            await process.WaitForExitAsync();
                        }
                        else
                        {
                            // Non-servicing cooperative runs get a bounded wait; WaitAsync throws
                            // TimeoutException after it, for example 15 seconds with the default.
                            await process
                                .WaitForExitAsync()
                                .WaitAsync(ResolveCooperativeCancellationTimeout(
                                    cooperativeCancellationTimeout));
                        }
                    }
                    catch (TimeoutException) when (!containsWindowsServicing)
                    {
                        // After the timeout the whole cmd.exe tree is killed and awaited, then
                        // reported as TweakScriptCleanupException rather than as a cancellation.
                        log(LocalizationService.Get("Tweaks.Script.SafeCancelTimedOut"));
                        TryKillProcess(process);
                        await process.WaitForExitAsync();
                        throw new TweakScriptCleanupException(
                            LocalizationService.Get("Tweaks.Script.SafeCancelTimedOut"));
                    }

                    // The streams are read only after exit here, so all output written while the
                    // script was stopping is logged.
                    var cancellationOutput = await outputTask;
                    var cancellationError = RemoveClixmlNonErrorNoise(await errorTask);
                    LogLines(cancellationOutput, log, isError: false);
                    LogLines(cancellationError, log, isError: true);

                    // Exit code 0 or 1223 with no remaining error text counts as an orderly stop;
                    // 1223 is the code the wrapper and the servicing guards use when they stop
                    // because of the signal file. Any other code, or any error text, raises
                    // TweakScriptCleanupException.
                    if (!IsSuccessfulCooperativeCancellationExit(process.ExitCode, cancellationError))
                    {
                        var failure = LocalizationService.Get(containsWindowsServicing
                            ? "Tweaks.Script.ServicingCancelFailed"
                            : "Tweaks.Script.SafeCancelFailed",
                            process.ExitCode);
                        log("[Error] " + failure);
                        throw new TweakScriptCleanupException(failure);
                    }

                    // Exit code 0 means the script finished before the stop took effect, so the
                    // cancellation is dropped and the run is reported as completed with true.
                    if (ShouldTreatCooperativeExitAsCompleted(process.ExitCode))
                    {
                        log(LocalizationService.Get("Tweaks.Script.CompletedBeforeCancellation"));
                        return true;
                    }

                    log(LocalizationService.Get(containsWindowsServicing
                        ? "Tweaks.Script.ServicingCancelCompleted"
                        : "Tweaks.Script.SafeCancelCompleted"));
                    // Exit code 1223: the stop happened, and the original
                    // OperationCanceledException propagates to the caller.
                    throw;
                }
                catch (OperationCanceledException)
                    when (requiresUninterruptibleCompletion)
                {
                    // The removal script is never interrupted: the cancel only changes the log
                    // message, and the handler waits for exit without a timeout.
                    log(LocalizationService.Get("Tweaks.Script.AtomicCancelWaiting"));
                    await process.WaitForExitAsync();

                    var cancellationOutput = await outputTask;
                    var cancellationError = RemoveClixmlNonErrorNoise(await errorTask);
                    LogLines(cancellationOutput, log, isError: false);
                    LogLines(cancellationError, log, isError: true);

                    // Needs exit code 0 and no error text; on success the run returns true even
                    // though cancellation was requested, because the script finished its work.
                    if (!IsSuccessfulUninterruptibleCompletion(
                        process.ExitCode,
                        cancellationError))
                    {
                        var failure = LocalizationService.Get(
                            "Tweaks.Script.AtomicCancelFailed",
                            process.ExitCode);
                        log("[Error] " + failure);
                        throw new TweakScriptCleanupException(failure);
                    }

                    log(LocalizationService.Get("Tweaks.Script.AtomicCancelCompleted"));
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Plain runs are killed with their whole process tree and awaited before the
                    // cancellation is rethrown, so no child outlives the call.
                    TryKillProcess(process);
                    await process.WaitForExitAsync();
                    throw;
                }

                // Normal completion: both streams are complete once the process has exited.
                var output = await outputTask;
                var error = RemoveClixmlNonErrorNoise(await errorTask);

                LogLines(output, log, isError: false);
                // With partial failure allowed, error lines are logged as warnings without the
                // error prefix.
                if (allowPartialFailure)
                {
                    LogLines(error, message => log("[Warning] " + message), isError: false);
                }
                else
                {
                    LogLines(error, log, isError: true);
                }

                // Partial-failure runs always succeed; otherwise both exit code 0 and empty
                // filtered error text are required. For example, exit code 0 with one remaining
                // error line fails, and exit code 1 with allowPartialFailure returns true with the
                // warning message.
                var succeeded = allowPartialFailure ||
                    (process.ExitCode == 0 && string.IsNullOrWhiteSpace(error));
                if (!succeeded)
                {
                    log($"Script execution failed (exit code: {process.ExitCode}).");
                }
                else if (allowPartialFailure && (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error)))
                {
                    log("Best-effort script completed with warnings; unavailable or in-use items were skipped.");
                }
                else
                {
                    log("Script executed successfully.");
                }

                return succeeded;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (TweakScriptCleanupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log("Failed to execute PowerShell script: " + ex.Message);
                return false;
            }
            finally
            {
                // Both deletions swallow IO and access errors, so cleanup never replaces the
                // method's real result or exception.
                if (cancellationSignalPath != null)
                {
                    TryDeleteCancellationSignal(cancellationSignalPath);
                }

                if (servicingMarkerPath != null)
                {
                    TryDeleteCancellationSignal(servicingMarkerPath);
                }
            }
        }

        internal static bool RequiresCooperativeCompletion(string scriptContent)
        {
            var parsedScript = Parser.ParseInput(scriptContent, out _, out _);
            return parsedScript
                .FindAll(node => node is TryStatementAst { Finally: not null }, searchNestedScriptBlocks: true)
                .Any();
        }

        internal static TimeSpan ResolveCooperativeCancellationTimeout(TimeSpan? requestedTimeout)
        {
            var timeout = requestedTimeout ?? DefaultCooperativeCancellationTimeout;
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedTimeout));
            }

            return timeout;
        }

        internal static bool RequiresUninterruptibleCompletion(string scriptContent)
        {
            return scriptContent.Contains("OneDriveSetup.exe", StringComparison.OrdinalIgnoreCase) &&
                scriptContent.Contains("Start-Process", StringComparison.OrdinalIgnoreCase) &&
                scriptContent.Contains("Get-Acl", StringComparison.OrdinalIgnoreCase) &&
                scriptContent.Contains("Set-Acl", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsWindowsServicingCommand(string scriptContent)
        {
            var script = Parser.ParseInput(scriptContent, out _, out _);
            if (script.EndBlock.Statements.Count != 1)
            {
                return false;
            }

            var commands = script.EndBlock.Statements[0]
                .FindAll(node => node is CommandAst, searchNestedScriptBlocks: true)
                .Cast<CommandAst>()
                .ToArray();

            return commands.Length == 1 && IsWindowsServicingCommand(commands[0]);
        }

        internal static bool ContainsWindowsServicingCommand(string scriptContent)
        {
            var script = Parser.ParseInput(scriptContent, out _, out _);
            return script
                .FindAll(node => node is CommandAst, searchNestedScriptBlocks: true)
                .Cast<CommandAst>()
                .Any(IsWindowsServicingCommand);
        }

        private static bool IsWindowsServicingCommand(CommandAst command)
        {
            var commandName = command.GetCommandName();
            if (!string.Equals(commandName, "Dism.exe", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(commandName, "Dism", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var arguments = command.CommandElements
                .Skip(1)
                .Select(static element => element.Extent.Text.Trim('"', '\''))
                .ToArray();
            return arguments.Contains("/Cleanup-Image", StringComparer.OrdinalIgnoreCase) &&
                arguments.Contains("/StartComponentCleanup", StringComparer.OrdinalIgnoreCase);
        }

        internal static string InstrumentWindowsServicingCancellation(
            string scriptContent,
            string cancellationSignalPath,
            string servicingMarkerPath,
            string servicingMutexName)
        {
            var script = Parser.ParseInput(scriptContent, out _, out _);
            var escapedSignalPath = cancellationSignalPath.Replace(
                "'",
                "''",
                StringComparison.Ordinal);
            var escapedMarkerPath = servicingMarkerPath.Replace(
                "'",
                "''",
                StringComparison.Ordinal);
            var escapedMutexName = servicingMutexName.Replace(
                "'",
                "''",
                StringComparison.Ordinal);

            // Several matching commands in one statement produce one guard because statements are
            // deduplicated by start offset; editing from the last statement backwards keeps the
            // offsets of earlier statements valid.
            var statements = script
                .FindAll(
                    static node => node is CommandAst,
                    searchNestedScriptBlocks: true)
                .Cast<CommandAst>()
                .Where(IsWindowsServicingCommand)
                .Select(static command => FindContainingStatement(command))
                .OfType<StatementAst>()
                .DistinctBy(static statement => statement.Extent.StartOffset)
                .OrderByDescending(static statement => statement.Extent.StartOffset)
                .ToArray();

            var instrumented = new StringBuilder(scriptContent);
            foreach (var statement in statements)
            {
                var statementText = statement.Extent.Text;
                // An abandoned mutex is treated as acquired, so a previous owner that died does
                // not block the guard; the mutex is released only if acquired and always disposed.
                var replacement =
                    $$"""
$__winOneShotServicingGate = [Threading.Mutex]::OpenExisting('{{escapedMutexName}}')
$__winOneShotServicingGateAcquired = $false
try {
    try {
        $__winOneShotServicingGateAcquired = $__winOneShotServicingGate.WaitOne()
    }
    catch [Threading.AbandonedMutexException] {
        $__winOneShotServicingGateAcquired = $true
    }
    if ([IO.File]::Exists('{{escapedSignalPath}}')) { exit 1223 }
    [IO.File]::WriteAllText('{{escapedMarkerPath}}', '')
    try {
        {{statementText}}
    }
    finally {
        [IO.File]::Delete('{{escapedMarkerPath}}')
    }
    if ([IO.File]::Exists('{{escapedSignalPath}}')) { exit 1223 }
}
finally {
    if ($__winOneShotServicingGateAcquired) {
        $__winOneShotServicingGate.ReleaseMutex()
    }
    $__winOneShotServicingGate.Dispose()
}
""";
                instrumented.Remove(
                    statement.Extent.StartOffset,
                    statement.Extent.EndOffset - statement.Extent.StartOffset);
                instrumented.Insert(statement.Extent.StartOffset, replacement);
            }

            return instrumented.ToString();
        }

        internal static bool IsSuccessfulCooperativeCancellationExit(
            int exitCode,
            string standardError)
        {
            return (exitCode is 0 or 1223) && string.IsNullOrWhiteSpace(standardError);
        }

        internal static bool ShouldTreatCooperativeExitAsCompleted(int exitCode)
        {
            return exitCode == 0;
        }

        internal static bool IsSuccessfulUninterruptibleCompletion(
            int exitCode,
            string standardError)
        {
            return exitCode == 0 && string.IsNullOrWhiteSpace(standardError);
        }

        internal static PowerShellInvocation CreatePowerShellInvocation(string scriptContent)
        {
            return CreatePowerShellInvocation(scriptContent, null, null, null);
        }

        private static PowerShellInvocation CreatePowerShellInvocation(
            string scriptContent,
            string? cancellationSignalPath,
            string? servicingMarkerPath,
            string? servicingMutexName)
        {
            if (cancellationSignalPath != null &&
                servicingMarkerPath != null &&
                servicingMutexName != null)
            {
                scriptContent = InstrumentWindowsServicingCancellation(
                    scriptContent,
                    cancellationSignalPath,
                    servicingMarkerPath,
                    servicingMutexName);
            }

            var instrumentedScript = BuildInstrumentedScript(scriptContent);
            if (cancellationSignalPath != null)
            {
                instrumentedScript = BuildCooperativeCancellationWrapper(
                    instrumentedScript,
                    cancellationSignalPath,
                    servicingMutexName);
            }
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(instrumentedScript));
            var powerShellArguments = BuildArguments(encodedScript);
            var commandArguments = BuildUtf8CommandArguments(powerShellArguments);
            // Example: with a 27-character cmd.exe path the argument string may be at most 7972
            // characters before the standard-input route is used.
            if (CmdExecutable.Length + 1 + commandArguments.Length <= MaxCommandLineLength)
            {
                return new PowerShellInvocation(
                    CreateProcessStartInfo(commandArguments, redirectStandardInput: false, CmdExecutable),
                    StandardInput: null);
            }

            // Fallback for long scripts: PowerShell reads commands from standard input with
            // -Command -, and the bootstrap carries the fully instrumented or wrapped script.
            return new PowerShellInvocation(
                CreateProcessStartInfo(
                    BuildUtf8CommandArguments(
                        "-NoProfile -NonInteractive -InputFormat Text -OutputFormat Text -Command -"),
                    redirectStandardInput: true,
                    CmdExecutable),
                StandardInput: BuildStandardInputBootstrap(instrumentedScript));
        }

        internal static string BuildCooperativeCancellationWrapper(
            string instrumentedScript,
            string cancellationSignalPath,
            string? servicingMutexName)
        {
            // The script travels as Base64 so its quotes and here-strings need no escaping inside
            // the wrapper.
            var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(instrumentedScript));
            var escapedSignalPath = cancellationSignalPath.Replace(
                "'",
                "''",
                StringComparison.Ordinal);
            var escapedMutexName = servicingMutexName?.Replace(
                "'",
                "''",
                StringComparison.Ordinal);
            return $$"""
$__winOneShotScriptText = [Text.Encoding]::Unicode.GetString(
    [Convert]::FromBase64String('{{encodedScript}}'))
$__winOneShotRunspace = [runspacefactory]::CreateRunspace($Host)
$__winOneShotRunspace.Open()
$__winOneShotPowerShell = [PowerShell]::Create()
$__winOneShotPowerShell.Runspace = $__winOneShotRunspace
$__winOneShotOutput = [System.Management.Automation.PSDataCollection[psobject]]::new()
$__winOneShotServicingGate = [Threading.Mutex]::new($false, '{{escapedMutexName}}')
try {
    [void]$__winOneShotPowerShell.AddScript($__winOneShotScriptText)
    $__winOneShotBeginInvoke = [PowerShell].GetMethods() |
        Microsoft.PowerShell.Core\Where-Object {
            $_.Name -eq 'BeginInvoke' -and
            $_.IsGenericMethodDefinition -and
            $_.GetParameters().Count -eq 2
        } |
        Microsoft.PowerShell.Utility\Select-Object -First 1
    $__winOneShotGenericBeginInvoke = $__winOneShotBeginInvoke.MakeGenericMethod(
        [psobject], [psobject])
    $__winOneShotAsync = $__winOneShotGenericBeginInvoke.Invoke(
        $__winOneShotPowerShell,
        @($null, $__winOneShotOutput))
    $__winOneShotCanceled = $false
    while (-not $__winOneShotAsync.AsyncWaitHandle.WaitOne(50)) {
        if ([IO.File]::Exists('{{escapedSignalPath}}')) {
            $__winOneShotServicingGateAcquired = $false
            try {
                try {
                    $__winOneShotServicingGateAcquired = $__winOneShotServicingGate.WaitOne()
                }
                catch [Threading.AbandonedMutexException] {
                    $__winOneShotServicingGateAcquired = $true
                }
            }
            finally {
                if ($__winOneShotServicingGateAcquired) {
                    $__winOneShotServicingGate.ReleaseMutex()
                }
            }
            $__winOneShotPowerShell.Stop()
            $__winOneShotCanceled = $true
            break
        }
    }

    $__winOneShotInvocationFailed = $false
    $__winOneShotInvocationException = $null
    if (-not $__winOneShotCanceled) {
        try {
            [void]$__winOneShotPowerShell.EndInvoke($__winOneShotAsync)
        }
        catch {
            $__winOneShotInvocationFailed = $true
            $__winOneShotInvocationException = $_.Exception
        }
    }
    foreach ($__winOneShotItem in $__winOneShotOutput) {
        Microsoft.PowerShell.Utility\Write-Output $__winOneShotItem
    }
    $__winOneShotPublishedErrors = 0
    foreach ($__winOneShotError in $__winOneShotPowerShell.Streams.Error) {
        $__winOneShotPublishedErrors++
        Microsoft.PowerShell.Utility\Write-Error $__winOneShotError
    }
    if ($__winOneShotInvocationFailed -and $__winOneShotPublishedErrors -eq 0) {
        Microsoft.PowerShell.Utility\Write-Error $__winOneShotInvocationException
    }
    if ($__winOneShotInvocationFailed -or $__winOneShotPublishedErrors -gt 0) {
        exit 1
    }
    if ($__winOneShotCanceled) {
        exit 1223
    }
}
finally {
    $__winOneShotOutput.Dispose()
    $__winOneShotPowerShell.Dispose()
    $__winOneShotRunspace.Dispose()
    $__winOneShotServicingGate.Dispose()
}
""";
        }

        /// <summary>
        /// Called from the token's callback; IO and access errors are swallowed so they do not
        /// reach the code that triggered cancellation, and the run then finishes or times out
        /// without a signal.
        /// </summary>
        private static void SignalCooperativeCancellation(string cancellationSignalPath)
        {
            try
            {
                File.WriteAllText(cancellationSignalPath, string.Empty);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Also used for the servicing marker. Deleting a file that does not exist does not throw;
        /// IO and access errors are ignored.
        /// </summary>
        private static void TryDeleteCancellationSignal(string cancellationSignalPath)
        {
            try
            {
                File.Delete(cancellationSignalPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Kills cmd.exe and its powershell.exe child together; InvalidOperationException, raised
        /// when the process has already exited, is ignored.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static string BuildStandardInputBootstrap(string instrumentedScript)
        {
            var parsedScript = Parser.ParseInput(instrumentedScript, out _, out _);
            var bridgeContent = GetNamedBlocks(parsedScript).Count > 0
                ? $"& {{{Environment.NewLine}{instrumentedScript}{Environment.NewLine}}}"
                : instrumentedScript;
            var characterCodes = string.Join(
                ',',
                bridgeContent.Select(character => ((int)character).ToString(CultureInfo.InvariantCulture)));
            // A GUID-based variable name so the bootstrap variable cannot collide with one used by
            // the script.
            var variableName = "$__winOneShotScript" + Guid.NewGuid().ToString("N");
            return $"{variableName} = -join [char[]]({characterCodes}){Environment.NewLine}" +
                $"Microsoft.PowerShell.Utility\\Invoke-Expression {variableName}{Environment.NewLine}";
        }

        private static ProcessStartInfo CreateProcessStartInfo(
            string arguments,
            bool redirectStandardInput,
            string executable) =>
            new()
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardInput = redirectStandardInput,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
                StandardInputEncoding = redirectStandardInput ? Utf8WithoutBom : null,
                StandardOutputEncoding = Utf8WithoutBom,
                StandardErrorEncoding = Utf8WithoutBom
            };

        private static async Task WriteStandardInputAsync(
            Process process,
            string? standardInput,
            CancellationToken cancellationToken)
        {
            if (standardInput == null)
            {
                return;
            }

            try
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
            }
            finally
            {
                process.StandardInput.Close();
            }
        }

        internal static string PrepareScript(string scriptContent)
        {
            var preparedScript = scriptContent.TrimStart('\uFEFF');
            preparedScript = AddSilentErrorActionIfMissing(preparedScript, UserTempCleanupCommand);
            preparedScript = AddSilentErrorActionIfMissing(preparedScript, WindowsTempCleanupCommand);

            if (string.Equals(
                preparedScript.Trim(),
                BitLockerDisableCommand,
                StringComparison.OrdinalIgnoreCase))
            {
                preparedScript = IdempotentBitLockerDisableScript;
            }

            if (IsOneDriveRemovalScript(preparedScript))
            {
                preparedScript = IdempotentOneDriveRemovalScript;
            }

            // Only scripts mentioning both FolderType and BagMRU are touched; each exact
            // Remove-Item line, ignoring case, gains a Test-Path check so an absent key produces
            // no error.
            if (preparedScript.Contains("FolderType", StringComparison.OrdinalIgnoreCase) &&
                preparedScript.Contains("BagMRU", StringComparison.OrdinalIgnoreCase))
            {
                preparedScript = preparedScript
                    .Replace(
                        "Remove-Item -Path $bags -Recurse -Force",
                        "if (Test-Path -Path $bags) { Remove-Item -Path $bags -Recurse -Force }",
                        StringComparison.OrdinalIgnoreCase)
                    .Replace(
                        "Remove-Item -Path $bagMRU -Recurse -Force",
                        "if (Test-Path -Path $bagMRU) { Remove-Item -Path $bagMRU -Recurse -Force }",
                        StringComparison.OrdinalIgnoreCase);
            }

            // A case-insensitive substring test, so a script that already defines the function
            // gets a second definition inserted before its code.
            if (preparedScript.Contains("Invoke-WinUtilExplorerUpdate", StringComparison.OrdinalIgnoreCase))
            {
                preparedScript = InsertAfterTopLevelDeclarations(
                    preparedScript,
                    ExplorerUpdateCompatibilityFunction);
            }

            return preparedScript;
        }

        internal static string BuildInstrumentedScript(string scriptContent)
        {
            var ast = Parser.ParseInput(scriptContent, out _, out _);
            var instrumentation = new InstrumentationContext(Guid.NewGuid().ToString("N"));
            var namedBlocks = GetNamedBlocks(ast);
            if (namedBlocks.Count > 0)
            {
                var instrumented = new StringBuilder(scriptContent);
                foreach (var block in namedBlocks.OrderByDescending(block => block.Extent.StartOffset))
                {
                    var bodyOffsets = GetNamedBlockBodyOffsets(block);
                    var bodyStart = bodyOffsets.Start;
                    var bodyEnd = bodyOffsets.End;
                    // Sliced from the original text: offsets come from the unmodified parse, and
                    // edits made so far lie only after this block.
                    var originalBody = scriptContent[bodyStart..bodyEnd];
                    instrumented.Remove(bodyStart, bodyEnd - bodyStart);
                    instrumented.Insert(
                        bodyStart,
                        Environment.NewLine + BuildInstrumentedBody(originalBody, instrumentation));
                }

                return instrumented.ToString();
            }

            var executableStart = GetTopLevelDeclarationEnd(ast);
            var topLevelDeclarations = scriptContent[..executableStart];
            var executableBody = scriptContent[executableStart..];
            var result = new StringBuilder(scriptContent.Length + 512);
            if (topLevelDeclarations.Length > 0)
            {
                result.Append(topLevelDeclarations);
                // Puts the instrumented body on its own line when the declarations do not end with
                // a newline.
                if (!topLevelDeclarations.EndsWith('\n'))
                {
                    result.AppendLine();
                }
            }

            result.Append(BuildInstrumentedBody(executableBody, instrumentation));
            return result.ToString();
        }

        private static string BuildInstrumentedBody(
            string executableBody,
            InstrumentationContext instrumentation)
        {
            var bodyWithCapturedCommands = CaptureDynamicCommandExpressions(executableBody, instrumentation);
            bodyWithCapturedCommands = InstrumentTerminalCommands(
                bodyWithCapturedCommands,
                instrumentation);
            var instrumentedBody = InstrumentReturnStatements(bodyWithCapturedCommands, instrumentation);
            var instrumented = new StringBuilder(executableBody.Length + 256);
            instrumented.AppendLine("$ProgressPreference = 'SilentlyContinue'");
            instrumented.Append(instrumentedBody);
            return instrumented.ToString();
        }

        private static string CaptureDynamicCommandExpressions(
            string scriptContent,
            InstrumentationContext instrumentation)
        {
            // Parse from the bottom up so each replacement preserves offsets needed by earlier edits.
            var expressions = Parser.ParseInput(scriptContent, out _, out _)
                .FindAll(static node => node is CommandAst, searchNestedScriptBlocks: true)
                .Cast<CommandAst>()
                .Where(static command => !HasDataStatementAncestor(command))
                .Where(static command => string.IsNullOrWhiteSpace(command.GetCommandName()))
                .Where(static command => command.CommandElements.Count > 0)
                .Where(static command => !HasExpandableDynamicCommandAncestor(command))
                .Select(command =>
                {
                    // The first element is the invoked expression itself; the statement supplies
                    // where its assignment is inserted.
                    var expression = command.CommandElements[0] as ExpressionAst;
                    var statement = FindContainingStatement(command);
                    return (Command: command, Expression: expression, Statement: statement);
                })
                .Where(static capture => capture.Expression is
                        ExpandableStringExpressionAst or
                        VariableExpressionAst or
                        MemberExpressionAst or
                        IndexExpressionAst or
                        ParenExpressionAst or
                        SubExpressionAst &&
                    capture.Statement is PipelineBaseAst or ReturnStatementAst)

                // Conditional and loop-bodied dynamic commands use a separate
                // terminal-exit protocol in later instrumentation passes.
                .Where(static capture => IsDirectCommandStatementCapture(
                    capture.Command,
                    capture.Statement!))
                .OrderByDescending(static capture => capture.Expression!.Extent.StartOffset)
                .ToArray();

            if (expressions.Length == 0)
            {
                return scriptContent;
            }

            // Keyed by statement start offset so several captures in one statement share a single
            // insertion point.
            var declarations = new Dictionary<int, List<string>>();
            var edits = new List<(int StartOffset, int Length, string Replacement)>();
            foreach (var expression in expressions)
            {
                var variable = instrumentation.CreateCommandVariable();
                edits.Add((
                    expression.Expression!.Extent.StartOffset,
                    expression.Expression.Extent.EndOffset - expression.Expression.Extent.StartOffset,
                    variable));
                if (!declarations.TryGetValue(expression.Statement!.Extent.StartOffset, out var statementDeclarations))
                {
                    statementDeclarations = [];
                    declarations.Add(expression.Statement.Extent.StartOffset, statementDeclarations);
                }

                // Captures arrive in descending offset order, so inserting at index 0 leaves the
                // assignments in source order.
                statementDeclarations.Insert(
                    0,
                    $"{variable} = {expression.Expression.Extent.Text}{Environment.NewLine}");
            }

            foreach (var declaration in declarations.OrderByDescending(item => item.Key))
            {
                edits.Add((declaration.Key, 0, string.Concat(declaration.Value)));
            }

            var instrumented = new StringBuilder(scriptContent);
            // Applying edits from the highest offset down keeps every lower offset valid while
            // text is removed and inserted.
            foreach (var edit in edits.OrderByDescending(static edit => edit.StartOffset))
            {
                if (edit.Length > 0)
                {
                    instrumented.Remove(edit.StartOffset, edit.Length);
                }

                instrumented.Insert(edit.StartOffset, edit.Replacement);
            }

            return instrumented.ToString();
        }

        private static bool IsDirectCommandStatementCapture(
            CommandAst command,
            StatementAst statement)
        {
            PipelineBaseAst? statementPipeline = null;
            for (var ancestor = command.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is PipelineBaseAst pipeline)
                {
                    statementPipeline = pipeline;
                    break;
                }
            }

            return statement is ReturnStatementAst ||
                ReferenceEquals(statementPipeline, statement);
        }

        private static bool HasExpandableDynamicCommandAncestor(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                var isCapturedAncestor = ancestor is CommandAst { CommandElements.Count: > 0 } command &&
                    string.IsNullOrWhiteSpace(command.GetCommandName()) &&
                    command.CommandElements[0] is ExpandableStringExpressionAst or
                        VariableExpressionAst or
                        MemberExpressionAst or
                        IndexExpressionAst or
                        ParenExpressionAst or
                        SubExpressionAst;
                if (isCapturedAncestor)
                {
                    return true;
                }
            }

            return false;
        }

        private static StatementAst? FindContainingStatement(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                var isDirectStatement = ancestor is StatementAst statement &&
                    statement.Parent is StatementBlockAst or NamedBlockAst;
                if (isDirectStatement)
                {
                    return (StatementAst)ancestor;
                }
            }

            return null;
        }

        private static string InstrumentReturnStatements(
            string scriptContent,
            InstrumentationContext instrumentation)
        {
            var statements = Parser.ParseInput(scriptContent, out _, out _)
                .FindAll(node => node is ReturnStatementAst, searchNestedScriptBlocks: true)
                .Cast<ReturnStatementAst>()
                .Where(static node => !HasDataStatementAncestor(node))
                .Where(node =>
                    TryGetCommandProbes(node.Pipeline, out _) ||
                    TryGetPrecedingCommandProbes(node, out _))
                .Where(static node => !HasInstrumentedReturnAncestor(node))
                .OrderByDescending(static node => node.Extent.StartOffset)
                .ToArray();

            if (statements.Length == 0)
            {
                return scriptContent;
            }

            var instrumented = new StringBuilder(scriptContent);
            foreach (var statement in statements)
            {
                // The filter above guarantees that a return without its own probes has probes in
                // the preceding statement.
                if (!TryGetCommandProbes(statement.Pipeline, out var commandProbes))
                {
                    TryGetPrecedingCommandProbes(statement, out commandProbes);
                    instrumented.Insert(
                        statement.Extent.StartOffset,
                        BuildNativeFailureGuard(commandProbes!, instrumentation));
                    continue;
                }

                var instrumentedPipeline = InstrumentReturnStatements(
                    statement.Pipeline.Extent.Text,
                    instrumentation);
                var nativeClassificationVariable = instrumentation.CreateNativeClassificationVariable();
                var isTypedClassMethodReturn = IsTypedClassMethodReturn(statement);
                // Typed class methods must return a value through return, so the pipeline result
                // is stored first. For example, return git rev-parse HEAD in a [string] method
                // becomes an assignment to the return-value variable, the guard, then return with
                // that variable. Elsewhere the pipeline writes its output directly before a bare
                // return.
                var returnValueVariable = isTypedClassMethodReturn
                    ? instrumentation.CreateReturnValueVariable()
                    : null;
                var captureReturn = isTypedClassMethodReturn
                    ? returnValueVariable + " = " + instrumentedPipeline + Environment.NewLine
                    : instrumentedPipeline + Environment.NewLine;
                var preReturnGuard = TryGetPrecedingCommandProbes(statement, out var precedingProbes)
                    ? BuildNativeFailureGuard(precedingProbes!, instrumentation)
                    : string.Empty;
                var returnWithNativeGuard =
                    preReturnGuard +
                    BuildPreExecutionNativeClassification(
                        commandProbes!,
                        instrumentation,
                        nativeClassificationVariable) +
                    captureReturn +
                    BuildNativeFailureGuard(nativeClassificationVariable, instrumentation) +
                    (isTypedClassMethodReturn ? "return " + returnValueVariable : "return");

                instrumented.Remove(
                    statement.Extent.StartOffset,
                    statement.Extent.EndOffset - statement.Extent.StartOffset);
                instrumented.Insert(statement.Extent.StartOffset, returnWithNativeGuard);
            }

            return instrumented.ToString();
        }

        private static bool IsTypedClassMethodReturn(ReturnStatementAst returnStatement)
        {
            for (var ancestor = returnStatement.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is FunctionMemberAst method)
                {
                    return !method.IsConstructor &&
                        method.ReturnType != null &&
                        !string.Equals(
                            method.ReturnType.TypeName.FullName,
                            "void",
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }

        private static string InstrumentTerminalCommands(
            string scriptContent,
            InstrumentationContext instrumentation)
        {
            var parsedScript = Parser.ParseInput(scriptContent, out _, out _);
            var edits = new List<(int Offset, string Text)>();

            var terminalPipelines = parsedScript
                .FindAll(
                    static node => node is PipelineBaseAst,
                    searchNestedScriptBlocks: true)
                .Cast<PipelineBaseAst>()
                .Where(
                    static pipeline => !HasDataStatementAncestor(pipeline))
                .Where(
                    static pipeline => pipeline.Parent is AssignmentStatementAst ||
                        !HasPipelineAncestor(pipeline))
                .Select(pipeline =>
                {
                    // The return value is ignored; the out list is empty when nothing can be
                    // probed, and then no classification variable is created.
                    TryGetCommandProbes(pipeline, out var commandProbes);
                    return new
                    {
                        Pipeline = pipeline,
                        GuardOffset = GetTerminalGuardOffset(pipeline),
                        CommandProbes = commandProbes!,
                        NativeClassificationVariable = commandProbes!.Count > 0
                            ? instrumentation.CreateNativeClassificationVariable()
                            : null
                    };
                })
                .Where(
                    static item => item.GuardOffset.HasValue)
                .ToArray();

            foreach (var terminalPipeline in terminalPipelines
                .Where(
                    static item => item.NativeClassificationVariable != null))
            {
                // Classification goes before an assignment's start, not just before its pipeline,
                // so it runs before the right-hand side executes.
                edits.Add((GetTerminalStatementStartOffset(terminalPipeline.Pipeline), BuildPreExecutionNativeClassification(
                    terminalPipeline.CommandProbes,
                    instrumentation,
                    terminalPipeline.NativeClassificationVariable!)));
            }

            // Immediate guards only for pipelines with no enclosing loop or switch in the same
            // named block; those inside one are checked after it.
            foreach (var terminalPipeline in terminalPipelines
                .Where(
                    static item => GetOutermostAggregationAncestor(item.Pipeline) == null)
                .Where(
                    static item => item.NativeClassificationVariable != null))
            {
                edits.Add((terminalPipeline.GuardOffset!.Value, Environment.NewLine +
                    BuildNativeFailureGuard(
                        terminalPipeline.NativeClassificationVariable!,
                        instrumentation)));
            }

            foreach (var switchGroup in terminalPipelines
                .Select(static item => new
                {
                    item.Pipeline,
                    item.GuardOffset,
                    item.NativeClassificationVariable,
                    Switch = GetOutermostAggregationAncestor(item.Pipeline) as SwitchStatementAst
                })
                .Where(static item => item.Switch != null)
                .GroupBy(static item => item.Switch!))
            {
                // Pipelines in a finally block preserve an earlier failure instead of replacing it
                // with their own outcome.
                var cases = switchGroup
                    .Select(static item => (
                        item.GuardOffset!.Value,
                        item.NativeClassificationVariable,
                        PreserveOnNonNative: HasFinallyBlockAncestor(item.Pipeline)))
                    .ToArray();
                if (cases.Length == 0)
                {
                    continue;
                }

                // One set of status variables per outermost switch, reset at the switch start and
                // at the start of each nested loop body so only the last executed capture counts.
                var switchState = instrumentation.CreateControlFlowStatusVariables();
                edits.Add((
                    switchGroup.Key.Extent.StartOffset,
                    BuildTerminalControlFlowStart(switchState)));
                foreach (var loopStart in GetNestedLoopBodyStartOffsets(switchGroup.Key))
                {
                    edits.Add((
                        loopStart,
                        Environment.NewLine + BuildTerminalControlFlowStart(switchState)));
                }

                foreach (var guardCase in cases)
                {
                    edits.Add((
                        guardCase.Value,
                        Environment.NewLine + BuildTerminalControlFlowStatusCapture(
                            guardCase.NativeClassificationVariable,
                            switchState,
                            guardCase.PreserveOnNonNative)));
                }
                // The guard after the switch exits only if a terminal pipeline ran and recorded a
                // native failure.
                edits.Add((
                    switchGroup.Key.Extent.EndOffset,
                    Environment.NewLine + BuildTerminalControlFlowFailureGuard(
                        switchState,
                        instrumentation)));
                // Returns that leave the switch from the same named block get the same guard in
                // front, so the failure is enforced even when control leaves early.
                foreach (var returnStart in GetEscapingReturnOffsets(switchGroup.Key))
                {
                    edits.Add((
                        returnStart,
                        BuildTerminalControlFlowFailureGuard(switchState, instrumentation)));
                }
            }

            foreach (var loopGroup in terminalPipelines
                .Select(static item => new
                {
                    item.Pipeline,
                    item.GuardOffset,
                    item.NativeClassificationVariable,
                    Loop = GetOutermostAggregationAncestor(item.Pipeline) as LoopStatementAst
                })
                .Where(static item => item.Loop != null)
                .GroupBy(static item => item.Loop!))
            {
                // Non-native pipelines are kept only when a switch lies between them and the loop;
                // their capture records a non-native status and so clears a failure recorded
                // earlier in the same iteration.
                var cases = loopGroup
                    .Where(item =>
                        item.NativeClassificationVariable != null ||
                        HasSwitchAncestorBefore(item.Pipeline, loopGroup.Key))
                    .Select(static item => (
                        item.GuardOffset!.Value,
                        SignificanceVariable: item.NativeClassificationVariable,
                        PreserveOnNonNative: HasFinallyBlockAncestor(item.Pipeline)))
                    .ToArray();
                if (cases.Length == 0)
                {
                    continue;
                }

                // One set of loop variables per outermost loop; the iteration counter is bumped at
                // the start of every body execution.
                var loopState = instrumentation.CreateLoopStatusVariables();
                edits.Add((
                    GetLoopBodyStartOffset(loopGroup.Key),
                    Environment.NewLine + BuildTerminalLoopIterationStart(loopState)));
                foreach (var guardCase in cases)
                {
                    edits.Add((
                        guardCase.Value,
                        Environment.NewLine + BuildTerminalLoopStatusCapture(
                            guardCase.SignificanceVariable,
                            loopState,
                            guardCase.PreserveOnNonNative)));
                }
                // For example, in three iterations where the native command fails in iteration 2
                // and is skipped in iteration 3, the captured iteration is 2 and the current one
                // is 3, so the guard after the loop does not exit.
                edits.Add((
                    loopGroup.Key.Extent.EndOffset,
                    Environment.NewLine + BuildTerminalLoopFailureGuard(
                        loopState,
                        instrumentation)));
                foreach (var returnStart in GetEscapingReturnOffsets(loopGroup.Key))
                {
                    edits.Add((
                        returnStart,
                        BuildTerminalLoopFailureGuard(loopState, instrumentation)));
                }
            }

            if (edits.Count == 0)
            {
                return scriptContent;
            }

            var instrumented = new StringBuilder(scriptContent);

            // Insert only between existing statements; this records command status
            // without changing newline or semicolon separators.
            foreach (var edit in edits.OrderByDescending(static item => item.Offset))
            {
                instrumented.Insert(edit.Offset, edit.Text);
            }

            return instrumented.ToString();
        }

        private static IReadOnlyList<int> GetNestedLoopBodyStartOffsets(
            SwitchStatementAst switchStatement)
        {
            var containingBlock = GetContainingNamedBlock(switchStatement);
            return switchStatement
                .FindAll(
                    static node => node is LoopStatementAst,
                    searchNestedScriptBlocks: true)
                .Cast<LoopStatementAst>()
                .Where(loop => GetContainingNamedBlock(loop) == containingBlock)
                .Select(GetLoopBodyStartOffset)
                .ToArray();
        }

        private static bool HasSwitchAncestorBefore(Ast node, Ast boundary)
        {
            for (var ancestor = node.Parent; ancestor != null && ancestor != boundary; ancestor = ancestor.Parent)
            {
                if (ancestor is SwitchStatementAst)
                {
                    return true;
                }

                if (ancestor is NamedBlockAst)
                {
                    break;
                }
            }

            return false;
        }

        private static IReadOnlyList<int> GetEscapingReturnOffsets(
            StatementAst controlFlowStatement)
        {
            var containingBlock = GetContainingNamedBlock(controlFlowStatement);
            return controlFlowStatement
                .FindAll(
                    static node => node is ReturnStatementAst,
                    searchNestedScriptBlocks: true)
                .Cast<ReturnStatementAst>()
                .Where(returnStatement =>
                    GetContainingNamedBlock(returnStatement) == containingBlock)
                .Select(static returnStatement => returnStatement.Extent.StartOffset)
                .ToArray();
        }

        private static NamedBlockAst? GetContainingNamedBlock(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is NamedBlockAst namedBlock)
                {
                    return namedBlock;
                }
            }

            return null;
        }

        private static StatementAst? GetOutermostAggregationAncestor(Ast node)
        {
            StatementAst? result = null;
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is LoopStatementAst or SwitchStatementAst)
                {
                    // Keep scanning upward: an inner loop or switch can be nested
                    // inside the branch of an enclosing control-flow construct.
                    result = (StatementAst)ancestor;
                }

                if (ancestor is NamedBlockAst)
                {
                    break;
                }
            }

            return result;
        }

        private static bool HasFinallyBlockAncestor(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is StatementBlockAst block &&
                    ancestor.Parent is TryStatementAst tryStatement &&
                    tryStatement.Finally == block)
                {
                    return true;
                }

                if (ancestor is NamedBlockAst)
                {
                    return false;
                }
            }

            return false;
        }

        private static int GetLoopBodyStartOffset(LoopStatementAst loop)
        {
            Parser.ParseInput(loop.Body.Extent.Text, out var tokens, out _);
            var openBrace = tokens.FirstOrDefault(token =>
                token.Kind == TokenKind.LCurly);
            if (openBrace == null)
            {
                throw new InvalidDataException("PowerShell returned an invalid loop body.");
            }

            return loop.Body.Extent.StartOffset + openBrace.Extent.EndOffset;
        }

        private static bool HasPipelineAncestor(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is PipelineBaseAst)
                {
                    return true;
                }

                if (ancestor is StatementBlockAst or NamedBlockAst)
                {
                    return false;
                }
            }

            return false;
        }

        private static bool HasDataStatementAncestor(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is DataStatementAst)
                {
                    return true;
                }

                if (ancestor is NamedBlockAst)
                {
                    return false;
                }
            }

            return false;
        }

        private static int? GetTerminalGuardOffset(PipelineBaseAst pipeline)
        {
            if (pipeline.Parent is StatementBlockAst or NamedBlockAst)
            {
                return IsStatementOnTerminalPath(pipeline)
                    ? pipeline.Extent.EndOffset
                    : null;
            }

            if (pipeline.Parent is AssignmentStatementAst assignment &&
                assignment.Parent is StatementBlockAst or NamedBlockAst)
            {
                return IsStatementOnTerminalPath(assignment)
                    ? assignment.Extent.EndOffset
                    : null;
            }

            return null;
        }

        private static int GetTerminalStatementStartOffset(PipelineBaseAst pipeline)
        {
            return pipeline.Parent is AssignmentStatementAst assignment
                ? assignment.Extent.StartOffset
                : pipeline.Extent.StartOffset;
        }

        private static bool IsStatementOnTerminalPath(StatementAst candidate)
        {
            Ast current = candidate;
            StatementAst? reachedStatement = null;
            for (var ancestor = candidate.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (current is StatementAst reachedDirectStatement)
                {
                    var statements = ancestor switch
                    {
                        StatementBlockAst block => block.Statements,
                        NamedBlockAst block => block.Statements,
                        _ => null
                    };
                    if (statements != null)
                    {
                        if (reachedStatement == null ||
                            ReferenceEquals(reachedDirectStatement, reachedStatement))
                        {
                            reachedStatement = null;
                            if (!IsLastStatement(statements, reachedDirectStatement))
                            {
                                if (TryGetTrailingControlFlowTarget(
                                    statements,
                                    reachedDirectStatement,
                                    out var target))
                                {
                                    reachedStatement = target;
                                }
                                else if (!IsImmediatelyBeforeReturn(
                                    statements,
                                    reachedDirectStatement))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                if (ancestor is NamedBlockAst)
                {
                    return true;
                }

                current = ancestor;
            }

            return false;
        }

        private static bool IsLastStatement(
            IReadOnlyList<StatementAst> statements,
            StatementAst candidate)
        {
            return statements.Count > 0 &&
                ReferenceEquals(statements[^1], candidate);
        }

        private static bool IsImmediatelyBeforeReturn(
            IReadOnlyList<StatementAst> statements,
            StatementAst candidate)
        {
            return statements.Count > 1 &&
                ReferenceEquals(statements[^2], candidate) &&
                statements[^1] is ReturnStatementAst;
        }

        private static bool TryGetTrailingControlFlowTarget(
            IReadOnlyList<StatementAst> statements,
            StatementAst candidate,
            out StatementAst? target)
        {
            target = null;
            var trailing = statements.Count > 0 ? statements[^1] : null;
            if (statements.Count <= 1 ||
                !ReferenceEquals(statements[^2], candidate) ||
                trailing is not (BreakStatementAst or ContinueStatementAst))
            {
                return false;
            }

            // A terminal switch case must still execute when its guarded native
            // command ends with break or continue. Bind to the exact labeled
            // loop or switch that PowerShell will select; a non-matching
            // labeled control-flow target still needs its native failure.
            var label = trailing switch
            {
                BreakStatementAst breakStatement => breakStatement.Label?.Extent.Text,
                ContinueStatementAst continueStatement => continueStatement.Label?.Extent.Text,
                _ => null
            };
            for (var ancestor = trailing.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                var ancestorLabel = ancestor switch
                {
                    LoopStatementAst loop => loop.Label,
                    SwitchStatementAst switchStatement => switchStatement.Label,
                    _ => null
                };
                if (ancestor is LoopStatementAst or SwitchStatementAst &&
                    (string.IsNullOrWhiteSpace(label) ||
                        string.Equals(ancestorLabel, label, StringComparison.OrdinalIgnoreCase)))
                {
                    target = (StatementAst)ancestor;
                    return true;
                }

                if (ancestor is NamedBlockAst)
                {
                    break;
                }
            }

            return false;
        }

        private static bool HasInstrumentedReturnAncestor(Ast node)
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is ReturnStatementAst returnStatement &&
                    TryGetCommandProbes(returnStatement.Pipeline, out _))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetPrecedingCommandProbes(
            ReturnStatementAst returnStatement,
            out IReadOnlyList<string>? commandProbes)
        {
            commandProbes = Array.Empty<string>();
            IReadOnlyList<StatementAst>? statements = returnStatement.Parent switch
            {
                StatementBlockAst block => block.Statements,
                NamedBlockAst block => block.Statements,
                _ => null
            };
            if (statements == null)
            {
                return false;
            }

            for (var index = 1; index < statements.Count; index++)
            {
                if (ReferenceEquals(statements[index], returnStatement))
                {
                    return statements[index - 1] is PipelineBaseAst previous &&
                        TryGetCommandProbes(previous, out commandProbes);
                }
            }

            return false;
        }

        private static bool TryGetCommandProbes(PipelineBaseAst pipeline, out IReadOnlyList<string>? commandProbes)
        {
            commandProbes = Array.Empty<string>();
            if (pipeline is not PipelineAst concretePipeline)
            {
                return false;
            }

            var result = new List<string>();
            foreach (var element in concretePipeline.PipelineElements)
            {
                if (element is CommandAst command &&
                    TryGetCommandProbe(command, out var commandProbe))
                {
                    result.Add(commandProbe);
                    continue;
                }

                if (element is CommandExpressionAst
                    {
                        Expression: ParenExpressionAst parenthesized
                    } &&
                    TryGetCommandProbes(parenthesized.Pipeline, out var nestedProbes))
                {
                    result.AddRange(nestedProbes!);
                }
            }

            commandProbes = result;
            return result.Count > 0;
        }

        private static bool TryGetCommandProbe(CommandAst commandAst, out string commandProbe)
        {
            var commandName = commandAst.GetCommandName();
            if (!string.IsNullOrWhiteSpace(commandName))
            {
                commandProbe = "'" + commandName.Replace("'", "''", StringComparison.Ordinal) + "'";
                return true;
            }

            if (commandAst.CommandElements.Count > 0 &&
                commandAst.CommandElements[0] is ExpressionAst expression &&
                expression is StringConstantExpressionAst or
                    ExpandableStringExpressionAst or
                    VariableExpressionAst)
            {
                commandProbe = "(" + expression.Extent.Text + ")";
                return true;
            }

            commandProbe = string.Empty;
            return false;
        }

        private static string BuildNativeFailureGuard(
            IReadOnlyList<string> commandProbes,
            InstrumentationContext instrumentation)
        {
            var state = new NativeStatusVariables(
                instrumentation.NativeVariable,
                instrumentation.SuccessVariable,
                instrumentation.ExitCodeVariable);
            var builder = new StringBuilder();
            builder.Append(BuildNativeStatusCapture(commandProbes, instrumentation, state));
            builder.Append(BuildCapturedFailureGuard(state));
            return builder.ToString();
        }

        private static string BuildNativeFailureGuard(
            string nativeClassificationVariable,
            InstrumentationContext instrumentation)
        {
            var variableSuffix = nativeClassificationVariable.TrimStart('$');
            var state = new NativeStatusVariables(
                nativeClassificationVariable,
                "$__winOneShotPreSucceeded_" + variableSuffix,
                "$__winOneShotPreExitCode_" + variableSuffix);
            var builder = new StringBuilder();
            builder.Append(BuildNativeStatusCapture(nativeClassificationVariable, state));
            builder.Append(BuildCapturedFailureGuard(state));
            return builder.ToString();
        }

        private static string BuildPreExecutionNativeClassification(
            IReadOnlyList<string> commandProbes,
            InstrumentationContext instrumentation,
            string nativeClassificationVariable)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{instrumentation.SuccessVariable} = $?");
            builder.Append(BuildNativeCommandResolution(
                commandProbes,
                instrumentation,
                nativeClassificationVariable));
            builder.Append(BuildStatusRestoration(instrumentation.SuccessVariable));
            return builder.ToString();
        }

        private sealed record NativeStatusVariables(
            string WasNative,
            string Succeeded,
            string ExitCode);

        private sealed record LoopStatusVariables(
            NativeStatusVariables NativeStatus,
            NativeStatusVariables FinallyNativeStatus,
            string IncomingSuccess,
            string CurrentIterationName,
            string CurrentIteration,
            string CapturedIteration,
            string ExecutedName,
            string Executed);

        private sealed record ControlFlowStatusVariables(
            NativeStatusVariables NativeStatus,
            NativeStatusVariables FinallyNativeStatus,
            string IncomingSuccess,
            string ExecutedName,
            string Executed);

        private sealed class InstrumentationContext(string suffix)
        {
            private int commandVariableIndex;
            private int loopStatusVariableIndex;
            private int controlFlowStatusVariableIndex;
            private int nativeClassificationVariableIndex;
            private int returnValueVariableIndex;

            public string ExitCodeVariable { get; } = "$__winOneShotExitCode" + suffix;
            public string SuccessVariable { get; } = "$__winOneShotSucceeded" + suffix;
            public string CommandVariable { get; } = "$__winOneShotCommand" + suffix;
            public string AliasDepthVariable { get; } = "$__winOneShotAliasDepth" + suffix;
            public string NativeVariable { get; } = "$__winOneShotNative" + suffix;

            public string CreateCommandVariable()
            {
                return "$__winOneShotCommandName" + suffix + commandVariableIndex++;
            }

            public string CreateNativeClassificationVariable()
            {
                return "$__winOneShotPreNative" + suffix + nativeClassificationVariableIndex++;
            }

            public string CreateReturnValueVariable()
            {
                return "$__winOneShotReturnValue" + suffix + returnValueVariableIndex++;
            }

            public LoopStatusVariables CreateLoopStatusVariables()
            {
                // The plain names without $ are read through Get-Variable -ErrorAction Ignore, so
                // an unset variable yields null instead of an error under strict mode.
                var loopSuffix = suffix + "_" + loopStatusVariableIndex++;
                var currentIterationName = "__winOneShotLoopIteration" + loopSuffix;
                var executedName = "__winOneShotLoopExecuted" + loopSuffix;
                return new LoopStatusVariables(
                    new NativeStatusVariables(
                        "$__winOneShotLoopNative" + loopSuffix,
                        "$__winOneShotLoopSucceeded" + loopSuffix,
                        "$__winOneShotLoopExitCode" + loopSuffix),
                    new NativeStatusVariables(
                        "$__winOneShotLoopFinallyNative" + loopSuffix,
                        "$__winOneShotLoopFinallySucceeded" + loopSuffix,
                        "$__winOneShotLoopFinallyExitCode" + loopSuffix),
                    "$__winOneShotLoopIncomingSuccess" + loopSuffix,
                    currentIterationName,
                    "$" + currentIterationName,
                    "$__winOneShotLoopCapturedIteration" + loopSuffix,
                    executedName,
                    "$" + executedName);
            }

            public ControlFlowStatusVariables CreateControlFlowStatusVariables()
            {
                var controlFlowSuffix = suffix + "_" + controlFlowStatusVariableIndex++;
                var executedName = "__winOneShotControlFlowExecuted" + controlFlowSuffix;
                return new ControlFlowStatusVariables(
                    new NativeStatusVariables(
                        "$__winOneShotControlFlowNative" + controlFlowSuffix,
                        "$__winOneShotControlFlowSucceeded" + controlFlowSuffix,
                        "$__winOneShotControlFlowExitCode" + controlFlowSuffix),
                    new NativeStatusVariables(
                        "$__winOneShotControlFlowFinallyNative" + controlFlowSuffix,
                        "$__winOneShotControlFlowFinallySucceeded" + controlFlowSuffix,
                        "$__winOneShotControlFlowFinallyExitCode" + controlFlowSuffix),
                    "$__winOneShotControlFlowIncomingSuccess" + controlFlowSuffix,
                    executedName,
                    "$" + executedName);
            }
        }

        private static string BuildTerminalLoopIterationStart(
            LoopStatusVariables loopState)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{loopState.IncomingSuccess} = $?");
            builder.AppendLine(
                $"{loopState.CurrentIteration} = 1 + " +
                $"(Microsoft.PowerShell.Utility\\Get-Variable -Name " +
                $"'{loopState.CurrentIterationName}' " +
                $"-ValueOnly -ErrorAction Ignore)");
            builder.Append(BuildStatusRestoration(loopState.IncomingSuccess));
            return builder.ToString();
        }

        private static string BuildTerminalLoopStatusCapture(
            string? nativeClassificationVariable,
            LoopStatusVariables loopState,
            bool preserveOnNonNative)
        {
            var capturedStatus = loopState.NativeStatus;
            var targetStatus = preserveOnNonNative
                ? new NativeStatusVariables(
                    loopState.FinallyNativeStatus.WasNative,
                    loopState.FinallyNativeStatus.Succeeded,
                    loopState.FinallyNativeStatus.ExitCode)
                : capturedStatus;
            var builder = new StringBuilder();
            builder.Append(BuildNativeStatusCapture(nativeClassificationVariable, targetStatus));
            if (preserveOnNonNative)
            {
                // True when a native failure was already recorded during the current iteration.
                var capturedForIteration =
                    $"($true -eq (Microsoft.PowerShell.Utility\\Get-Variable " +
                    $"-Name '{loopState.ExecutedName}' -ValueOnly -ErrorAction Ignore) -and " +
                    $"{loopState.CapturedIteration} -eq {loopState.CurrentIteration} -and " +
                    $"{BuildNativeFailureCondition(capturedStatus)})";
                builder.AppendLine(
                    $"if ((-not {capturedForIteration}) -or " +
                    $"{BuildNativeFailureCondition(targetStatus)}) {{");
                builder.AppendLine($"{capturedStatus.WasNative} = {targetStatus.WasNative}");
                builder.AppendLine($"{capturedStatus.Succeeded} = {targetStatus.Succeeded}");
                builder.AppendLine($"{capturedStatus.ExitCode} = {targetStatus.ExitCode}");
            }

            builder.AppendLine($"{loopState.CapturedIteration} = {loopState.CurrentIteration}");
            builder.AppendLine($"{loopState.Executed} = $true");
            if (preserveOnNonNative)
            {
                builder.AppendLine("}");
            }

            builder.Append(BuildStatusRestoration(targetStatus.Succeeded));
            return builder.ToString();
        }

        private static string BuildTerminalLoopFailureGuard(
            LoopStatusVariables loopState,
            InstrumentationContext instrumentation)
        {
            var builder = new StringBuilder();
            builder.AppendLine(
                "if ($true -eq (Microsoft.PowerShell.Utility\\Get-Variable " +
                $"-Name '{loopState.ExecutedName}' " +
                $"-ValueOnly -ErrorAction Ignore) -and " +
                $"{loopState.CapturedIteration} -eq {loopState.CurrentIteration}) {{");
            builder.Append(BuildCapturedFailureGuard(loopState.NativeStatus));
            builder.AppendLine("}");
            return builder.ToString();
        }

        private static string BuildTerminalControlFlowStart(
            ControlFlowStatusVariables controlFlowState)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{controlFlowState.IncomingSuccess} = $?");
            builder.AppendLine($"{controlFlowState.Executed} = $false");
            builder.Append(BuildStatusRestoration(controlFlowState.IncomingSuccess));
            return builder.ToString();
        }

        private static string BuildTerminalControlFlowStatusCapture(
            string? nativeClassificationVariable,
            ControlFlowStatusVariables controlFlowState,
            bool preserveOnNonNative)
        {
            var capturedStatus = controlFlowState.NativeStatus;
            var targetStatus = preserveOnNonNative
                ? new NativeStatusVariables(
                    controlFlowState.FinallyNativeStatus.WasNative,
                    controlFlowState.FinallyNativeStatus.Succeeded,
                    controlFlowState.FinallyNativeStatus.ExitCode)
                : capturedStatus;
            var builder = new StringBuilder();
            builder.Append(BuildNativeStatusCapture(nativeClassificationVariable, targetStatus));
            if (preserveOnNonNative)
            {
                var capturedForExit =
                    $"($true -eq (Microsoft.PowerShell.Utility\\Get-Variable " +
                    $"-Name '{controlFlowState.ExecutedName}' -ValueOnly -ErrorAction Ignore) -and " +
                    $"{BuildNativeFailureCondition(capturedStatus)})";
                builder.AppendLine(
                    $"if ((-not {capturedForExit}) -or " +
                    $"{BuildNativeFailureCondition(targetStatus)}) {{");
                builder.AppendLine($"{capturedStatus.WasNative} = {targetStatus.WasNative}");
                builder.AppendLine($"{capturedStatus.Succeeded} = {targetStatus.Succeeded}");
                builder.AppendLine($"{capturedStatus.ExitCode} = {targetStatus.ExitCode}");
            }

            builder.AppendLine($"{controlFlowState.Executed} = $true");
            if (preserveOnNonNative)
            {
                builder.AppendLine("}");
            }

            builder.Append(BuildStatusRestoration(targetStatus.Succeeded));
            return builder.ToString();
        }

        private static string BuildTerminalControlFlowFailureGuard(
            ControlFlowStatusVariables controlFlowState,
            InstrumentationContext instrumentation)
        {
            var builder = new StringBuilder();
            builder.AppendLine(
                "if ($true -eq (Microsoft.PowerShell.Utility\\Get-Variable " +
                $"-Name '{controlFlowState.ExecutedName}' " +
                "-ValueOnly -ErrorAction Ignore)) {");
            builder.Append(BuildCapturedFailureGuard(controlFlowState.NativeStatus));
            builder.AppendLine("}");
            return builder.ToString();
        }

        private static string BuildStatusRestoration(string succeededVariable)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"if ({succeededVariable}) {{ $null = $null }} else {{");
            builder.AppendLine(
                "Microsoft.PowerShell.Utility\\Write-Error -Message " +
                "'WinOneShot native status restoration' -ErrorAction Ignore");
            builder.AppendLine("}");
            return builder.ToString();
        }

        private static string BuildNativeStatusCapture(
            string? nativeClassificationVariable,
            NativeStatusVariables state)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{state.Succeeded} = $?");
            builder.AppendLine(
                $"{state.ExitCode} = " +
                "(Microsoft.PowerShell.Utility\\Get-Variable -Name LASTEXITCODE " +
                "-ValueOnly -ErrorAction Ignore)");
            builder.AppendLine($"{state.WasNative} = {nativeClassificationVariable ?? "$false"}");
            return builder.ToString();
        }

        private static string BuildNativeStatusCapture(
            IReadOnlyList<string> commandProbes,
            InstrumentationContext instrumentation,
            NativeStatusVariables state)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{state.Succeeded} = $?");
            builder.AppendLine(
                $"{state.ExitCode} = " +
                "(Microsoft.PowerShell.Utility\\Get-Variable -Name LASTEXITCODE " +
                "-ValueOnly -ErrorAction Ignore)");
            builder.Append(BuildNativeCommandResolution(
                commandProbes,
                instrumentation,
                state.WasNative));
            return builder.ToString();
        }

        private static string BuildNativeCommandResolution(
            IReadOnlyList<string> commandProbes,
            InstrumentationContext instrumentation,
            string wasNativeVariable)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{wasNativeVariable} = $false");
            foreach (var commandProbe in commandProbes)
            {
                builder.AppendLine(
                    $"{instrumentation.CommandVariable} = " +
                    "@(Microsoft.PowerShell.Core\\Get-Command -Name " +
                    commandProbe + " -ErrorAction SilentlyContinue)[0]");
                builder.AppendLine(
                    $"foreach ({instrumentation.AliasDepthVariable} in 1..32) {{");
                builder.AppendLine(
                    $"if ($null -eq {instrumentation.CommandVariable} -or " +
                    $"{instrumentation.CommandVariable}.CommandType -ne 'Alias') {{ break }}");
                builder.AppendLine(
                    $"{instrumentation.CommandVariable} = " +
                    $"{instrumentation.CommandVariable}.ResolvedCommand");
                builder.AppendLine("}");
                builder.AppendLine(
                    $"if ($null -ne {instrumentation.CommandVariable} -and " +
                    $"({instrumentation.CommandVariable}.CommandType -eq 'Application')) " +
                    $"{{ {wasNativeVariable} = $true }}");
            }

            return builder.ToString();
        }

        private static string BuildCapturedFailureGuard(NativeStatusVariables state)
        {
            return
                $"if ({BuildNativeFailureCondition(state)}) {{ " +
                $"if ($null -ne {state.ExitCode} -and {state.ExitCode} -ne 0) " +
                $"{{ exit {state.ExitCode} }}; exit 1 }}{Environment.NewLine}";
        }

        private static string BuildNativeFailureCondition(NativeStatusVariables state)
        {
            return
                $"((-not {state.Succeeded} -or " +
                $"($null -ne {state.ExitCode} -and {state.ExitCode} -ne 0)) -and " +
                $"{state.WasNative})";
        }

        private static int GetTopLevelDeclarationEnd(ScriptBlockAst ast)
        {
            var declarationEnd = 0;
            foreach (var usingStatement in ast.UsingStatements)
            {
                declarationEnd = Math.Max(declarationEnd, usingStatement.Extent.EndOffset);
            }

            if (ast.ParamBlock != null)
            {
                declarationEnd = Math.Max(declarationEnd, ast.ParamBlock.Extent.EndOffset);
            }

            return declarationEnd;
        }

        private static List<NamedBlockAst> GetNamedBlocks(ScriptBlockAst ast)
        {
            var blocks = new List<NamedBlockAst>();
            AddNamedBlock(ast.DynamicParamBlock, blocks);
            AddNamedBlock(ast.BeginBlock, blocks);
            AddNamedBlock(ast.ProcessBlock, blocks);
            AddNamedBlock(ast.EndBlock, blocks);
            AddNamedBlock(ast.CleanBlock, blocks);
            return blocks;
        }

        private static void AddNamedBlock(NamedBlockAst? block, List<NamedBlockAst> blocks)
        {
            if (block != null && !block.Unnamed)
            {
                blocks.Add(block);
            }
        }

        private static (int Start, int End) GetNamedBlockBodyOffsets(NamedBlockAst block)
        {
            Parser.ParseInput(block.Extent.Text, out var tokens, out _);
            var openBrace = tokens.FirstOrDefault(token =>
                token.Kind == TokenKind.LCurly);
            var closeBrace = tokens.LastOrDefault(token =>
                token.Kind == TokenKind.RCurly);
            if (openBrace == null ||
                closeBrace == null ||
                closeBrace.Extent.StartOffset <= openBrace.Extent.StartOffset)
            {
                throw new InvalidDataException("PowerShell returned an invalid named script block.");
            }

            var blockStart = block.Extent.StartOffset;
            return (
                blockStart + openBrace.Extent.EndOffset,
                blockStart + closeBrace.Extent.StartOffset);
        }

        private static string InsertAfterTopLevelDeclarations(
            string scriptContent,
            string injectedContent)
        {
            var parsedScript = Parser.ParseInput(
                scriptContent,
                out _,
                out _);
            var namedBlocks = GetNamedBlocks(parsedScript);
            if (namedBlocks.Count > 0)
            {
                // Advanced scripts expose executable work through named blocks.
                // Insert at the start of the block that uses the compatibility function.
                var anchorBlock = namedBlocks.FirstOrDefault(block =>
                    block.Extent.Text.Contains(
                        "Invoke-WinUtilExplorerUpdate",
                        StringComparison.OrdinalIgnoreCase)) ?? namedBlocks[0];
                var bodyOffsets = GetNamedBlockBodyOffsets(anchorBlock);
                var bodyStart = bodyOffsets.Start;
                return new StringBuilder(scriptContent)
                    .Insert(bodyStart, Environment.NewLine + injectedContent + Environment.NewLine)
                    .ToString();
            }

            var insertionPoint = GetTopLevelDeclarationEnd(parsedScript);
            var result = new StringBuilder(scriptContent.Length + injectedContent.Length + 2);
            result.Append(scriptContent.AsSpan(0, insertionPoint));
            if (insertionPoint > 0 && scriptContent[insertionPoint - 1] != '\n')
            {
                result.AppendLine();
            }

            result.AppendLine(injectedContent);
            result.Append(scriptContent.AsSpan(insertionPoint));
            return result.ToString();
        }

        internal static bool TryEncodeScript(string scriptContent, out string encodedCommand)
        {
            encodedCommand = Convert.ToBase64String(
                Encoding.Unicode.GetBytes(BuildInstrumentedScript(scriptContent)));
            var powerShellArguments = BuildArguments(encodedCommand);
            var commandArguments = BuildUtf8CommandArguments(powerShellArguments);
            return CmdExecutable.Length + 1 + commandArguments.Length <= MaxCommandLineLength;
        }

        private static string BuildArguments(string encodedCommand)
        {
            return "-NoProfile -InputFormat Text -OutputFormat Text -EncodedCommand " + encodedCommand;
        }

        private static string BuildUtf8CommandArguments(string powerShellArguments)
        {
            return $"/d /s /c \"\"{ChcpExecutable}\" 65001>nul & " +
                $"\"{PowerShellExecutable}\" {powerShellArguments}\"";
        }

        internal static string RemoveClixmlNonErrorNoise(string standardError)
        {
            if (string.IsNullOrWhiteSpace(standardError) ||
                (!standardError.Contains(ClixmlHeader, StringComparison.Ordinal) &&
                 !standardError.Contains("<Objs", StringComparison.Ordinal)))
            {
                return standardError;
            }

            var filtered = new StringBuilder();
            foreach (var line in standardError.Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
            {
                if (!IsClixmlNonErrorLine(line))
                {
                    filtered.AppendLine(line);
                }
            }

            return filtered.ToString();
        }

        private static bool IsClixmlNonErrorLine(string line)
        {
            var trimmedLine = line.Trim();
            if (string.Equals(trimmedLine, ClixmlHeader, StringComparison.Ordinal))
            {
                return true;
            }

            if (!trimmedLine.StartsWith("<Objs", StringComparison.Ordinal) ||
                !trimmedLine.EndsWith("</Objs>", StringComparison.Ordinal))
            {
                return false;
            }

            var records = ClixmlStreamRecordPattern.Matches(trimmedLine);
            return records.Count > 0 &&
                records.All(record =>
                {
                    var stream = record.Groups["stream"].Value;
                    return string.Equals(stream, "progress", StringComparison.Ordinal) ||
                        string.Equals(stream, "information", StringComparison.Ordinal);
                });
        }

        private static bool IsOneDriveRemovalScript(string scriptContent)
        {
            return scriptContent.Contains("OneDriveSetup.exe", StringComparison.OrdinalIgnoreCase) &&
                scriptContent.Contains("Administrators:(D,DC)", StringComparison.OrdinalIgnoreCase) &&
                scriptContent.Contains("FileCoAuth", StringComparison.OrdinalIgnoreCase);
        }

        private static string AddSilentErrorActionIfMissing(string scriptContent, string cleanupCommand)
        {
            var searchIndex = 0;
            while (true)
            {
                var commandIndex = scriptContent.IndexOf(
                    cleanupCommand,
                    searchIndex,
                    StringComparison.OrdinalIgnoreCase);
                if (commandIndex < 0)
                {
                    return scriptContent;
                }

                var lineEnd = scriptContent.IndexOfAny(['\r', '\n'], commandIndex);
                if (lineEnd < 0)
                {
                    lineEnd = scriptContent.Length;
                }

                var existingArguments = scriptContent[(commandIndex + cleanupCommand.Length)..lineEnd];
                var hasErrorAction = Regex.IsMatch(
                    existingArguments,
                    @"(?:^|\s)-(?:ErrorAction|EA)(?::|\s|$)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!hasErrorAction)
                {
                    const string errorActionArgument = " -ErrorAction SilentlyContinue";
                    scriptContent = scriptContent.Insert(
                        commandIndex + cleanupCommand.Length,
                        errorActionArgument);
                    lineEnd += errorActionArgument.Length;
                }

                searchIndex = lineEnd;
            }
        }

        private static async Task ObserveBackgroundScriptAsync(
            Process process,
            Task standardInputTask,
            Task<string> outputTask,
            Task<string> errorTask,
            Action<string> log)
        {
            try
            {
                await standardInputTask;
                await process.WaitForExitAsync();

                var output = await outputTask;
                var error = RemoveClixmlNonErrorNoise(await errorTask);
                LogLines(output, log, isError: false);
                LogLines(error, log, isError: true);

                if (process.ExitCode == 0 && string.IsNullOrWhiteSpace(error))
                {
                    log("Background script completed successfully.");
                }
                else
                {
                    log($"Background script failed (exit code: {process.ExitCode}).");
                }
            }
            catch (Exception ex)
            {
                log("Failed while monitoring background PowerShell script: " + ex.Message);
            }
            finally
            {
                process.Dispose();
            }
        }

        private static void LogLines(string text, Action<string> log, bool isError)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            foreach (var line in text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    log(isError ? "[Error] " + line : line);
                }
            }
        }

        internal sealed record PowerShellInvocation(
            ProcessStartInfo StartInfo,
            string? StandardInput)
        {
            public bool UsesStandardInput => StandardInput != null;
        }
    }
}
