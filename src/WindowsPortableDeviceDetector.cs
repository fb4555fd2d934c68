/*
 * Classifies the machine as Portable, Desktop or Unknown from two WMI queries: the system-type
 * fields of Win32_ComputerSystem and the chassis codes of Win32_SystemEnclosure. Detect runs the
 * queries one after the other, checking cancellation between steps, and CombineResults ranks
 * Portable over Desktop over Unknown. Each query has a QueryTimeout limit, and a recognized WMI
 * failure makes that query Unknown instead of throwing. A query answers Desktop only when it saw
 * at least one recognized code and no portable one.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WinOneShot;

internal sealed class WindowsPortableDeviceDetector : IPortableDeviceDetector
{
    private const ushort MobileSystemType = 2;
    private const ushort SlateSystemTypeEx = 8;

    internal static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A single one of these chassis codes makes the enclosure result Portable.
    /// </summary>
    private static readonly HashSet<ushort> PortableChassisTypes = new()
    {
        8, 9, 10, 11, 14, 30, 31, 32
    };

    /// <summary>
    /// Recognized non-portable system codes, used for both PCSystemType and PCSystemTypeEx; they
    /// can only turn Unknown into Desktop.
    /// </summary>
    private static readonly HashSet<ushort> StationarySystemTypes = new()
    {
        1, 3, 4, 5, 6, 7
    };

    /// <summary>
    /// Recognized non-portable chassis codes; like the system set, they only turn Unknown into
    /// Desktop.
    /// </summary>
    private static readonly HashSet<ushort> StationaryChassisTypes = new()
    {
        3, 4, 5, 6, 7, 13, 15, 17, 23, 24
    };

    [SupportedOSPlatform("windows")]
    public PortableDeviceDetectionResult Detect(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before each query and before combining, and it surfaces as
        // OperationCanceledException rather than as Unknown.
        cancellationToken.ThrowIfCancellationRequested();
        var computerSystemResult = DetectComputerSystemType(cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        var chassisResult = DetectChassisType(cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        return CombineResults(computerSystemResult, chassisResult);
    }

    [SupportedOSPlatform("windows")]
    private static PortableDeviceDetectionResult DetectChassisType(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            using var results = searcher.Get();
            cancellationToken.ThrowIfCancellationRequested();

            var knownLocation = false;
            // The first portable code in any enclosure returns at once. For example, ChassisTypes
            // {3, 10} gives Portable, because 10 is in the portable set.
            foreach (ManagementObject system in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chassisTypes = system["ChassisTypes"] as System.Collections.IEnumerable;
                if (chassisTypes is null)
                {
                    continue;
                }

                foreach (var value in chassisTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each entry is parsed from its text; null or non-numeric entries are skipped.
                    if (value is null || !ushort.TryParse(value.ToString(), out var chassisType))
                    {
                        continue;
                    }

                    knownLocation |= IsKnownChassisType(chassisType);
                    if (IsPortableChassisType(chassisType))
                    {
                        return PortableDeviceDetectionResult.Portable;
                    }
                }
            }

            // With no recognized code the result is Unknown, so a single code 1, which is in
            // neither chassis set, gives Unknown.
            return knownLocation ? PortableDeviceDetectionResult.Desktop : PortableDeviceDetectionResult.Unknown;
        }
        catch (Exception exception) when (IsWmiQueryFailure(exception))
        {
            // A cancellation requested while the failing query ran still throws instead of
            // returning Unknown.
            cancellationToken.ThrowIfCancellationRequested();
            return PortableDeviceDetectionResult.Unknown;
        }
    }

    [SupportedOSPlatform("windows")]
    private static PortableDeviceDetectionResult DetectComputerSystemType(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher("SELECT PCSystemType, PCSystemTypeEx FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            cancellationToken.ThrowIfCancellationRequested();

            var knownSystemType = false;
            foreach (ManagementObject system in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryParseSystemType(system["PCSystemType"], out var portableSystemType))
                {
                    knownSystemType |= IsKnownComputerSystemType(portableSystemType);
                }

                if (TryParseSystemType(system["PCSystemTypeEx"], out var extendedSystemType))
                {
                    knownSystemType |= IsKnownExtendedSystemType(extendedSystemType);
                }

                // Either field alone decides. For example, PCSystemType 1 with PCSystemTypeEx 8
                // gives Portable, because the extended field holds SlateSystemTypeEx.
                if (IsMobileSystemType(system["PCSystemType"]) || IsPortableSystemTypeEx(system["PCSystemTypeEx"]))
                {
                    return PortableDeviceDetectionResult.Portable;
                }
            }

            return knownSystemType ? PortableDeviceDetectionResult.Desktop : PortableDeviceDetectionResult.Unknown;
        }
        catch (Exception exception) when (IsWmiQueryFailure(exception))
        {
            cancellationToken.ThrowIfCancellationRequested();
            return PortableDeviceDetectionResult.Unknown;
        }
    }

    [SupportedOSPlatform("windows")]
    private static ManagementObjectSearcher CreateSearcher(string query)
    {
        var searcher = new ManagementObjectSearcher(query);
        searcher.Options.Timeout = QueryTimeout;
        return searcher;
    }

    private static bool IsMobileSystemType(object? value)
    {
        var parsed = TryParseSystemType(value, out var systemType);
        return parsed && IsMobileSystemType(systemType);
    }

    private static bool IsPortableSystemTypeEx(object? value)
    {
        var parsed = TryParseSystemType(value, out var systemType);
        return parsed && IsPortableSystemTypeEx(systemType);
    }

    private static bool TryParseSystemType(object? value, out ushort systemType)
    {
        // The out value is reset to 0 so a failed parse leaves 0, which is in none of the sets.
        systemType = 0;
        return value is not null && ushort.TryParse(value.ToString(), out systemType);
    }

    internal static PortableDeviceDetectionResult CombineResults(
        PortableDeviceDetectionResult computerSystemResult,
        PortableDeviceDetectionResult chassisResult)
    {
        // For example, Desktop with Portable gives Portable, and Unknown with Desktop gives
        // Desktop.
        if (computerSystemResult == PortableDeviceDetectionResult.Portable
            || chassisResult == PortableDeviceDetectionResult.Portable)
        {
            return PortableDeviceDetectionResult.Portable;
        }

        if (computerSystemResult == PortableDeviceDetectionResult.Desktop
            || chassisResult == PortableDeviceDetectionResult.Desktop)
        {
            return PortableDeviceDetectionResult.Desktop;
        }

        return PortableDeviceDetectionResult.Unknown;
    }

    internal static bool IsMobileSystemType(ushort systemType)
    {
        return systemType == MobileSystemType;
    }

    internal static bool IsPortableSystemTypeEx(ushort systemType)
    {
        // The extended field accepts both the mobile and the slate code, while IsMobileSystemType
        // accepts only the mobile code.
        return systemType is MobileSystemType or SlateSystemTypeEx;
    }

    internal static bool IsPortableChassisType(ushort chassisType)
    {
        return PortableChassisTypes.Contains(chassisType);
    }

    internal static bool IsKnownComputerSystemType(ushort systemType)
    {
        return StationarySystemTypes.Contains(systemType) || IsMobileSystemType(systemType);
    }

    internal static bool IsKnownExtendedSystemType(ushort systemType)
    {
        return StationarySystemTypes.Contains(systemType) || IsPortableSystemTypeEx(systemType);
    }

    internal static bool IsKnownChassisType(ushort chassisType)
    {
        return StationaryChassisTypes.Contains(chassisType) || IsPortableChassisType(chassisType);
    }

    internal static bool IsWmiQueryFailure(Exception exception)
    {
        // These are the failures treated as "no answer" from WMI; the two catch filters use this
        // test to decide between returning Unknown and rethrowing.
        return exception is ManagementException
            or UnauthorizedAccessException
            or COMException;
    }
}
