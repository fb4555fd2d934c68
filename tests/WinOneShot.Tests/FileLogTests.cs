using Xunit;

namespace WinOneShot.Tests;

/// <summary>
/// FileLog's folder is process-wide, so every test that moves it lives in this one class.
/// </summary>
public class FileLogTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("winoneshot-filelog-").FullName;
    private readonly string previousDirectory = FileLog.LogDirectory;

    public FileLogTests() => FileLog.LogDirectory = directory;

    public void Dispose()
    {
        FileLog.LogDirectory = previousDirectory;
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void LinesGoToThisSessionsFileAndIntoTheSupportReport()
    {
        DateTimeOffset startedAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        var checkpoints = SupportRequest.CaptureLogStartCheckpoints(directory, FileLog.SessionFileToken);

        Assert.True(FileLog.TryAppend("winoneshot_ui.log", "Loading a section failed."));
        Assert.True(FileLog.TryAppend("winoneshot_changes.log", "[2026-12-14 10:00:00] [Tweaks] Applied", false, true));

        string file = Assert.Single(Directory.GetFiles(directory, "winoneshot_changes.*.log"));
        Assert.Equal("[2026-12-14 10:00:00] [Tweaks] Applied" + Environment.NewLine, File.ReadAllText(file));
        Assert.Contains("Loading a section failed.", SupportRequest.ReadRecentLogs(directory, startedAt, checkpoints, FileLog.SessionFileToken));
    }

    [Fact]
    public void AnUnwritableFolderIsReportedNotThrown()
    {
        string blocker = Path.Combine(directory, "not-a-folder");
        File.WriteAllText(blocker, string.Empty);
        FileLog.LogDirectory = blocker;

        Assert.False(FileLog.TryAppend("winoneshot_ui.log", "lost"));
    }
}
