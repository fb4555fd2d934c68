/*
 * Keeps recent timestamped log lines in a queue whose total size stays within a character limit,
 * counting one newline per line and dropping the oldest lines first. Writes and snapshots take the
 * same lock, so a snapshot never sees a half-applied trim.
 */
namespace WinOneShot;

/// <summary>
/// Retains recent diagnostic messages without allowing support logs to grow without bound.
/// </summary>
internal sealed class SessionLogBuffer
{
    public const int DefaultMaximumCharacters = 65_536;

    private readonly int maximumCharacters;
    private readonly Func<DateTimeOffset> getTimestamp;
    private readonly object syncRoot = new();
    private readonly Queue<string> entries = new();
    private int retainedCharacters;

    public SessionLogBuffer(
        int maximumCharacters = DefaultMaximumCharacters,
        Func<DateTimeOffset>? getTimestamp = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);

        this.maximumCharacters = maximumCharacters;
        this.getTimestamp = getTimestamp ?? (() => DateTimeOffset.Now);
    }

    public void Write(string area, string message)
    {
        DateTimeOffset timestamp = getTimestamp();
        string prefix =
            $"[{timestamp:yyyy-MM-dd HH:mm:ss zzz}] [{area}] ";
        string line = prefix + message;
        // Reserves room for the newline counted after each line. Math.Max keeps at least one
        // character when the limit is smaller than a newline.
        int maximumEntryLength = Math.Max(
            1,
            maximumCharacters - Environment.NewLine.Length);

        // An overlong line is replaced rather than cut, so none of its text is kept in part.
        if (line.Length > maximumEntryLength)
        {
            const string replacement = "[oversized entry omitted for privacy]";
            line = prefix + replacement;
            if (line.Length > maximumEntryLength)
            {
                line = replacement[
                    ..Math.Min(replacement.Length, maximumEntryLength)];
            }
        }

        lock (syncRoot)
        {
            entries.Enqueue(line);
            retainedCharacters += line.Length + Environment.NewLine.Length;
            // Keeping at least one entry lets the newest line survive even when its counted size
            // alone exceeds the limit. For example, with a limit of 1 and a two-character newline,
            // the line is cut to 1 character and counts as 3, but it is still retained.
            while (retainedCharacters > maximumCharacters &&
                entries.Count > 1)
            {
                string removed = entries.Dequeue();
                retainedCharacters -=
                    removed.Length + Environment.NewLine.Length;
            }
        }
    }

    public string Snapshot()
    {
        lock (syncRoot)
        {
            return string.Join(Environment.NewLine, entries);
        }
    }
}
