/*
 * Tests the two log buffers and the UI text trimming. The session buffer is capped in characters,
 * drops its oldest entries and hides an entry too big to fit. The UI buffer gathers writes over a
 * delay and hands them on as one batch.
 */
using Xunit;

namespace WinOneShot.Tests;

public class LogBufferTests
{
    private static readonly DateTimeOffset Time = new(2026, 12, 14, 9, 30, 0, TimeSpan.Zero);

    [Fact]
    public void SessionLogDropsTheOldestEntriesPastItsLimit()
    {
        // A fixed clock makes every timestamp in the snapshot predictable.
        var buffer = new SessionLogBuffer(200, () => Time);

        for (var index = 0; index < 10; index++)
        {
            buffer.Write("Tweaks", $"message {index}");
        }

        string snapshot = buffer.Snapshot();
        Assert.True(snapshot.Length <= 200);
        Assert.Contains("[2026-12-14 09:30:00 +00:00] [Tweaks] message 9", snapshot);
        Assert.DoesNotContain("message 0", snapshot);
    }

    [Fact]
    public void SessionLogOmitsAnOversizedEntryWhole()
    {
        var buffer = new SessionLogBuffer(120, () => Time);

        // The entry is replaced by a marker, not cut short, so none of its text reaches the
        // snapshot.
        buffer.Write("Support", "secret " + new string('x', 200));

        string snapshot = buffer.Snapshot();
        Assert.EndsWith("[oversized entry omitted for privacy]", snapshot);
        Assert.DoesNotContain("secret", snapshot);
    }

    [Fact]
    public async Task UiLogBufferHandsMessagesOnInOneBatch()
    {
        var batches = new List<string>();
        var delivered = new TaskCompletionSource();
        var buffer = new UiLogBuffer(
            action => action(),
            batch => { batches.Add(batch); delivered.TrySetResult(); },
            TimeSpan.FromMilliseconds(100));

        buffer.Write("first");
        buffer.Write("second");
        // The timeout makes the test fail instead of hanging if no batch is ever delivered.
        await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal($"first{Environment.NewLine}second{Environment.NewLine}", Assert.Single(batches));
    }

    [Fact]
    public void UiLogTextKeepsWholeLinesWithinItsLimit()
    {
        // Limit 14: the joined text is 22 characters, and dropping the first whole line leaves 13.
        // In the second case the limit is 6, so even the new batch's "head" line goes, leaving 5.
        Assert.Equal("line two\nnew\n", UiLogText.AppendBatch("line one\nline two\n", "new\n", 14));
        Assert.Equal("tail\n", UiLogText.AppendBatch("old\n", "head\ntail\n", 6));
    }
}
