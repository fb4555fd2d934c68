/*
 * Adds and removes a copy of Windows' Ultimate Performance power scheme through powrprof.dll, and
 * changes no plan unless the device detector reports a desktop. ExecuteWithResult checks the
 * action name, runs detection, then hands off to Add or Remove. Both read and write a
 * PowerPlanState through IPowerPlanStateStore, so the copy, the plan active before it and any
 * copies not yet deleted carry over from one run to the next. Add reuses a recorded copy when
 * Windows can activate it, and otherwise duplicates the template, records the copy and then
 * activates it. Remove restores the earlier plan when a recorded copy is active, deletes every
 * recorded copy and keeps the ones that fail. TakeGuid reads and frees the GUID pointers the power
 * functions return.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using WinOneShot.Localization;

namespace WinOneShot;

/// <summary>
/// Failed covers unknown action names, exceptions and plans that did not take; UnsupportedDevice
/// and DeviceDetectionUnavailable are returned before any plan is touched.
/// </summary>
internal enum UltimatePerformanceExecutionResult
{
    Succeeded,
    Failed,
    UnsupportedDevice,
    DeviceDetectionUnavailable
}

/// <summary>
/// What the add action remembers: the plan it created, the plan that was active before, and
/// earlier copies that could not be deleted yet.
/// </summary>
internal sealed record PowerPlanState(
    Guid SchemeGuid,
    Guid? PreviousSchemeGuid,
    IReadOnlyList<Guid>? PendingCleanupSchemeGuids);

/// <summary>
/// Holds the one PowerPlanState shared by Add and Remove; Exists is checked before Read in both, so
/// an absent record means nothing to reuse or remove.
/// </summary>
internal interface IPowerPlanStateStore
{
    bool Exists();

    /// <summary>Throws InvalidDataException for a damaged record.</summary>
    PowerPlanState Read();

    void Write(PowerPlanState state);

    void Delete();
}

/// <summary>
/// Only Desktop lets an action go ahead; Unknown is refused the same way as a detector that throws.
/// </summary>
internal enum PortableDeviceDetectionResult
{
    Unknown,
    Desktop,
    Portable
}

internal interface IPortableDeviceDetector
{
    PortableDeviceDetectionResult Detect(CancellationToken cancellationToken = default);
}

/// <summary>
/// The catalog's two power-plan buttons. Adding copies Windows' hidden Ultimate Performance scheme
/// and makes the copy active; removing makes the earlier plan active again and deletes the copy.
/// The plan drains batteries, so laptops, tablets and machines whose kind cannot be told are
/// refused before any plan is touched.
/// </summary>
internal sealed class UltimatePerformanceManager
{
    private const string AddActionName = "WPFAddUltPerf";
    private const string RemoveActionName = "WPFRemoveUltPerf";
    /// <summary>
    /// PowerDeleteScheme returning this counts as a successful delete, so a copy that is already
    /// gone drops out of the record instead of being retried forever.
    /// </summary>
    private const uint ErrorFileNotFound = 2;

    private static readonly Guid UltimatePerformanceTemplate = new("e9a42b02-d5df-448d-aa00-03f14749eb61");
    private static readonly Guid BalancedScheme = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    /// <summary>
    /// The record and the detector come in through the constructor, so a store other than the file
    /// and a detector other than the Windows one can be passed in.
    /// </summary>
    private readonly IPowerPlanStateStore stateStore;
    private readonly IPortableDeviceDetector deviceDetector;

    public UltimatePerformanceManager(IPowerPlanStateStore stateStore, IPortableDeviceDetector deviceDetector)
    {
        this.stateStore = stateStore;
        this.deviceDetector = deviceDetector;
    }

    public static string PortableDeviceMessage => LocalizationService.Get("Tweaks.Action.PortableDevice");

    public static string DeviceDetectionUnavailableMessage => LocalizationService.Get("Tweaks.Action.DeviceDetectionUnavailable");

    public static bool IsSupportedAction(string actionName) =>
        string.Equals(actionName, AddActionName, StringComparison.Ordinal)
        || string.Equals(actionName, RemoveActionName, StringComparison.Ordinal);

    /// <summary>
    /// The state is kept beside the program's other machine state, as power plans belong to the
    /// machine and not to one user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static UltimatePerformanceManager CreateDefault() => new(
        new FilePowerPlanStateStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WinOneShot",
            "State",
            "UltimatePerformance.json")),
        new WindowsPortableDeviceDetector());

    /// <summary>
    /// Cancellation is observed only before a plan changes: the token goes to Detect and is checked
    /// once after detection, while Add and Remove take no token. The catch filters let
    /// OperationCanceledException reach the caller.
    /// </summary>
    public UltimatePerformanceExecutionResult ExecuteWithResult(
        string actionName,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        if (!IsSupportedAction(actionName))
        {
            log($"[Error] Power-plan action '{actionName}' is not supported.");
            return UltimatePerformanceExecutionResult.Failed;
        }

        PortableDeviceDetectionResult device;
        try
        {
            device = deviceDetector.Detect(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            log($"[Error] Device detection failed: {exception.Message}");
            return UltimatePerformanceExecutionResult.DeviceDetectionUnavailable;
        }

        if (device == PortableDeviceDetectionResult.Portable)
        {
            log("[Warning] This PC is a laptop or tablet; the Ultimate Performance plan was not changed.");
            return UltimatePerformanceExecutionResult.UnsupportedDevice;
        }

        // This is reached for Unknown or any value other than Desktop and Portable.
        if (device != PortableDeviceDetectionResult.Desktop)
        {
            log("[Warning] Could not tell whether this PC is a desktop; the Ultimate Performance plan was not changed.");
            return UltimatePerformanceExecutionResult.DeviceDetectionUnavailable;
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Any other exception becomes Failed here, such as InvalidOperationException from
            // TakeGuid or InvalidDataException from a damaged record.
            return string.Equals(actionName, AddActionName, StringComparison.Ordinal) ? Add(log) : Remove(log);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            log($"[Error] Changing the power plan failed: {exception.Message}");
            return UltimatePerformanceExecutionResult.Failed;
        }
    }

    private UltimatePerformanceExecutionResult Add(Action<string> log)
    {
        PowerPlanState? recorded = stateStore.Exists() ? stateStore.Read() : null;
        Guid active = GetActiveScheme();

        // A copy made earlier is activated again instead of making another one.
        if (recorded is not null && TrySetActiveScheme(recorded.SchemeGuid))
        {
            // If the recorded copy was already active, the remembered previous plan is kept;
            // otherwise the plan that was active a moment ago becomes the one Remove restores. For
            // example, a record {copy C, previous P} with C active keeps P, and with plan B active
            // it stores B.
            Guid? previous = active == recorded.SchemeGuid ? recorded.PreviousSchemeGuid : active;
            stateStore.Write(recorded with { PreviousSchemeGuid = previous });
            log($"The Ultimate Performance plan {recorded.SchemeGuid} is active.");
            return Verify(recorded.SchemeGuid, log);
        }

        // The recorded copy could not be activated, so it joins the pending list for Remove to
        // delete, and the new record names a fresh copy.
        var pending = new List<Guid>(recorded?.PendingCleanupSchemeGuids ?? []);
        if (recorded is not null)
        {
            pending.Add(recorded.SchemeGuid);
        }

        // DuplicateScheme throws on error before anything is written, which leaves the old record
        // as it was.
        Guid created = DuplicateScheme(UltimatePerformanceTemplate);
        // Recorded before it becomes active, so a failure from here on still leaves the copy known
        // to the remove action.
        stateStore.Write(new PowerPlanState(created, active, pending.Count > 0 ? pending : null));
        log($"Created the Ultimate Performance plan {created}.");
        if (!TrySetActiveScheme(created))
        {
            log($"[Error] Windows did not make the plan {created} active.");
            return UltimatePerformanceExecutionResult.Failed;
        }

        // Verify runs only after activation reported success.
        return Verify(created, log);
    }

    private UltimatePerformanceExecutionResult Remove(Action<string> log)
    {
        if (!stateStore.Exists())
        {
            log("No Ultimate Performance plan added by WinOneShot was found; nothing to remove.");
            return UltimatePerformanceExecutionResult.Succeeded;
        }

        PowerPlanState recorded = stateStore.Read();
        // The current copy comes first, then the pending ones; Distinct below keeps a GUID listed
        // twice from being deleted twice.
        Guid[] copies = [recorded.SchemeGuid, .. recorded.PendingCleanupSchemeGuids ?? []];
        // The active plan is switched only when it is one of the recorded copies; any other plan
        // the user picked is left active.
        if (copies.Contains(GetActiveScheme()))
        {
            Guid restore = recorded.PreviousSchemeGuid ?? BalancedScheme;
            // Falls back to BalancedScheme when the remembered plan cannot be activated; if both
            // fail, nothing is deleted and the record stays as it was.
            if (!TrySetActiveScheme(restore) && !TrySetActiveScheme(BalancedScheme))
            {
                log($"[Error] Windows did not make the plan {restore} active again.");
                return UltimatePerformanceExecutionResult.Failed;
            }

            log($"Made the plan {restore} active again.");
        }

        var remaining = new List<Guid>();
        foreach (Guid copy in copies.Distinct())
        {
            uint error = PowerDeleteScheme(IntPtr.Zero, in copy);
            if (error is 0 or ErrorFileNotFound)
            {
                log($"Deleted the Ultimate Performance plan {copy}.");
            }
            else
            {
                log($"[Warning] The plan {copy} could not be deleted (error {error}); it is retried next time.");
                remaining.Add(copy);
            }
        }

        // The record is deleted only once every copy is gone; otherwise the failures are kept for
        // the next Remove.
        if (remaining.Count == 0)
        {
            stateStore.Delete();
            return UltimatePerformanceExecutionResult.Succeeded;
        }

        // The first copy that failed becomes SchemeGuid and the rest become pending. Remaining [A,
        // B, C] is stored as A with pending [B, C], and [A] alone is stored with pending null; a
        // later Add will try to reactivate A.
        stateStore.Write(new PowerPlanState(remaining[0], recorded.PreviousSchemeGuid, remaining.Count > 1 ? remaining.GetRange(1, remaining.Count - 1) : null));
        return UltimatePerformanceExecutionResult.Failed;
    }

    /// <summary>
    /// Reads the active scheme back after activation; GetActiveScheme throws on error, which
    /// ExecuteWithResult turns into Failed.
    /// </summary>
    private static UltimatePerformanceExecutionResult Verify(Guid expected, Action<string> log)
    {
        if (GetActiveScheme() == expected)
        {
            return UltimatePerformanceExecutionResult.Succeeded;
        }

        log($"[Error] The active power plan is not {expected}.");
        return UltimatePerformanceExecutionResult.Failed;
    }

    private static Guid GetActiveScheme()
    {
        uint error = PowerGetActiveScheme(IntPtr.Zero, out IntPtr scheme);
        return TakeGuid(error, scheme, nameof(PowerGetActiveScheme));
    }

    /// <summary>
    /// created starts at zero and the function sets it to a pointer to the new copy's GUID, which
    /// TakeGuid reads and then frees.
    /// </summary>
    private static Guid DuplicateScheme(Guid source)
    {
        IntPtr created = IntPtr.Zero;
        uint error = PowerDuplicateScheme(IntPtr.Zero, in source, ref created);
        return TakeGuid(error, created, nameof(PowerDuplicateScheme));
    }

    /// <summary>
    /// The power functions hand back a GUID the caller must free with LocalFree.
    /// </summary>
    private static Guid TakeGuid(uint error, IntPtr guid, string function)
    {
        // On error the pointer is neither read nor freed.
        if (error != 0)
        {
            throw new InvalidOperationException($"{function} failed with error {error}.");
        }

        try
        {
            return Marshal.PtrToStructure<Guid>(guid);
        }
        finally
        {
            // Runs even when reading the GUID throws, so the buffer is always released once the
            // call succeeded.
            LocalFree(guid);
        }
    }

    /// <summary>
    /// Any nonzero return code counts as failure; callers decide on a fallback or log it.
    /// </summary>
    private static bool TrySetActiveScheme(Guid scheme) => PowerSetActiveScheme(IntPtr.Zero, in scheme) == 0;

    /// <summary>
    /// Every call in this class passes IntPtr.Zero as the root power key.
    /// </summary>
    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerDuplicateScheme(IntPtr rootPowerKey, in Guid sourceSchemeGuid, ref IntPtr destinationSchemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, in Guid schemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerDeleteScheme(IntPtr rootPowerKey, in Guid schemeGuid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
