using Xunit;

namespace WinOneShot.Tests;

public class Win11CreatorLogicTests
{
    [Fact]
    public void EditionIdComesFromTheNameWithoutItsPrefix()
    {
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

        Assert.Equal(1, Win11CreatorLogic.GetDefaultEditionIndex(new[] { home, pro }));
        Assert.Equal(0, Win11CreatorLogic.GetDefaultEditionIndex(new[] { home }));
        Assert.Equal(-1, Win11CreatorLogic.GetDefaultEditionIndex(Array.Empty<WindowsImageEdition>()));
    }

    [Fact]
    public void OnlyPrefixedFoldersInsideTempAreManaged()
    {
        string temp = Path.GetTempPath();

        Assert.True(Win11CreatorLogic.IsManagedWorkDirectory(Path.Combine(temp, Win11CreatorLogic.WorkDirectoryPrefix + "1")));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(temp));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(Path.Combine(temp, "Other_1")));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(
            temp.TrimEnd(Path.DirectorySeparatorChar) + "2" + Path.DirectorySeparatorChar + Win11CreatorLogic.WorkDirectoryPrefix + "1"));
        Assert.False(Win11CreatorLogic.IsManagedWorkDirectory(" "));
    }

    [Fact]
    public void RobocopyFailsFromExitCodeEight()
    {
        Assert.True(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(0));
        Assert.True(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(7));
        Assert.False(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(8));
        Assert.False(Win11CreatorLogic.IsSuccessfulRobocopyExitCode(-1));
    }
}
