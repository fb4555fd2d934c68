/*
 * Checks the string lookup: arguments are formatted in, an unknown key comes back unchanged, and a
 * culture falls back to its parent and then to English. A scan of the C# sources checks that every
 * key the app uses exists in the English file. Culture changes go through a disposable scope that
 * restores the previous UI culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using WinOneShot.Localization;
using Xunit;

namespace WinOneShot.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Climbs five folders from the test output folder to the repository's src folder, so this
    /// depends on the build output layout.
    /// </summary>
    private static readonly string SourceDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));

    [Fact]
    public void ArgumentsAreFormattedIntoTheEnglishText()
    {
        using var culture = new UiCulture("en-US");

        Assert.Equal("Version 2.1.0 is available.", LocalizationService.Get("Updater.Available", "2.1.0"));
        // An unknown key is returned as is, even when an argument is passed.
        Assert.Equal("No.Such.Key", LocalizationService.Get("No.Such.Key", 1));
    }

    [Fact]
    public void CultureLooksAtItsParentThenEnglish()
    {
        string german = Path.Combine(LocalizationService.StringsDirectory, "de.json");
        // The file goes into the real strings folder. The finally block removes it even when an
        // assertion fails, so later tests never see it.
        File.WriteAllText(german, """{ "Common.Cancel": "Abbrechen" }""");
        try
        {
            using var swiss = new UiCulture("de-CH");
            Assert.Equal("Abbrechen", LocalizationService.Get("Common.Cancel"));
            // de-CH has no file, so its parent de supplies Cancel. OK is missing from de as well,
            // so it comes from English.
            Assert.Equal("OK", LocalizationService.Get("Common.OK"));

            using var french = new UiCulture("fr-FR");
            // fr-FR and its parent have no file, so the text comes straight from English.
            Assert.Equal("Cancel", LocalizationService.Get("Common.Cancel"));
        }
        finally
        {
            File.Delete(german);
        }
    }

    [Fact]
    public void EveryKeyTheCodePassesIsInTheEnglishFile()
    {
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(LocalizationService.StringsDirectory, "en.json")))!;
        string[] sources = Directory.EnumerateFiles(SourceDirectory, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .Select(File.ReadAllText)
            .ToArray();
        // Matches a quoted literal of two or more dot-joined capitalized parts, such as
        // "Common.Cancel". Group 1 is the first part.
        var keyLiteral = new Regex("\"([A-Z][A-Za-z0-9]*)((?:\\.[A-Z][A-Za-z0-9]*)+)\"");
        // The areas are the first parts of the keys passed straight to Get; every literal of such an
        // area is a key, including those chosen in a ternary or handed on through a parameter.
        var areas = sources
            .SelectMany(source => Regex.Matches(source, "LocalizationService\\.Get\\(\\s*\"([A-Z][A-Za-z0-9]*)\\."))
            .Select(match => match.Groups[1].Value)
            .ToHashSet();

        // A literal counts only when its first part is a known area, so unrelated dotted strings
        // in the code are ignored.
        string[] missing = sources
            .SelectMany(source => keyLiteral.Matches(source))
            .Where(match => areas.Contains(match.Groups[1].Value))
            .Select(match => match.Value.Trim('"'))
            .Where(key => !english.ContainsKey(key))
            .Distinct()
            .ToArray();

        // Makes sure the scan actually found code, so a wrong SourceDirectory cannot let the Empty
        // check pass with nothing scanned.
        Assert.True(areas.Count > 5);
        Assert.Empty(missing);
    }

    private sealed class UiCulture : IDisposable
    {
        /// <summary>
        /// Captured when the scope is created, before the constructor changes the culture.
        /// </summary>
        private readonly CultureInfo previous = CultureInfo.CurrentUICulture;

        public UiCulture(string name) => CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(name);

        public void Dispose() => CultureInfo.CurrentUICulture = previous;
    }
}
