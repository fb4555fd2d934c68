/*
 * Holds one process-wide log buffer with default limits, which Write appends to and Snapshot reads
 * back, alongside a start time fixed once per process. Initialize captures start checkpoints of
 * the persistent logs for a directory and file token, and keeps both for later reads.
 */
namespace WinOneShot;

/// <summary>
/// Captures the bounded diagnostic log shared by all software features.
/// </summary>
internal static class CurrentSessionLog
{
    private static readonly DateTimeOffset SessionStartedAt =
        DateTimeOffset.UtcNow;
    private static readonly SessionLogBuffer Buffer = new();
    /// <summary>
    /// Before Initialize runs, readers see an empty checkpoint set that is flagged as complete and
    /// has case-insensitive keys.
    /// </summary>
    private static SupportLogCheckpointSnapshot persistentLogStartCheckpoints =
        new(
            new Dictionary<string, SupportLogCheckpoint>(
                StringComparer.OrdinalIgnoreCase),
            IsComplete: true);
    private static string persistentLogFileToken = string.Empty;

    public static DateTimeOffset StartedAtUtc => SessionStartedAt;

    public static SupportLogCheckpointSnapshot
        PersistentLogStartCheckpoints => persistentLogStartCheckpoints;

    public static string PersistentLogFileToken => persistentLogFileToken;

    public static void Initialize(string logDirectory, string fileNameToken)
    {
        persistentLogStartCheckpoints =
            SupportRequest.CaptureLogStartCheckpoints(
                logDirectory,
                fileNameToken);
        persistentLogFileToken = fileNameToken;
    }

    public static void Write(string area, string message)
    {
        Buffer.Write(area, message);
    }

    public static string Snapshot()
    {
        return Buffer.Snapshot();
    }
}
