/*
 * Builds a bootable UDF ISO from a prepared Windows installation folder using the IMAPI2
 * file-system imaging COM objects. The public entry validates arguments and runs the blocking
 * export on a thread-pool thread. The export checks that both boot images exist, configures an
 * image with BIOS and EFI boot option objects, produces the result image stream, and copies it
 * into a new output file while reporting progress. The COM objects and boot streams are released
 * in a finally block, and a partial output file is deleted on failure only when no file was at
 * that path beforehand.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WinOneShot;

internal sealed class IsoImageManager
{
    // These are external IMAPI2 COM/shell enumeration values. Keeping them named prevents
    // accidentally changing filesystems/platform/media flags when tweaking media behavior.
    private const int FileSystemUdf = 0x00000004;
    private const int UdfRevision102 = 0x0102;
    private const int PlatformBios = 0;
    private const int PlatformEfi = 0xEF;
    private const int NoEmulation = 0;
    private const int StatFlagNoName = 0x00000001;
    /// <summary>
    /// Read access with deny-write sharing, so no other process can change a boot image while
    /// IMAPI2 reads it.
    /// </summary>
    private const uint StgmReadShareDenyWrite = 0x00000020;

    /// <summary>
    /// PreserveSig returns the raw HRESULT, and OpenReadStream turns failures into exceptions.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHCreateStreamOnFileEx(
        string fileName,
        uint mode,
        uint attributes,
        [MarshalAs(UnmanagedType.Bool)] bool create,
        IStream? template,
        out IStream stream);

    public Task ExportWindowsInstallerAsync(
        string contentsDirectory,
        string outputPath,
        string volumeName,
        Action<string> log,
        IProgress<Win11CreatorProgress> progress)
    {
        // These checks run on the caller's thread, so bad arguments throw synchronously instead of
        // faulting the returned task.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeName);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(progress);

        return Task.Run(() => ExportWindowsInstaller(
            contentsDirectory,
            outputPath,
            volumeName,
            log,
            progress));
    }

    private static void ExportWindowsInstaller(
        string contentsDirectory,
        string outputPath,
        string volumeName,
        Action<string> log,
        IProgress<Win11CreatorProgress> progress)
    {
        if (!Directory.Exists(contentsDirectory))
        {
            throw new DirectoryNotFoundException($"Prepared Windows media was not found: {contentsDirectory}");
        }

        // Both boot images are checked before any COM object or output file exists, so a missing
        // one fails with nothing to clean up.
        var biosBootImage = Path.Combine(contentsDirectory, "boot", "etfsboot.com");
        var efiBootImage = Path.Combine(contentsDirectory, "efi", "microsoft", "boot", "efisys.bin");
        EnsureBootFileExists(biosBootImage, "BIOS");
        EnsureBootFileExists(efiBootImage, "UEFI");

        // GetDirectoryName returns null for a root path, which is why creation is skipped when the
        // result is empty.
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // A file already at the output path is not this call's to delete when export fails.
        var outputExisted = File.Exists(outputPath);
        // Late-bound dynamic references are used because the objects come from ProgIDs without
        // interop types; starting at null lets the finally block release only what was actually
        // created.
        dynamic? imageManager = null;
        dynamic? biosOptions = null;
        dynamic? efiOptions = null;
        dynamic? directoryTree = null;
        dynamic? resultImage = null;
        IStream? imageStream = null;
        IStream? biosBootStream = null;
        IStream? efiBootStream = null;

        try
        {
            progress.Report(new Win11CreatorProgress("Indexing installation media...", 10));

            imageManager = CreateComObject("IMAPI2FS.MsftFileSystemImage");
            biosOptions = CreateBootOptions(
                biosBootImage,
                PlatformBios,
                out biosBootStream);
            efiOptions = CreateBootOptions(
                efiBootImage,
                PlatformEfi,
                out efiBootStream);

            imageManager.FileSystemsToCreate = FileSystemUdf;
            imageManager.UDFRevision = UdfRevision102;
            imageManager.VolumeName = volumeName;
            // Setting free blocks to the maximum keeps the image from being limited to the
            // capacity of some physical medium.
            imageManager.FreeMediaBlocks = int.MaxValue;
            imageManager.StageFiles = false;
            // The BIOS entry comes first and the EFI entry second, giving the image two boot
            // catalog entries.
            imageManager.BootImageOptionsArray = new[] { biosOptions, efiOptions };

            directoryTree = imageManager.Root;
            // Passing false adds the folder's contents at the image root rather than under a
            // folder named after the source directory.
            directoryTree.AddTree(contentsDirectory, false);

            progress.Report(new Win11CreatorProgress("Creating bootable ISO image...", 25));
            resultImage = imageManager.CreateResultImage();
            imageStream = (IStream)resultImage.ImageStream;

            CopyImageStream(imageStream, outputPath, progress);
            log("Created the ISO with the Windows IMAPI2 API (UDF 1.02, BIOS + UEFI boot entries).");
        }
        catch
        {
            // Runs for every failure after the boot-file checks; only an output file that this
            // call created is deleted, so a CreateNew failure on an existing file keeps it.
            if (!outputExisted)
            {
                TryDeleteIncompleteOutput(outputPath);
            }

            throw;
        }
        finally
        {
            // Result objects are released before the objects that produced them, and the boot
            // streams go last because the boot options hold them.
            ReleaseComObject(imageStream);
            ReleaseComObject(resultImage);
            ReleaseComObject(directoryTree);
            ReleaseComObject(imageManager);
            ReleaseComObject(efiOptions);
            ReleaseComObject(biosOptions);
            ReleaseComObject(efiBootStream);
            ReleaseComObject(biosBootStream);
        }
    }

    private static object CreateBootOptions(
        string bootImagePath,
        int platformId,
        out IStream bootStream)
    {
        // The out stream is assigned before any COM call, so if creating the boot options throws,
        // the caller's variable already holds the stream and its finally block still releases it.
        bootStream = OpenReadStream(bootImagePath);

        var bootOptions = CreateComObject("IMAPI2FS.BootOptions");
        dynamic dynamicBootOptions = bootOptions;
        dynamicBootOptions.AssignBootImage(bootStream);
        dynamicBootOptions.PlatformId = platformId;
        // No emulation makes firmware load the boot image as-is rather than treating it as a
        // floppy or hard disk.
        dynamicBootOptions.Emulation = NoEmulation;

        return bootOptions;
    }

    private static object CreateComObject(string programmaticIdentifier)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("ISO creation through IMAPI2 requires Windows.");
        }

        // With throwOnError false, an unregistered ProgID yields null, which is reported as a
        // missing platform component.
        var type = Type.GetTypeFromProgID(programmaticIdentifier, throwOnError: false)
            ?? throw new PlatformNotSupportedException($"The Windows ISO mastering component '{programmaticIdentifier}' is unavailable.");

        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException($"Could not create '{programmaticIdentifier}'.");
    }

    private static IStream OpenReadStream(string path)
    {
        var result = SHCreateStreamOnFileEx(
            path,
            StgmReadShareDenyWrite,
            attributes: 0,
            create: false,
            template: null,
            out var stream);

        // A negative HRESULT signals failure; non-negative success codes fall through.
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }

        return stream;
    }

    private static void CopyImageStream(
        IStream imageStream,
        string outputPath,
        IProgress<Win11CreatorProgress> progress)
    {
        // The no-name flag skips allocating the stream name; only cbSize, the total length, is
        // needed for progress.
        imageStream.Stat(out var streamInfo, StatFlagNoName);
        var totalBytes = streamInfo.cbSize;
        var buffer = new byte[1024 * 1024];
        // IStream.Read reports its byte count through an unmanaged pointer, so one int is
        // allocated, reused for every read and freed in finally.
        var bytesReadPointer = Marshal.AllocCoTaskMem(sizeof(int));
        try
        {
            // CreateNew throws if the file already exists, so an existing file is never
            // overwritten.
            using var outputStream = new FileStream(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: buffer.Length,
                options: FileOptions.SequentialScan);

            long totalRead = 0;
            // Starting at 24 lets the first 25 percent value pass the greater-than check.
            var lastReportedPercent = 24;
            while (true)
            {
                // The count is reset so that a read which writes no count ends the loop instead of
                // repeating the previous count.
                Marshal.WriteInt32(bytesReadPointer, 0);
                imageStream.Read(buffer, buffer.Length, bytesReadPointer);
                var bytesRead = Marshal.ReadInt32(bytesReadPointer);
                if (bytesRead == 0)
                {
                    break;
                }

                outputStream.Write(buffer, 0, bytesRead);
                totalRead += bytesRead;

                // Writing spans 25 to 95 percent, so a 4 GB image with 2 GB copied gives 25 + 70 *
                // 2 / 4 = 60; an unknown size stays at 25 and is reported once.
                var percent = totalBytes <= 0
                    ? 25
                    : 25 + (int)(70L * totalRead / totalBytes);
                percent = Math.Min(percent, 95);
                if (percent > lastReportedPercent)
                {
                    lastReportedPercent = percent;
                    progress.Report(new Win11CreatorProgress("Writing ISO...", percent));
                }
            }

            // Flushing to disk forces operating-system buffers onto storage before the export
            // counts as done.
            outputStream.Flush(flushToDisk: true);
        }
        finally
        {
            Marshal.FreeCoTaskMem(bytesReadPointer);
        }
    }

    private static void EnsureBootFileExists(string path, string firmwareType)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"The {firmwareType} boot image was not found in the prepared Windows media.",
                path);
        }
    }

    /// <summary>
    /// Any deletion failure is swallowed so the rethrown error stays the one that caused the export
    /// to fail.
    /// </summary>
    private static void TryDeleteIncompleteOutput(string outputPath)
    {
        try
        {
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
        }
        catch
        {
            // Preserve the original export error.
        }
    }

    private static void ReleaseComObject(object? value)
    {
        // FinalReleaseComObject drops every runtime-callable-wrapper reference at once; nulls and
        // plain managed objects are skipped.
        if (OperatingSystem.IsWindows()
            && value is not null
            && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
