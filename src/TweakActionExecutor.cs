/*
 * Runs tweak actions that are one-off side effects rather than reversible state, choosing the path
 * by action name in ExecuteWithResultAsync. The OOSU action downloads an executable into a shared
 * tools folder, checks its Authenticode publisher and launches it. Power-plan actions are handed
 * to UltimatePerformanceManager on a worker thread. Callers get progress through two optional
 * callbacks: one takes a stage, localized text and a percent, the other takes a raw download
 * percentage. The download path takes an in-process semaphore and then an exclusive lock file, so
 * concurrent calls in this process and in other instances run one at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;

namespace WinOneShot
{
    /// <summary>
    /// Result of a recognized custom tweak action. Failure may include a concise user-safe
    /// reason while keeping the detailed diagnostic in the log callback.
    /// </summary>
    internal sealed record TweakActionExecutionResult(
        bool Succeeded,
        string? UserMessage = null,
        bool IsUnsupported = false);

    /// <summary>
    /// Executes local custom tweak actions. These are side effects, not undoable Registry,
    /// service, or scheduled-task transitions.
    /// </summary>
    internal static class TweakActionExecutor
    {
        private const string OosuActionName = "WPFOOSUbutton";
        private const string OosuDownloadUrl =
            "https://dl5.oo-software.com/files/ooshutup10/OOSU10.exe";

        /// <summary>
        /// Filesystem lock protecting the shared OOSU executable against WinOneShot
        /// instances in other processes, not merely concurrent callers within this process.
        /// </summary>
        internal const string OosuLockFileName = ".oosu.lock";
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(2) };
        private static readonly SemaphoreSlim OosuLock = new(1, 1);

        /// <summary>
        /// Expected Authenticode publisher of the downloaded OOSU10.exe.
        /// </summary>
        internal const string OosuExpectedPublisher = "O&O Software GmbH";

        /// <summary>
        /// Wrapper that reduces the result to its success flag and passes no status callback or
        /// cancellation token, so the user message and the unsupported flag are dropped.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static async Task<bool> ExecuteAsync(
            string actionName,
            Action<string> log,
            Action<double>? downloadProgress = null)
        {
            var result = await ExecuteWithResultAsync(
                actionName,
                log,
                downloadProgress,
                cancellationToken: default);
            return result.Succeeded;
        }

        [SupportedOSPlatform("windows")]
        public static async Task<TweakActionExecutionResult> ExecuteWithResultAsync(
            string actionName,
            Action<string> log,
            Action<double>? downloadProgress = null,
            Action<TweakOperationStage, string, double?>? status = null,
            CancellationToken cancellationToken = default)
        {
            // The Preparing stage is reported at 0 percent before any work starts. Cancellation is
            // checked only after this, so a canceled call still reports Preparing once before it
            // throws.
            status?.Invoke(
                TweakOperationStage.Preparing,
                Localization.LocalizationService.Get("Tweaks.Action.Preparing"),
                0);
            cancellationToken.ThrowIfCancellationRequested();

            // The comparison is exact and case-sensitive.
            if (string.Equals(actionName, OosuActionName, StringComparison.Ordinal))
            {
                status?.Invoke(
                    TweakOperationStage.Running,
                    Localization.LocalizationService.Get("Tweaks.Action.DownloadingTool"),
                    10);
                // Status stays at 10 percent for the whole download; byte-level progress goes only
                // through downloadProgress.
                var succeeded = await DownloadAndLaunchOosuAsync(
                    log,
                    downloadProgress,
                    cancellationToken);
                status?.Invoke(
                    succeeded ? TweakOperationStage.Completed : TweakOperationStage.Failed,
                    Localization.LocalizationService.Get(
                        succeeded ? "Tweaks.Action.SucceededStatus" : "Tweaks.Action.FailedStatus"),
                    succeeded ? 100 : 0);
                // An OOSU failure carries no user message; the reason is only in the log.
                return new TweakActionExecutionResult(succeeded);
            }

            if (UltimatePerformanceManager.IsSupportedAction(actionName))
            {
                var manager = UltimatePerformanceManager.CreateDefault();
                // Messages are collected on the worker thread and replayed through log after the
                // await, so log is never called from inside Task.Run.
                var messages = new List<string>();
                status?.Invoke(
                    TweakOperationStage.Running,
                    Localization.LocalizationService.Get("Tweaks.Action.PowerPlanUpdating"),
                    35);
                // Passing the token to Task.Run as well means a token that is already canceled
                // stops the work from starting. The resulting OperationCanceledException is not
                // caught here and reaches the caller.
                var result = await Task.Run(
                    () => manager.ExecuteWithResult(
                        actionName,
                        messages.Add,
                        cancellationToken),
                    cancellationToken);
                foreach (var message in messages)
                {
                    log(message);
                }

                // Both device outcomes end as unsupported, with a fixed user message instead of a
                // localized status string.
                if (result is UltimatePerformanceExecutionResult.UnsupportedDevice
                    or UltimatePerformanceExecutionResult.DeviceDetectionUnavailable)
                {
                    var userMessage = result == UltimatePerformanceExecutionResult.UnsupportedDevice
                        ? UltimatePerformanceManager.PortableDeviceMessage
                        : UltimatePerformanceManager.DeviceDetectionUnavailableMessage;
                    status?.Invoke(
                        TweakOperationStage.Failed,
                        userMessage,
                        0);
                    return new TweakActionExecutionResult(
                        false,
                        userMessage,
                        IsUnsupported: true);
                }

                // Verifying is a status stage only; nothing more runs before the result is
                // checked.
                status?.Invoke(
                    TweakOperationStage.Verifying,
                    Localization.LocalizationService.Get("Tweaks.Action.PowerPlanVerifying"),
                    90);
                // Any result other than Succeeded, apart from the two device cases above, is a
                // plain failure with no user message.
                var succeeded = result == UltimatePerformanceExecutionResult.Succeeded;
                status?.Invoke(
                    succeeded ? TweakOperationStage.Completed : TweakOperationStage.Failed,
                    Localization.LocalizationService.Get(
                        succeeded ? "Tweaks.Action.SucceededStatus" : "Tweaks.Action.FailedStatus"),
                    succeeded ? 100 : 0);
                return new TweakActionExecutionResult(succeeded);
            }

            // Names that match neither branch are logged and fail without being marked
            // unsupported.
            log($"[Error] Tweak action '{actionName}' is not supported.");
            status?.Invoke(
                TweakOperationStage.Failed,
                Localization.LocalizationService.Get("Tweaks.Action.Unsupported"),
                0);
            return new TweakActionExecutionResult(false);
        }

        [SupportedOSPlatform("windows")]
        private static async Task<bool> DownloadAndLaunchOosuAsync(
            Action<string> log,
            Action<double>? downloadProgress,
            CancellationToken cancellationToken)
        {
            // The wait is outside the try, so a canceled wait does not reach the finally and
            // release a slot it never took.
            await OosuLock.WaitAsync(cancellationToken);
            try
            {
                var toolsDirectory = GetOosuToolsDirectory();
                // The directory must exist before the lock file can be created in it.
                Directory.CreateDirectory(toolsDirectory);
                // Disposing this stream at the end of the try deletes the lock file, and that
                // happens before the semaphore is released in the finally.
                await using var interprocessLock = await AcquireOosuInterprocessLockAsync(
                    toolsDirectory,
                    cancellationToken);
                var executablePath = Path.Combine(toolsDirectory, "OOSU10.exe");
                // The body is written to a sibling file and moved into place only after a full
                // copy, so a broken download never replaces the executable.
                var temporaryPath = executablePath + ".download";

                log("Downloading O&O ShutUp10++...");
                try
                {
                    // ResponseHeadersRead lets the body be streamed and makes the content length
                    // available for progress before the body is read.
                    using var response = await HttpClient.GetAsync(
                        OosuDownloadUrl,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);
                    // A non-success status throws, and the general catch below turns that into a
                    // false result.
                    response.EnsureSuccessStatusCode();

                    // Both streams are closed when this block ends, before the Move; the
                    // destination was opened with FileShare.None and would otherwise block the
                    // move.
                    await using (var source = await response.Content.ReadAsStreamAsync())
                    await using (var destination = new FileStream(
                        temporaryPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        useAsync: true))
                    {
                        await CopyDownloadToAsync(
                            source,
                            destination,
                            response.Content.Headers.ContentLength,
                            downloadProgress,
                            cancellationToken);
                    }

                    File.Move(temporaryPath, executablePath, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary path no longer exists, and File.Delete
                    // ignores a missing file; after a failure it removes the partial download.
                    File.Delete(temporaryPath);
                }

                Process? process = null;
                string? signatureFailureMessage;
                // The file stays open for reading with FileShare.Read through verification and
                // launch, so no other handle can open it for writing or delete it between the
                // check and the start.
                using (var verifiedExecutable = new FileStream(
                    executablePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    if (AuthenticodeVerifier.TryVerifyTrustedPublisher(
                        executablePath,
                        OosuExpectedPublisher,
                        out signatureFailureMessage))
                    {
                        // Cancellation is honored after verification but before launch, so a
                        // canceled request never starts the tool.
                        cancellationToken.ThrowIfCancellationRequested();
                        log("Launching O&O ShutUp10++...");
                        cancellationToken.ThrowIfCancellationRequested();
                        // With shell execute, Process.Start can return null when no new process is
                        // created; that case is handled below.
                        process = Process.Start(new ProcessStartInfo
                        {
                            FileName = executablePath,
                            UseShellExecute = true
                        });
                    }
                }

                // The delete runs after the verification handle is closed, because that handle's
                // FileShare.Read would block deletion.
                if (!string.IsNullOrEmpty(signatureFailureMessage))
                {
                    // Never leave an unverified binary where a later run could trust it.
                    File.Delete(executablePath);
                    log($"[Error] O&O ShutUp10++ signature verification failed: {signatureFailureMessage}");
                    return false;
                }

                if (process == null)
                {
                    log("[Error] Windows did not launch O&O ShutUp10++.");
                    return false;
                }

                // Dispose only our handle; the launched app keeps running.
                process.Dispose();
                log("O&O ShutUp10++ launched successfully.");
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter rethrows only cancellations from the caller's token. A
                // TaskCanceledException from the two-minute HttpClient timeout falls through to
                // the general catch and returns false.
                log($"[Canceled] {Localization.LocalizationService.Get("Tweaks.Action.OosuCanceled")}");
                throw;
            }
            catch (Exception ex)
            {
                log($"[Error] O&O ShutUp10++ failed: {ex.Message}");
                return false;
            }
            finally
            {
                OosuLock.Release();
            }
        }

        /// <summary>
        /// Reports percent of totalBytes after each write. With 200,000 bytes and 81,920-byte
        /// reads, the values are 0, 40.96, 81.92, 100, then a final 100. If the length is unknown
        /// or zero, only 0 and 100 are sent. Math.Min caps the value when more bytes arrive than
        /// were declared.
        /// </summary>
        internal static async Task CopyDownloadToAsync(
            Stream source,
            Stream destination,
            long? totalBytes,
            Action<double>? progress,
            CancellationToken cancellationToken = default)
        {
            var buffer = new byte[81920];
            long bytesRead = 0;
            progress?.Invoke(0);
            while (true)
            {
                // A read may return fewer bytes than the buffer holds; only a zero-length read
                // ends the copy.
                var read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                bytesRead += read;
                if (totalBytes is > 0)
                {
                    progress?.Invoke(Math.Min(100, (double)bytesRead / totalBytes.Value * 100d));
                }
            }
            progress?.Invoke(100);
        }

        /// <summary>
        /// Acquires the process-shared O&O lock through an exclusive no-share file handle.
        /// Waiting is bounded so a stuck invocation cannot hang the batch.
        /// </summary>
        private static async Task<FileStream> AcquireOosuInterprocessLockAsync(
            string toolsDirectory,
            CancellationToken cancellationToken)
        {
            var lockPath = Path.Combine(toolsDirectory, OosuLockFileName);
            // With a 30-second deadline and 100 ms retries, the open is tried about 300 times
            // before giving up.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (true)
            {
                try
                {
                    // FileShare.None makes a second open from any process fail with IOException
                    // while this handle is held, and DeleteOnClose removes the file when the
                    // handle is closed.
                    return new FileStream(
                        lockPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        bufferSize: 1,
                        FileOptions.DeleteOnClose);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // The delay observes the token, so a canceled wait throws instead of polling
                    // until the deadline.
                    await Task.Delay(100, cancellationToken);
                }
                catch (IOException ex)
                {
                    // The TimeoutException is thrown inside the caller's try, so the general catch
                    // logs it and the action returns false.
                    throw new TimeoutException(
                        "Timed out waiting for another O&O ShutUp10++ action to finish.", ex);
                }
            }
        }

        /// <summary>
        /// One folder under Program Files is shared by every instance; it holds both the executable
        /// and the lock file.
        /// </summary>
        internal static string GetOosuToolsDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WinOneShot",
                "Tools");
        }
    }
}
