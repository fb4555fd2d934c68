using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace WinOneShot.Localization;

/// <summary>
/// Looks up user-facing text in the strings files that ship beside the program. It is called from
/// pool threads, catch blocks and exception messages, so it never throws: a key found in no file
/// comes back as the key itself.
/// </summary>
internal static class LocalizationService
{
    internal const string FallbackCultureName = "en";

    /// <summary>
    /// One entry per culture name; a missing or unreadable file is cached as null so each culture
    /// is read from disk only once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>?> StringsByCulture =
        new(StringComparer.OrdinalIgnoreCase);

    internal static string StringsDirectory => Path.Combine(AppContext.BaseDirectory, "Localization", "Strings");

    public static string Get(string key, params object[] args)
    {
        string text = Find(key) ?? key;
        if (args is null || args.Length == 0)
        {
            return text;
        }

        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            // A translation with a broken placeholder still shows its text rather than failing
            // the caller.
            return text;
        }
    }

    /// <summary>
    /// Every key starting with the prefix in the strings of the current UI culture, its parents and
    /// English.
    /// </summary>
    internal static IEnumerable<string> GetKeys(string prefix)
    {
        return GetCultureNames()
            .SelectMany(name => Load(name)?.Keys ?? [])
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The current UI culture, then its parents ("pt-BR", then "pt"), then English.
    /// </summary>
    private static string? Find(string key)
    {
        foreach (string cultureName in GetCultureNames())
        {
            if (Load(cultureName)?.TryGetValue(key, out string? text) == true)
            {
                return text;
            }
        }

        return null;
    }

    private static IEnumerable<string> GetCultureNames()
    {
        for (CultureInfo culture = CultureInfo.CurrentUICulture;
            !string.IsNullOrEmpty(culture.Name);
            culture = culture.Parent)
        {
            yield return culture.Name;
        }

        yield return FallbackCultureName;
    }

    private static IReadOnlyDictionary<string, string>? Load(string cultureName)
    {
        return StringsByCulture.GetOrAdd(cultureName, name =>
        {
            try
            {
                string path = Path.Combine(StringsDirectory, name + ".json");
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        });
    }
}
