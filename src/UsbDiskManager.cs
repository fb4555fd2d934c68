/*
 * Lists USB-attached disks by querying MSFT_Disk through WMI in the Windows storage namespace.
 * Each result becomes a UsbDiskInfo, partition-style codes become text through GetPartitionStyle,
 * and the list is returned sorted by disk number.
 */
namespace WinOneShot;

using System.Globalization;
using System.Management;

internal sealed record UsbDiskInfo(
    int Number,
    string FriendlyName,
    long Size,
    string PartitionStyle,
    string UniqueId)
{
    /// <summary>
    /// Size is in bytes, and dividing by 1024 three times gives gibibytes, so 32,017,047,552 bytes
    /// shows as "29.8 GB".
    /// </summary>
    public string DisplayName => $"Disk {Number}: {FriendlyName} [{Size / 1024d / 1024d / 1024d:F1} GB] - {PartitionStyle}";
}

internal sealed class UsbDiskManager
{
    // MSFT_Disk reports USB-attached disks with bus type 7.
    private const ushort UsbBusType = 7;

    public IReadOnlyList<UsbDiskInfo> GetUsbDisks()
    {
        // On other platforms this throws before any WMI call is made.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("USB disk discovery requires Windows.");
        }

        var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
        scope.Connect();

        // The WQL filter returns USB disks alone, and the constant is formatted invariantly so the
        // query text does not depend on the current culture.
        var query = new ObjectQuery(
            "SELECT Number, FriendlyName, Size, PartitionStyle, UniqueId, BusType FROM MSFT_Disk WHERE BusType = "
            + UsbBusType.ToString(CultureInfo.InvariantCulture));

        // ReturnImmediately false makes Get wait for the complete result set; Rewindable false
        // allows a single pass over the results, which the loop below makes.
        using var searcher = new ManagementObjectSearcher(scope, query, new EnumerationOptions
        {
            ReturnImmediately = false,
            Rewindable = false
        });
        using var disks = searcher.Get();

        var list = new List<UsbDiskInfo>();
        foreach (ManagementBaseObject disk in disks)
        {
            // Each returned object is disposed once its properties have been copied.
            using (disk)
            {
                var number = Convert.ToInt32(disk["Number"], CultureInfo.InvariantCulture);
                var size = Convert.ToInt64(disk["Size"], CultureInfo.InvariantCulture);
                var friendlyName = Convert.ToString(disk["FriendlyName"], CultureInfo.InvariantCulture)?.Trim();
                var uniqueId = Convert.ToString(disk["UniqueId"], CultureInfo.InvariantCulture)?.Trim();
                var partitionStyle = GetPartitionStyle(Convert.ToUInt16(disk["PartitionStyle"], CultureInfo.InvariantCulture));

                list.Add(new UsbDiskInfo(
                    number,
                    string.IsNullOrWhiteSpace(friendlyName) ? "USB Disk" : friendlyName,
                    size,
                    partitionStyle,
                    uniqueId ?? string.Empty));
            }
        }

        // Sorting gives ascending disk numbers whatever order WMI returns.
        return list.OrderBy(disk => disk.Number).ToArray();
    }

    internal static string GetPartitionStyle(ushort value)
    {
        // Any code other than 0, 1 or 2 maps to "Unknown".
        return value switch
        {
            0 => "RAW",
            1 => "MBR",
            2 => "GPT",
            _ => "Unknown"
        };
    }
}
