using System.Globalization;

namespace WinOneShot;

/// <summary>
/// Turns the registry's CurrentVersion values into a readable name such as
/// "Windows 11 Pro 24H2 (build 26100.4349)".
/// </summary>
internal static class WindowsVersionFormatter
{
    private const int FirstWindows11Build = 22000;

    public static string Format(string? productName, string? displayVersion, string? build, int ubr, Version fallback)
    {
        string? name = productName?.Trim();
        string? buildText = build?.Trim();
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(buildText))
        {
            return $"Windows {fallback}";
        }

        // The registry still names Windows 11 "Windows 10" in ProductName; only the build tells
        // them apart.
        bool isWindows11 = int.TryParse(buildText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int buildNumber)
            && buildNumber >= FirstWindows11Build;
        if (string.IsNullOrEmpty(name))
        {
            name = isWindows11 ? "Windows 11" : "Windows";
        }
        else if (isWindows11 && name.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            name = "Windows 11" + name["Windows 10".Length..];
        }

        string text = string.IsNullOrWhiteSpace(displayVersion) ? name : $"{name} {displayVersion.Trim()}";
        if (string.IsNullOrEmpty(buildText))
        {
            return text;
        }

        return ubr > 0 ? $"{text} (build {buildText}.{ubr})" : $"{text} (build {buildText})";
    }
}
