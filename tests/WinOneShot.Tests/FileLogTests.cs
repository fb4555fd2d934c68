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
        // As at start: the session's files are checkpointed, then written during the run; the
        // support page reads them back through what CurrentSessionLog recorded.
        File.WriteAllText(Path.Combine(directory, "winoneshot_ui.session-1-20200101000000.log"), "an earlier run\n");
        CurrentSessionLog.Initialize(FileLog.LogDirectory, FileLog.SessionFileToken);

        Assert.True(FileLog.TryAppend("winoneshot_ui.log", "Loading a section failed."));
        Assert.True(FileLog.TryAppend("winoneshot_changes.log", "[2026-12-14 10:00:00] [Tweaks] Applied", false, true));
        string logs = SupportRequest.ReadRecentLogs(FileLog.LogDirectory, CurrentSessionLog.StartedAtUtc,
            CurrentSessionLog.PersistentLogStartCheckpoints, CurrentSessionLog.PersistentLogFileToken);

        string file = Assert.Single(Directory.GetFiles(directory, "winoneshot_changes.*.log"));
        Assert.Equal("[2026-12-14 10:00:00] [Tweaks] Applied" + Environment.NewLine, File.ReadAllText(file));
        Assert.Contains("Loading a section failed.", logs);
        Assert.DoesNotContain("an earlier run", logs);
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
