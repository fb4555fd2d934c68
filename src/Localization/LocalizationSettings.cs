using System.Globalization;
using System.IO;

namespace WinOneShot.Localization;

/// <summary>
/// The language the user chose, kept for this user of the unpackaged program; App applies it as
/// the UI culture at start, so a change takes effect after a restart.
/// </summary>
internal static class LocalizationSettings
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinOneShot",
        "language.txt");

    /// <summary>
    /// The cultures that ship a strings file.
    /// </summary>
    public static IEnumerable<string> SupportedCultureNames
    {
        get
        {
            if (!Directory.Exists(LocalizationService.StringsDirectory))
            {
                return [];
            }

            return Directory.EnumerateFiles(LocalizationService.StringsDirectory, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => TryGetCulture(name) is not null)
                .Select(name => name!)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Null means the system's culture: nothing saved, or a saved name that is no longer valid.
    /// </summary>
    public static string? GetSavedCultureName()
    {
        try
        {
            return File.Exists(SettingsPath) ? TryGetCulture(File.ReadAllText(SettingsPath).Trim())?.Name : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void SaveCulture(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            File.Delete(SettingsPath);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, cultureName.Trim());
    }

    private static CultureInfo? TryGetCulture(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        try
        {
            return CultureInfo.GetCultureInfo(name, predefinedOnly: true);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
