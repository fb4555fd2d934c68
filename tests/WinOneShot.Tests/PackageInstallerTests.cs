/*
 * Covers four parts of the installer: how a package manager is chosen for an app, which exit codes
 * count as success for each manager, how installed apps are found in the managers' own listings,
 * and how a selection is trimmed to catalog keys or replaced.
 */
using Xunit;

namespace WinOneShot.Tests;

public class PackageInstallerTests
{
    /// <summary>
    /// Both managers are available on the machine.
    /// </summary>
    private static readonly PackageManager[] Both = [PackageManager.WinGet, PackageManager.Chocolatey];

    [Fact]
    public void WinGetIsChosenWhenTheAppHasAnIdAndWingetIsPresent()
    {
        var both = new PackageInfo { Name = "7-Zip", Winget = "7zip.7zip", Choco = "7zip" };
        var chocoOnly = new PackageInfo { Name = "Tool", Choco = "tool" };

        // With no override, an id for both managers and both present, WinGet wins and the error is
        // null.
        Assert.Equal((PackageManager.WinGet, (string?)null), PackageInstaller.ChooseManager(both, null, Both));
        Assert.Equal(PackageManager.Chocolatey, PackageInstaller.ChooseManager(both, null, [PackageManager.Chocolatey]).Manager);
        Assert.Equal(PackageManager.Chocolatey, PackageInstaller.ChooseManager(chocoOnly, null, Both).Manager);
        // The app falls back to Chocolatey when WinGet is absent or has no id for it. An explicit
        // choice beats the default.
        Assert.Equal(PackageManager.Chocolatey, PackageInstaller.ChooseManager(both, PackageManager.Chocolatey, Both).Manager);
    }

    [Fact]
    public void AChosenManagerWithoutAnIdOrNotPresentFails()
    {
        var chocoOnly = new PackageInfo { Name = "Tool", Choco = "tool" };

        // Forcing WinGet for an app that has only a Chocolatey id gives no manager and an error
        // naming the app.
        var noId = PackageInstaller.ChooseManager(chocoOnly, PackageManager.WinGet, Both);
        // With no override and only WinGet present, an app that needs Chocolatey fails with an
        // error naming Chocolatey.
        var missing = PackageInstaller.ChooseManager(chocoOnly, null, [PackageManager.WinGet]);

        Assert.Null(noId.Manager);
        Assert.Contains("Tool", noId.Error);
        Assert.Null(missing.Manager);
        Assert.Contains("Chocolatey", missing.Error);
    }

    [Fact]
    public void ExitCodesMapToSuccessPerManager()
    {
        // Success codes differ per manager: 2 fails for WinGet but succeeds for Chocolatey. Beyond
        // 0, only the listed values are pinned.
        Assert.True(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, 0));
        Assert.True(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, unchecked((int)0x8A150061)));
        Assert.True(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, unchecked((int)0x8A15002B)));
        Assert.True(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, 3010));
        Assert.False(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, unchecked((int)0x8A150014)));
        Assert.False(PackageInstaller.IsSuccessExitCode(PackageManager.WinGet, 2));
        Assert.True(PackageInstaller.IsSuccessExitCode(PackageManager.Chocolatey, 2));
        Assert.False(PackageInstaller.IsSuccessExitCode(PackageManager.Chocolatey, 1));
    }

    [Fact]
    public void InstalledKeysComeFromWingetExportAndChocoList()
    {
        var catalog = new ApplicationRoot
        {
            ["7zip"] = new() { winget = "7zip.7zip", choco = "7zip" },
            ["firefox"] = new() { winget = "mozilla.firefox", choco = "firefox" },
            ["vlc"] = new() { winget = "VideoLAN.VLC", choco = "vlc" },
            ["nochoco"] = new() { winget = "Some.Tool", choco = "" }
        };

        // Reads a sample export that is copied next to the test binaries.
        var winget = PackageInstaller.ReadWinGetExport(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalogs", "winget-export.json")));
        // Parses pipe-separated name|version lines. "VLC" still yields the catalog key vlc, whose
        // id is "vlc", so matching ignores case. The manager's own line matches no key.
        var choco = PackageInstaller.ReadChocolateyList("chocolatey|2.4.3\r\nVLC|3.0.21\r\n7zip|24.9.0\r\n");

        // Order() sorts the keys, so the result's order is not part of the contract.
        Assert.Equal(new[] { "7zip", "firefox" }, PackageInstaller.FindInstalledKeys(catalog, PackageManager.WinGet, winget).Order());
        Assert.Equal(new[] { "7zip", "vlc" }, PackageInstaller.FindInstalledKeys(catalog, PackageManager.Chocolatey, choco).Order());
    }

    [Fact]
    public void SelectionKeepsOnlyCatalogKeysAndCanBeReplaced()
    {
        var selection = new PackageSelection();
        selection.SelectAll(["7zip", "vlc", "gone"]);

        // "gone" is not in the catalog and is dropped. firefox is allowed but was never selected,
        // so Retain does not add it.
        selection.Retain(["7zip", "vlc", "firefox"]);
        Assert.Equal(2, selection.Count);
        Assert.False(selection.Contains("gone"));

        // Replacing clears the earlier keys rather than adding to them.
        selection.ReplaceWith(["firefox"]);
        Assert.Equal(1, selection.Count);
        Assert.True(selection.Contains("firefox"));
        Assert.False(selection.Contains("7zip"));
    }
}
