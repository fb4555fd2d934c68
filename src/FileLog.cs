using System.IO;
using System.Text;

namespace WinOneShot;

/// <summary>
/// Appends diagnostic lines to this session's log files in the program's log folder, the folder
/// that CurrentSessionLog records and SupportRequest reads back for a support report. It is called
/// inside catch blocks and at shutdown, so it never throws.
/// </summary>
internal static class FileLog
{
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Part of every file name this session writes, in the "session-{process id}-{start}" form that
    /// SupportRequest.DeleteExpiredSessionLogs reads the process id from; it keeps sessions from
    /// mixing their lines and lets a report read only this session's files.
    /// </summary>
    public static readonly string SessionFileToken =
        $"session-{Environment.ProcessId}-{DateTime.UtcNow:yyyyMMddHHmmss}";

    /// <summary>
    /// Settable only so that tests can point it at a folder of their own.
    /// </summary>
    internal static string LogDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinOneShot",
        "Logs");

    /// <summary>
    /// Callers whose text already carries a time stamp pass addTimestamp false; a line break is
    /// added unless the text already ends with one, so exception dumps are not followed by blank
    /// lines.
    /// </summary>
    public static bool TryAppend(string fileName, string text, bool addTimestamp = true, bool ensureLineBreak = true)
    {
        try
        {
            var line = new StringBuilder();
            if (addTimestamp)
            {
                line.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ");
            }

            line.Append(text);
            if (ensureLineBreak && !text.EndsWith('\n'))
            {
                line.Append(Environment.NewLine);
            }

            string path = Path.Combine(
                LogDirectory,
                $"{Path.GetFileNameWithoutExtension(fileName)}.{SessionFileToken}{Path.GetExtension(fileName)}");
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(path, line.ToString());
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
