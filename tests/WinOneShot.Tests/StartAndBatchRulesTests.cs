/*
 * Pins down four small startup and batch rules: how an elevated restart builds its start info,
 * case-insensitive service lookup, whether a cancelled tweak batch still reports, and when an undo
 * counts as failed.
 */
using Xunit;

namespace WinOneShot.Tests;

public class StartAndBatchRulesTests
{
    [Fact]
    public void ElevatedRestartSkipsTheProgramPathButForwardsEverythingUnderDotnet()
    {
        // When the process path is the program itself, the first argument repeats that path and is
        // dropped. Under a dotnet host, the first argument is the assembly and is forwarded with
        // the rest.
        var direct = ElevationLauncher.CreateStartInfo("/apps/WinOneShot.exe", new[] { "/apps/WinOneShot.exe", "--debug" });
        var hosted = ElevationLauncher.CreateStartInfo("/usr/bin/dotnet", new[] { "WinOneShot.dll", "--debug" });

        Assert.Equal("runas", direct.Verb);
        Assert.True(direct.UseShellExecute);
        Assert.Equal(new[] { "--debug" }, direct.ArgumentList);
        Assert.Equal(new[] { "WinOneShot.dll", "--debug" }, hosted.ArgumentList);
        // A null process path gives nothing to restart, so the call is expected to throw instead
        // of building start info.
        Assert.Throws<InvalidOperationException>(() => ElevationLauncher.CreateStartInfo(null, Array.Empty<string>()));
    }

    [Fact]
    public void ServiceNamesResolveIgnoringCase()
    {
        var installed = new[] { "wuauserv", "DiagTrack" };

        Assert.Equal("DiagTrack", ServiceNameResolver.Resolve("diagtrack", installed));
        Assert.Null(ServiceNameResolver.Resolve("Missing", installed));
        // A whitespace-only name is expected to match no service at all.
        Assert.Null(ServiceNameResolver.Resolve(" ", installed));
    }

    [Fact]
    public void CancelledBatchWithBackgroundWorkReportsNothing()
    {
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        var reports = new List<bool>();

        // With the token already cancelled, a callback returning true makes the call throw and add
        // no report. One returning false lets it report, so the list ends with exactly one false.
        Assert.Throws<OperationCanceledException>(() =>
            TweakBatchCancellation.ReportTerminal(new object(), () => true, cancellation.Token, reports.Add));
        TweakBatchCancellation.ReportTerminal(new object(), () => false, cancellation.Token, reports.Add);

        Assert.Equal(new[] { false }, reports);
    }

    [Fact]
    public void UndoFailsOnlyWhenDefinedAndNotDoneOrNotSucceeded()
    {
        // Without undo definitions nothing can fail. With them, either skipping the operation or
        // its not succeeding is a failure.
        Assert.False(TweakUndoResult.IsFailure(hasUndoDefinitions: false, performedUndoOperation: false, operationSucceeded: false));
        Assert.False(TweakUndoResult.IsFailure(true, true, true));
        Assert.True(TweakUndoResult.IsFailure(true, false, true));
        Assert.True(TweakUndoResult.IsFailure(true, true, false));
    }
}
