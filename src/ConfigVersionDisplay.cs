/*
 * Returns the trimmed version, or the fallback when blank or null.
 */
namespace WinOneShot;

internal static class ConfigVersionDisplay
{
    public static string Format(string version, string fallback) =>
        string.IsNullOrWhiteSpace(version)
            ? fallback
            : version.Trim();
}
