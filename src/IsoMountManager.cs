/*
 * Mounts ISO images through the Windows virtual disk API and finds the drive letter Windows gives
 * them. Mount opens the image and reads its physical device path to learn whether it is already
 * attached. It attaches the image read-only only when no path exists, then polls drive letters
 * until one maps to that device. If anything fails after the attach, it detaches only what it
 * attached itself. Dismount detaches only an image that shows a physical path, and IsoMountResult
 * tells the caller whether this call did the attach.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WinOneShot;

/// <summary>
/// Mounts ISO files with the native virtdisk API and discovers their drive letter via QueryDosDevice.
/// </summary>
internal sealed class IsoMountManager
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Together with the delay below, this allows about 40 × 250 ms = 10 seconds of sleeping, plus
    /// query time, before WaitForDriveRoot gives up.
    /// </summary>
    private const int DriveLetterAttempts = 40;
    private const int DriveLetterDelayMilliseconds = 250;
    /// <summary>
    /// Passed as VendorId along with the ISO device type in every OpenIso call.
    /// </summary>
    private static readonly Guid MicrosoftVirtualStorageVendor = new("EC984AEC-A0F9-47e9-901F-71415A66345B");

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint OpenVirtualDisk(
        ref VirtualStorageType virtualStorageType,
        string path,
        VirtualDiskAccess virtualDiskAccessMask,
        OpenVirtualDiskFlags flags,
        IntPtr parameters,
        out SafeFileHandle handle);

    [DllImport("virtdisk.dll")]
    private static extern uint AttachVirtualDisk(
        SafeFileHandle virtualDiskHandle,
        IntPtr securityDescriptor,
        AttachVirtualDiskFlags flags,
        uint providerSpecificFlags,
        ref AttachVirtualDiskParameters parameters,
        IntPtr overlapped);

    [DllImport("virtdisk.dll")]
    private static extern uint DetachVirtualDisk(
        SafeFileHandle virtualDiskHandle,
        DetachVirtualDiskFlags flags,
        uint providerSpecificFlags);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetVirtualDiskPhysicalPath(
        SafeFileHandle virtualDiskHandle,
        ref uint diskPathSizeInBytes,
        StringBuilder diskPath);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(
        string deviceName,
        StringBuilder targetPath,
        int maxLength);

    internal IsoMountResult Mount(string isoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        if (!File.Exists(isoPath))
            throw new FileNotFoundException("The ISO file was not found.", isoPath);

        using SafeFileHandle handle = OpenIso(
            isoPath,
            VirtualDiskAccess.AttachReadOnly | VirtualDiskAccess.Detach | VirtualDiskAccess.GetInfo);
        // A path already present means the image is attached by an earlier call or another
        // process, so no attach is attempted and attachedByThisCall is false.
        string? physicalPath = TryGetPhysicalPath(handle);
        bool attachedByThisCall = physicalPath == null;

        if (attachedByThisCall)
        {
            var attachParameters = new AttachVirtualDiskParameters
            {
                Version = AttachVirtualDiskVersion.Version1
            };
            // PermanentLifetime keeps the disk attached after the using declaration closes the
            // handle; without it the mount would end when Mount returns.
            ThrowIfFailed(
                AttachVirtualDisk(
                    handle,
                    IntPtr.Zero,
                    AttachVirtualDiskFlags.ReadOnly | AttachVirtualDiskFlags.PermanentLifetime,
                    0,
                    ref attachParameters,
                    IntPtr.Zero),
                $"Could not mount ISO '{isoPath}'");

            physicalPath = GetPhysicalPath(handle);
        }

        try
        {
            string driveRoot = WaitForDriveRoot(physicalPath
                ?? throw new InvalidOperationException("The mounted ISO has no physical device path."));
            return new IsoMountResult(driveRoot, attachedByThisCall);
        }
        catch
        {
            // A mount that existed before this call is left in place. The detach result is ignored
            // so that the original exception is the one rethrown.
            if (attachedByThisCall)
                DetachVirtualDisk(handle, DetachVirtualDiskFlags.None, 0);

            throw;
        }
    }

    internal bool Dismount(string isoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        // A missing file or an image with no physical path returns false instead of throwing; true
        // means a detach call succeeded.
        if (!File.Exists(isoPath)) return false;

        using SafeFileHandle handle = OpenIso(
            isoPath,
            VirtualDiskAccess.Detach | VirtualDiskAccess.GetInfo);

        if (TryGetPhysicalPath(handle) == null) return false;

        ThrowIfFailed(
            DetachVirtualDisk(handle, DetachVirtualDiskFlags.None, 0),
            $"Could not dismount ISO '{isoPath}'");
        return true;
    }

    /// <summary>
    /// For example, "\\.\CDROM1" becomes "\Device\CDROM1", the form QueryDosDevice reports for a
    /// drive letter. Any other input only loses its trailing backslashes.
    /// </summary>
    internal static string NormalizePhysicalDevicePath(string physicalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(physicalPath);
        if (!physicalPath.StartsWith(@"\\.\", StringComparison.Ordinal))
            return physicalPath.TrimEnd('\\');

        return @"\Device\" + physicalPath[4..];
    }

    private static SafeFileHandle OpenIso(string isoPath, VirtualDiskAccess access)
    {
        var storageType = new VirtualStorageType
        {
            DeviceId = VirtualStorageDeviceType.Iso,
            VendorId = MicrosoftVirtualStorageVendor
        };

        uint result = OpenVirtualDisk(
            ref storageType,
            Path.GetFullPath(isoPath),
            access,
            OpenVirtualDiskFlags.None,
            IntPtr.Zero,
            out SafeFileHandle handle);
        if (result != ErrorSuccess)
        {
            // A nonzero result always makes ThrowIfFailed throw, so any handle returned with the
            // failure is disposed first.
            handle?.Dispose();
            ThrowIfFailed(result, $"Could not open ISO '{isoPath}'");
        }

        // On success the handle is owned by the caller, and Mount and Dismount dispose it through
        // their using declarations.
        return handle ?? throw new InvalidOperationException("Windows returned no ISO handle.");
    }

    private static string GetPhysicalPath(SafeFileHandle handle) =>
        TryGetPhysicalPath(handle)
        ?? throw new InvalidOperationException(
            "Windows mounted the ISO but did not expose a physical device path.");

    private static string? TryGetPhysicalPath(SafeFileHandle handle)
    {
        // The size is counted in bytes, while StringBuilder capacity counts UTF-16 characters,
        // hence the halving: 512 bytes gives 256 characters. On ERROR_INSUFFICIENT_BUFFER, the
        // call is retried once using whatever byte count size holds after the first call.
        uint size = 512;
        var buffer = new StringBuilder((int)(size / 2));
        uint result = GetVirtualDiskPhysicalPath(handle, ref size, buffer);
        if (result == ErrorInsufficientBuffer)
        {
            buffer = new StringBuilder(checked((int)(size / 2)));
            result = GetVirtualDiskPhysicalPath(handle, ref size, buffer);
        }

        // Any other error, or an empty path, gives null, which Mount and Dismount read as "not
        // attached".
        if (result != ErrorSuccess || buffer.Length <= 0) return null;
        return buffer.ToString();
    }

    private static string WaitForDriveRoot(string physicalPath)
    {
        string normalizedPath = NormalizePhysicalDevicePath(physicalPath);
        // Each attempt scans all 26 letters and then sleeps. Letters with no mapping make
        // QueryDosDevice return 0 and are skipped.
        for (int attempt = 0; attempt < DriveLetterAttempts; attempt++)
        {
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                string driveName = $"{letter}:";
                var target = new StringBuilder(1024);
                if (QueryDosDevice(driveName, target, target.Capacity) == 0) continue;
                // The target is matched case-insensitively against the normalized "\Device\..."
                // form, not the raw "\\.\" path.
                if (!string.Equals(target.ToString(), normalizedPath, StringComparison.OrdinalIgnoreCase)) continue;

                // For example, "E:" becomes "E:\". It is returned only once Directory.Exists sees
                // the root, so a mapping that is not yet readable is retried on the next pass.
                string root = driveName + Path.DirectorySeparatorChar;
                if (Directory.Exists(root)) return root;
            }

            Thread.Sleep(DriveLetterDelayMilliseconds);
        }

        throw new InvalidOperationException(
            $"The mounted ISO device '{physicalPath}' did not receive an accessible drive letter.");
    }

    private static void ThrowIfFailed(uint errorCode, string operation)
    {
        // The checked cast throws OverflowException for codes above int.MaxValue instead of
        // passing Win32Exception a negative code.
        if (errorCode != ErrorSuccess)
            throw new Win32Exception(checked((int)errorCode), $"{operation} (error {errorCode}).");
    }

    /// <summary>
    /// Sequential layout keeps the field order the native call expects when this struct is passed
    /// by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType
    {
        public VirtualStorageDeviceType DeviceId;
        public Guid VendorId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttachVirtualDiskParameters
    {
        public AttachVirtualDiskVersion Version;
        public uint Reserved;
    }

    /// <summary>
    /// Mount requests all three access bits, while Dismount requests only Detach and GetInfo.
    /// </summary>
    [Flags]
    private enum VirtualDiskAccess : uint
    {
        AttachReadOnly = 0x00010000,
        Detach = 0x00040000,
        GetInfo = 0x00080000
    }

    [Flags]
    private enum AttachVirtualDiskFlags : uint
    {
        ReadOnly = 0x00000001,
        PermanentLifetime = 0x00000004
    }

    private enum AttachVirtualDiskVersion : uint
    {
        Version1 = 1
    }

    private enum VirtualStorageDeviceType : uint
    {
        Iso = 1
    }

    private enum OpenVirtualDiskFlags : uint
    {
        None
    }

    private enum DetachVirtualDiskFlags : uint
    {
        None
    }
}

/// <summary>
/// AttachedByThisCall is false when the image was already attached, so a caller that dismounts only
/// when it is true leaves earlier mounts in place.
/// </summary>
internal sealed record IsoMountResult(string DriveRoot, bool AttachedByThisCall);
