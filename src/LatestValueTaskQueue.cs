namespace WinOneShot;

/// <summary>
/// Runs queued work one value at a time; values queued while a run is going collapse to the
/// latest, so a toggle flipped quickly several times applies only its final state. Each run is
/// onStart, work, onComplete on the caller's context; onComplete always follows an onStart that
/// was called, so the two can bracket UI state, and failures go to onError.
/// </summary>
internal sealed class LatestValueTaskQueue<T>
{
    private readonly Func<T, Task> work;
    private readonly Action<Exception> onError;
    private readonly Action onStart;
    private readonly Action onComplete;
    private readonly object syncRoot = new();
    private T pendingValue = default!;
    private bool hasPendingValue;
    private bool isRunning;

    public LatestValueTaskQueue(Func<T, Task> work, Action<Exception> onError, Action onStart, Action onComplete)
    {
        this.work = work;
        this.onError = onError;
        this.onStart = onStart;
        this.onComplete = onComplete;
    }

    public void Enqueue(T value)
    {
        lock (syncRoot)
        {
            pendingValue = value;
            hasPendingValue = true;
            if (isRunning)
            {
                return;
            }

            isRunning = true;
        }

        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        while (true)
        {
            T value;
            lock (syncRoot)
            {
                if (!hasPendingValue)
                {
                    isRunning = false;
                    return;
                }

                value = pendingValue;
                pendingValue = default!;
                hasPendingValue = false;
            }

            try
            {
                onStart();
                await work(value);
            }
            catch (Exception exception)
            {
                onError(exception);
            }

            try
            {
                onComplete();
            }
            catch (Exception exception)
            {
                onError(exception);
            }
        }
    }
}
