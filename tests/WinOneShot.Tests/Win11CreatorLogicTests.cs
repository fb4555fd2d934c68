/*
 * Covers helpers used to build Windows 11 installation media: mapping edition names to ids,
 * choosing a default edition, recognising managed work folders under the temp path, judging
 * robocopy exit codes, parsing DISM edition listings and writing edition configuration text. One
 * test also checks that a failed ISO export leaves an existing output file unchanged.
 */
using Xunit;

namespace WinOneShot.Tests;

public class Win11CreatorLogicTests
{
    [Fact]
    public void EditionIdComesFromTheNameWithoutItsPrefix()
    {
        // The "Windows 11" prefix is matched ignoring case, but the edition words after it are
        // matched exactly, so lowercase "pro" gives an empty id.
        Assert.Equal("ProfessionalN", Win11CreatorLogic.GetEditionId("Windows 11 Pro N"));
        Assert.Equal("CoreSingleLanguage", Win11CreatorLogic.GetEditionId("windows 11 Home Single Language"));
        Assert.Equal("EnterpriseS", Win11CreatorLogic.GetEditionId("Windows 11 Enterprise LTSC"));
        Assert.Equal(string.Empty, Win11CreatorLogic.GetEditionId("Windows 11 pro"));
    }

    [Fact]
    public void DefaultEditionIsProElseTheFirst()
    {
        var pro = new WindowsImageEdition(6, "Windows 11 Pro", "x64");
        var home = new WindowsImageEdition(1, "Windows 11 Home", "x64");

        // The result is a list position, not an image index: Pro sits at position 1 though its
        // image index is 6. Without Pro the first entry wins, and an empty list gives -1.
        Assert.Equal(1, Win11CreatorLogic.GetDefaultEditionIndex(new[] { home, pro }));
        Assert.Equal(0, Win11CreatorLogic.GetDefaultEditionIndex(new[] { home }));
        Assert.Equal(-1, Win11CreatorLogic.GetDefaultEditionIndex(Array.Empty<WindowsImageEdition>()));
    }

    [Fact]
    public void OnlyPrefixedFoldersInsideTempAreManaged()
    {
        string temp = Path.GetTempPath();

        // A managed folder must lie under the temp path and start with the prefix. The temp path
        // itself, other names and blank input are rejected.
        Assert.True(Win11CreatorLogic.IsManagedWorkDirectory(Path.Combine(temp, Win11CreatorLogic.WorkDirectoryPrefix + "1")));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(temp));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(Path.Combine(temp, "Other_1")));
        // Adding "2" to the temp folder name builds a sibling path that starts with the same text
        // but is not inside the temp folder.
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(
            temp.TrimEnd(Path.DirectorySeparatorChar) + "2" + Path.DirectorySeparatorChar + Win11CreatorLogic.WorkDirectoryPrefix + "1"));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(" "));
    }

    [Fact]
    public async Task FailedIsoExportKeepsAFileThatWasAlreadyThere()
    {
        string media = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(media, "boot"));
        Directory.CreateDirectory(Path.Combine(media, "efi", "microsoft", "boot"));
        File.WriteAllText(Path.Combine(media, "boot", "etfsboot.com"), "bios");
        File.WriteAllText(Path.Combine(media, "efi", "microsoft", "boot", "efisys.bin"), "efi");
        string output = Path.Combine(media, "existing.iso");
        File.WriteAllText(output, "keep");

        // The media folder holds only boot files, so the export is expected to throw, and the
        // existing ISO must keep its content.
        await Assert.ThrowsAnyAsync<Exception>(() => new IsoImageManager().ExportWindowsInstallerAsync(
            media, output, "WIN11", _ => { }, new Progress<Win11CreatorProgress>()));

        Assert.Equal("keep", File.ReadAllText(output));
        Directory.Delete(media, recursive: true);
    }

    [Fact]
    public void RobocopyFailsFromExitCodeEight()
    {
        // Checks the edges: 0 and 7 succeed, while 8 and a negative code fail.
        Assert.True(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(0));
        Assert.True(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(7));
        Assert.False(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(8));
        Assert.False(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(-1));
    }

    [Fact]
    public void EditionsAreReadFromDismOutput()
    {
        const string summary = """

            Deployment Image Servicing and Management tool
            Version: 10.0.26100.1

            Details for image : E:\sources\install.wim

            Index : 1
            Name : Windows 11 Home
            Description : Windows 11 Home
            Size : 18,722,359,134 bytes

            Index : 6
            Name : Windows 11 Pro
            Description : Windows 11 Pro
            Size : 18,986,214,470 bytes

            The operation completed successfully.
            """;

        // Each Index and Name pair becomes one edition, and the architecture is empty because this
        // listing has none. Output without Index lines gives no editions.
        Assert.Equal(
            new[] { new WindowsImageEdition(1, "Windows 11 Home", ""), new WindowsImageEdition(6, "Windows 11 Pro", "") },
            Win11CreatorLogic.ParseDismEditions(summary));
        Assert.Empty(Win11CreatorLogic.ParseDismEditions("Error: 2\r\nThe system cannot find the file specified."));
    }

    [Fact]
    public void EditionConfigurationNamesTheEditionAndItsChannel()
    {
        // Pro maps to the Retail channel with VL 0, and Enterprise to Volume with VL 1. Every
        // line, including the last, ends in CRLF.
        Assert.Equal(
            "[EditionID]\r\nProfessional\r\n[Channel]\r\nRetail\r\n[VL]\r\n0\r\n",
            Win11CreatorLogic.BuildEditionConfiguration(Win11CreatorLogic.GetEditionId("Windows 11 Pro")));
        Assert.Equal(
            "[EditionID]\r\nEnterprise\r\n[Channel]\r\nVolume\r\n[VL]\r\n1\r\n",
            Win11CreatorLogic.BuildEditionConfiguration("Enterprise"));
    }
}
