using System.Text.Json.Serialization;

namespace WinOneShot;

// The six downloaded catalog files and their translation files. Property names keep the casing
// of the catalog's JSON, which CatalogLocalization also uses (through nameof) as translation field
// names. The Localized members are filled by CatalogLocalization and the Display members show the
// translation when there is one; neither is read from JSON.

/// <summary>applications.json: catalog key to application.</summary>
internal sealed class ApplicationRoot : Dictionary<string, PackageApplication>;

/// <summary>tweaks.json: control name to tweak.</summary>
public sealed class Root : Dictionary<string, WPFTweaks>;

/// <summary>feature.json: control name to feature.</summary>
internal sealed class FeatureRoot : Dictionary<string, FeatureDefinition>;

/// <summary>dns.json: provider name, as the DNS tweak's choices spell it, ignoring case.</summary>
internal sealed class DnsRoot() : Dictionary<string, DnsProviderDefinition>(StringComparer.OrdinalIgnoreCase);

/// <summary>appx.json: control name to Store app.</summary>
internal sealed class AppxRoot : Dictionary<string, AppxDefinition>;

/// <summary>preset.json: preset name, such as "Standard", to the tweak keys it selects.</summary>
internal sealed class PresetRoot() : Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

/// <summary>A translation file: catalog entry key to field name to translated text.</summary>
internal sealed class CatalogTranslationRoot : Dictionary<string, Dictionary<string, CatalogTranslation>>;

/// <summary>
/// SourceHash is the hash of the English text the translation was made from, so a translation of
/// text that has since changed is not shown.
/// </summary>
internal sealed class CatalogTranslation
{
    public string Text { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
}

internal sealed class PackageApplication
{
    public string content { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
    public string category { get; set; } = string.Empty;
    public string link { get; set; } = string.Empty;
    public string winget { get; set; } = string.Empty;
    public string choco { get; set; } = string.Empty;
    public bool foss { get; set; }

    [JsonIgnore] public string? LocalizedCategory { get; set; }
    [JsonIgnore] public string? LocalizedDescription { get; set; }
    [JsonIgnore] public string DisplayCategory => LocalizedCategory ?? category;
    [JsonIgnore] public string DisplayDescription => LocalizedDescription ?? description;
}

public sealed class WPFTweaks
{
    public string Content { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string category { get; set; } = string.Empty;
    public string Order { get; set; } = string.Empty;

    /// <summary>Toggle, Combobox, Button or Checkbox; TweakControlCatalog reads it.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>The choices of a Combobox, separated by '|' or by spaces.</summary>
    public string ComboItems { get; set; } = string.Empty;

    public Dictionary<string, string> ComboDescriptions { get; set; } = new();
    public RegistryEntry[]? registry { get; set; }
    public ServiceEntry[]? service { get; set; }
    public ScheduledTaskEntry[]? ScheduledTask { get; set; }

    /// <summary>Store package name patterns removed with the tweak.</summary>
    public string[]? appx { get; set; }

    public string[]? InvokeScript { get; set; }
    public string[]? UndoScript { get; set; }

    [JsonIgnore] public string? LocalizedContent { get; set; }
    [JsonIgnore] public string? LocalizedDescription { get; set; }
    [JsonIgnore] public string? LocalizedCategory { get; set; }
    [JsonIgnore] public string DisplayContent => LocalizedContent ?? Content;
    [JsonIgnore] public string DisplayDescription => LocalizedDescription ?? Description;
    [JsonIgnore] public string DisplayCategory => LocalizedCategory ?? category;
}

public sealed class RegistryEntry
{
    /// <summary>A PowerShell-style path such as "HKLM:\SOFTWARE\...".</summary>
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>A RegistryValueKind name, such as DWord or String.</summary>
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;

    /// <summary>The value that undo restores; "&lt;RemoveEntry&gt;" means the value is deleted.</summary>
    public string OriginalValue { get; set; } = string.Empty;
    public string DefaultState { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;

    /// <summary>A Combobox tweak's value for each of its choices, in file order.</summary>
    public Dictionary<string, string> Values { get; set; } = new();
}

public sealed class ServiceEntry
{
    public string Name { get; set; } = string.Empty;
    public string StartupType { get; set; } = string.Empty;
    public string OriginalType { get; set; } = string.Empty;
}

public sealed class ScheduledTaskEntry
{
    /// <summary>The task's path, such as "\Microsoft\Windows\Feedback\Siuf\DmClient".</summary>
    public string Name { get; set; } = string.Empty;
}

internal sealed class FeatureDefinition
{
    public string Content { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string category { get; set; } = string.Empty;
    public string Order { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    /// <summary>The Windows optional feature names that DISM enables.</summary>
    public string[]? feature { get; set; }
    public string[]? InvokeScript { get; set; }

    [JsonIgnore] public string? LocalizedContent { get; set; }
    [JsonIgnore] public string? LocalizedDescription { get; set; }
    [JsonIgnore] public string? LocalizedCategory { get; set; }
    [JsonIgnore] public string DisplayContent => LocalizedContent ?? Content;
    [JsonIgnore] public string DisplayDescription => LocalizedDescription ?? Description;
    [JsonIgnore] public string DisplayCategory => LocalizedCategory ?? category;
}

internal sealed class DnsProviderDefinition
{
    public string Primary { get; set; } = string.Empty;
    public string Secondary { get; set; } = string.Empty;
    public string Primary6 { get; set; } = string.Empty;
    public string Secondary6 { get; set; } = string.Empty;
    public string DohTemplate { get; set; } = string.Empty;
}

internal sealed class AppxDefinition
{
    public string Content { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;

    /// <summary>A package name pattern; '*' is a wildcard (AppxDebloatCatalog.MatchesPackageName).</summary>
    public string PackageId { get; set; } = string.Empty;

    /// <summary>The Microsoft Store id that restores the app; empty when it cannot be restored.</summary>
    public string StoreId { get; set; } = string.Empty;

    [JsonIgnore] public string? LocalizedContent { get; set; }
    [JsonIgnore] public string? LocalizedDescription { get; set; }
    [JsonIgnore] public string? LocalizedCategory { get; set; }
    [JsonIgnore] public string DisplayContent => LocalizedContent ?? Content;
    [JsonIgnore] public string DisplayDescription => LocalizedDescription ?? Description;
    [JsonIgnore] public string DisplayCategory => LocalizedCategory ?? Category;
}
