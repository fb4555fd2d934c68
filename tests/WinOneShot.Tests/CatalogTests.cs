using System.Globalization;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WinOneShot.Tests;

/// <summary>
/// Parses each sample catalog copied beside the test assembly and checks one distinctive value per
/// file, so a format change in any catalog fails here.
/// </summary>
public class CatalogTests
{
    /// <summary>
    /// Decoded without dropping a byte-order mark, as downloaded text may hold one.
    /// </summary>
    private static string Sample(string fileName) =>
        Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Catalogs", fileName)));

    [Fact]
    public void EachCatalogLoadsInTheRealFormat()
    {
        var applications = ConfigJsonParser.ParseApplications(Sample("applications.json"));
        var tweaks = ConfigJsonParser.ParseTweaks(Sample("tweaks.json"));
        var features = ConfigJsonParser.ParseFeatures(Sample("feature.json"));
        var dns = ConfigJsonParser.ParseDns(Sample("dns.json"));
        var appx = ConfigJsonParser.ParseAppx(Sample("appx.json"));
        var presets = ConfigJsonParser.ParsePresets(Sample("preset.json"));

        Assert.Equal("7zip.7zip", applications["7zip"].winget);
        Assert.True(applications["7zip"].foss);
        // Carriage returns are removed before comparing, so the check holds whether the sample was
        // saved with CRLF or LF line endings.
        Assert.Contains("Invoke-WinUtilExplorerUpdate\n", tweaks["WPFToggleDarkMode"].InvokeScript![0].Replace("\r", ""));
        Assert.Equal("<RemoveEntry>", tweaks["WPFTweaksActivity"].registry![0].OriginalValue);
        Assert.Equal(new[] { "Enabled", "Disabled (Compatibility)", "Fully Disabled" }, tweaks["WPFMultiplaneOverlay"].registry![0].Values.Keys);
        Assert.Empty(tweaks["WPFAddUltPerf"].ComboDescriptions);
        Assert.Equal("Automatic", tweaks["WPFTweaksServices"].service![0].OriginalType);
        Assert.Equal("netsh winsock reset\nnetsh int ip reset", features["WPFFixesNetwork"].InvokeScript![0].Replace("\r", ""));
        Assert.Equal(new[] { "Containers-DisposableClientVM" }, features["WPFFeaturesSandbox"].feature);
        Assert.Equal("8.8.8.8", dns["google"].Primary);
        Assert.Equal("Microsoft Apps", appx["WPFAppxMicrosoft_WindowsFeedbackHub"].Category);
        // A missing store id comes back as an empty string, not null.
        Assert.Equal(string.Empty, appx["WPFAppxMicrosoft_Solitaire"].StoreId);
        Assert.Equal(2, presets["standard"].Length);
    }

    [Fact]
    public void EmptyCatalogsAndNullEntriesAreRefusedWithTheFileName()
    {
        // An object with no entries is refused like malformed JSON, and the message must name the
        // file so the failing catalog can be told apart.
        var empty = Assert.Throws<JsonException>(() => ConfigJsonParser.ParseDns("{}"));
        var nullEntry = Assert.Throws<JsonException>(() => ConfigJsonParser.ParseAppx("""{ "WPFAppxBroken": null }"""));
        // A top-level array is refused even though it is valid JSON.
        var notObject = Assert.Throws<JsonException>(() => ConfigJsonParser.ParsePresets("[]"));

        Assert.Contains("dns.json", empty.Message);
        Assert.Contains("appx.json", nullEntry.Message);
        Assert.Contains("preset.json", notObject.Message);
    }

    [Fact]
    public void TranslationIsUsedOnlyWhileItsSourceTextIsUnchanged()
    {
        var catalog = ConfigJsonParser.ParseApplications(Sample("applications.json"));
        // The test writes into a "de" folder while setting the culture to "de-DE" below, so it
        // relies on the neutral language folder being found.
        string folder = Path.Combine(AppContext.BaseDirectory, "Localization", "Catalogs", "de");
        Directory.CreateDirectory(folder);
        var translations = new Dictionary<string, Dictionary<string, CatalogTranslation>>
        {
            ["7zip"] = new()
            {
                ["category"] = new() { Text = "Werkzeuge", SourceHash = CatalogLocalization.ComputeHash("Utilities") },
                ["description"] = new() { Text = "Veraltet", SourceHash = CatalogLocalization.ComputeHash("an older description") }
            }
        };
        File.WriteAllText(Path.Combine(folder, "applications.json"), JsonSerializer.Serialize(translations));
        // The culture is restored in finally so that a failing Apply cannot leave later tests
        // running in German.
        CultureInfo previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
            CatalogLocalization.Apply(catalog);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }

        Assert.Equal("Werkzeuge", catalog["7zip"].DisplayCategory);
        Assert.Equal(catalog["7zip"].description, catalog["7zip"].DisplayDescription);
        // An entry without a translation keeps its own category.
        Assert.Equal("Games", catalog["esde"].DisplayCategory);
    }

    [Fact]
    public void TweaksAreSortedIntoControlsByTheirType()
    {
        // ToDictionary throws on a duplicate name, so this also checks that each tweak yields at
        // most one control.
        var definitions = TweakControlCatalog.Create(ConfigJsonParser.ParseTweaks(Sample("tweaks.json")))
            .ToDictionary(definition => definition.Name);

        Assert.Equal(TweakControlKind.Checkbox, definitions["WPFTweaksActivity"].Kind);
        Assert.Equal(TweakControlKind.Checkbox, definitions["WPFTweaksServices"].Kind);
        Assert.Equal(TweakControlKind.Toggle, definitions["WPFToggleDarkMode"].Kind);
        Assert.Equal(TweakControlKind.Button, definitions["WPFAddUltPerf"].Kind);
        Assert.Equal(TweakControlKind.ComboBox, definitions["WPFMultiplaneOverlay"].Kind);
        Assert.Equal(new[] { "Enabled", "Disabled (Compatibility)", "Fully Disabled" }, definitions["WPFMultiplaneOverlay"].Options);
        // A checkbox with nothing to apply and a choice without choices are left out.
        Assert.False(definitions.ContainsKey("WPFTweaksNothing"));
        Assert.False(definitions.ContainsKey("WPFchangedns"));
    }

    [Fact]
    public void OnlyButtonsThatNameAPanelAreLegacyPanels()
    {
        var features = ConfigJsonParser.ParseFeatures(Sample("feature.json"));

        Assert.True(LegacyPanelLauncher.IsLegacyPanel(features["WPFPanelControl"]));
        Assert.True(LegacyPanelLauncher.IsLegacyPanel(features["WPFPanelPrinter"]));
        Assert.True(LegacyPanelLauncher.IsLegacyPanel(features["WPFPanelRestore"]));
        Assert.False(LegacyPanelLauncher.IsLegacyPanel(features["WPFFixesNetwork"]));
        Assert.False(LegacyPanelLauncher.IsLegacyPanel(features["WPFFixesUpdate"]));
        Assert.False(LegacyPanelLauncher.IsLegacyPanel(features["WPFFeaturesSandbox"]));
    }
}
