using System.Collections.Concurrent;

namespace WinOneShot;

/// <summary>
/// Coalesces high-frequency debug messages before marshaling them to a UI
/// textbox. Logging remains asynchronous and cannot block the worker behind a
/// slow renderer.
/// </summary>
internal sealed class UiLogBuffer
{
    private static readonly TimeSpan DefaultFlushDelay = TimeSpan.FromMilliseconds(50);

    private readonly ConcurrentQueue<string> messages = new();
    private readonly Action<Action> dispatch;
    private readonly Action<string> appendBatch;
    private readonly TimeSpan flushDelay;
    /// <summary>
    /// 1 while a flush is pending; makes sure only one delayed flush is scheduled at a time.
    /// </summary>
    private int flushScheduled;

    public UiLogBuffer(
        Action<Action> dispatch,
        Action<string> appendBatch,
        TimeSpan? flushDelay = null)
    {
        this.dispatch = dispatch;
        this.appendBatch = appendBatch;
        this.flushDelay = flushDelay ?? DefaultFlushDelay;
    }

    public void Write(string message)
    {
        messages.Enqueue(message);
        ScheduleFlush();
    }

    private void ScheduleFlush()
    {
        // Only the caller that changes 0 to 1 schedules; others rely on the pending flush to pick
        // up their message.
        if (Interlocked.CompareExchange(ref flushScheduled, 1, 0) != 0)
        {
            return;
        }

        _ = DispatchFlushAsync();
    }

    private async Task DispatchFlushAsync()
    {
        try
        {
            // The delay lets messages written in the meantime share one batch and one dispatch.
            await Task.Delay(flushDelay).ConfigureAwait(false);
            dispatch(Flush);
        }
        catch
        {
            // Logging must never destabilize the operation being observed.
            Interlocked.Exchange(ref flushScheduled, 0);
            // If dispatch throws, the flag is cleared and messages still queued get another
            // attempt.
            if (!messages.IsEmpty)
            {
                ScheduleFlush();
            }
        }
    }

    private void Flush()
    {
        var batch = new System.Text.StringBuilder();
        // Drains everything queued, including messages written after this flush was scheduled.
        while (messages.TryDequeue(out var message))
        {
            batch.AppendLine(message);
        }

        try
        {
            if (batch.Length > 0)
            {
                appendBatch(batch.ToString());
            }
        }
        catch
        {
            // The textbox may already be torn down during shutdown.
        }
        finally
        {
            // The flag is cleared before re-checking the queue, so a message enqueued during the
            // append is not left without a flush.
            Interlocked.Exchange(ref flushScheduled, 0);
            if (!messages.IsEmpty)
            {
                ScheduleFlush();
            }
        }
    }
}
