/*
 * Tests support report building and log housekeeping against a temporary folder made per test
 * instance and deleted in Dispose. Reports must drop secrets, e-mail and IP addresses and user
 * names. Recent logs must be cut at checkpoints taken for this session. Expired session logs go
 * unless their process still runs, and Windows versions are named by build.
 */
using Xunit;

namespace WinOneShot.Tests;

public class SupportReportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("winoneshot-logs-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void ReportRedactsSecretsAndAddresses()
    {
        var environment = new SupportEnvironmentSnapshot("Windows 11 Pro", "Professional", "X64", "CPU", "16 GB", ".NET 10", "en-US");

        // Secrets and personal details are planted in the description, contact and log arguments.
        // The asserts require each one removed, while section labels and environment values
        // remain.
        string report = SupportRequest.BuildReport(
            "Install fails, password=hunter2",
            "Mail me at someone@example.org",
            "1.0.0",
            environment,
            @"Copied C:\Users\alice\Desktop\app.exe from 192.168.1.20 token: abc123",
            DateTimeOffset.Now);

        Assert.Contains("DESCRIPTION", report);
        Assert.Contains("Windows: Windows 11 Pro", report);
        Assert.DoesNotContain("hunter2", report);
        Assert.DoesNotContain("someone@example.org", report);
        Assert.DoesNotContain("alice", report);
        Assert.DoesNotContain("192.168.1.20", report);
        Assert.DoesNotContain("abc123", report);
    }

    [Fact]
    public void RecentLogsHoldOnlyWhatThisSessionWrote()
    {
        const string token = "session-42-20261214";
        string ours = Path.Combine(directory, $"winoneshot_ui.{token}.log");
        File.WriteAllText(ours, "before the session\n");
        File.WriteAllText(Path.Combine(directory, "winoneshot_ui.session-7-20261201.log"), "another session\n");
        DateTimeOffset startedAt = DateTimeOffset.UtcNow.AddMinutes(-1);

        // Checkpoints record where this session's log stood, so text written before the capture is
        // left out even though the file falls inside the time window.
        var checkpoints = SupportRequest.CaptureLogStartCheckpoints(directory, token);
        File.AppendAllText(ours, "during the session\n");
        // Only the file named with this session's token is read, and the other session's log is
        // ignored.
        string logs = SupportRequest.ReadRecentLogs(directory, startedAt, checkpoints, token);

        Assert.Contains("during the session", logs);
        Assert.DoesNotContain("before the session", logs);
        Assert.DoesNotContain("another session", logs);
        // Checkpoints marked incomplete yield empty text instead of any log content.
        Assert.Empty(SupportRequest.ReadRecentLogs(directory, startedAt, checkpoints with { IsComplete = false }, token));
    }

    [Fact]
    public void ExpiredLogsGoUnlessTheirProcessStillRuns()
    {
        DateTime cutoff = DateTime.UtcNow.AddDays(-7);
        // Session names carry a process id after "session-". Both 100 and 200 are older than the
        // cutoff, but the callback reports 200 as still running.
        string expired = WriteLog("winoneshot_ui.session-100-1.log", cutoff.AddDays(-1));
        string running = WriteLog("winoneshot_ui.session-200-1.log", cutoff.AddDays(-1));
        string current = WriteLog("winoneshot_ui.session-100-2.log", DateTime.UtcNow);
        string shared = WriteLog("winoneshot_ui.log", cutoff.AddDays(-1));

        // Expected outcome: the expired file of process 100 is deleted. The running one, the
        // recent one and the shared log without a session part are kept.
        SupportRequest.DeleteExpiredSessionLogs(directory, cutoff, processId => processId == 200);

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(running));
        Assert.True(File.Exists(current));
        Assert.True(File.Exists(shared));
    }

    [Fact]
    public void WindowsVersionNamesWindows11ByItsBuild()
    {
        var fallback = new Version(10, 0, 19045, 0);

        Assert.Equal("Windows 11 Pro 24H2 (build 26100.4349)", WindowsVersionFormatter.Format("Windows 10 Pro", "24H2", "26100", 4349, fallback));
        Assert.Equal("Windows 10 Pro 22H2 (build 19045.6216)", WindowsVersionFormatter.Format("Windows 10 Pro", "22H2", "19045", 6216, fallback));
        Assert.Equal("Windows 10.0.19045.0", WindowsVersionFormatter.Format(null, null, null, 0, fallback));
    }

    private string WriteLog(string name, DateTime lastWriteUtc)
    {
        string path = Path.Combine(directory, name);
        File.WriteAllText(path, "line\n");
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
        return path;
    }
}
