/*
 * Fills the localized category, description and content fields of four catalog kinds from
 * per-culture JSON translation files. Each translation records a SHA-256 hash of the English text
 * it was made from, and it is used only while that hash still matches the current source text.
 * Otherwise the localized field is set to null. Translation files are loaded on first use per
 * culture and catalog pair and kept in a process-wide cache, including files that are missing or
 * unreadable.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WinOneShot;

internal static class CatalogLocalization
{
    /// <summary>
    /// Keyed "culture|catalog" case-insensitively, e.g. "de-AT|tweaks". Entries are never removed,
    /// so a file that failed to load is not retried until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TranslationCacheEntry> TranslationCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Overwrites the localized fields of every entry. The catalog key plus the field name from
    /// nameof form the lookup path inside the translation file.
    /// </summary>
    public static void Apply(ApplicationRoot catalog)
    {
        foreach (var item in catalog)
        {
            item.Value.LocalizedCategory = Translate("applications", item.Key, nameof(PackageApplication.category), item.Value.category);
            item.Value.LocalizedDescription = Translate("applications", item.Key, nameof(PackageApplication.description), item.Value.description);
        }
    }

    public static void Apply(FeatureRoot catalog)
    {
        foreach (var item in catalog)
        {
            item.Value.LocalizedContent = Translate("feature", item.Key, nameof(FeatureDefinition.Content), item.Value.Content);
            item.Value.LocalizedDescription = Translate("feature", item.Key, nameof(FeatureDefinition.Description), item.Value.Description);
            item.Value.LocalizedCategory = Translate("feature", item.Key, nameof(FeatureDefinition.category), item.Value.category);
        }
    }

    public static void Apply(Root catalog)
    {
        foreach (var item in catalog)
        {
            item.Value.LocalizedContent = Translate("tweaks", item.Key, nameof(WPFTweaks.Content), item.Value.Content);
            item.Value.LocalizedDescription = Translate("tweaks", item.Key, nameof(WPFTweaks.Description), item.Value.Description);
            item.Value.LocalizedCategory = Translate("tweaks", item.Key, nameof(WPFTweaks.category), item.Value.category);
        }
    }

    public static void Apply(AppxRoot catalog)
    {
        foreach (var item in catalog)
        {
            item.Value.LocalizedContent = Translate("appx", item.Key, nameof(AppxDefinition.Content), item.Value.Content);
            item.Value.LocalizedDescription = Translate("appx", item.Key, nameof(AppxDefinition.Description), item.Value.Description);
            item.Value.LocalizedCategory = Translate("appx", item.Key, nameof(AppxDefinition.Category), item.Value.Category);
        }
    }

    private static string? Translate(string catalogName, string entryKey, string fieldName, string sourceText)
    {
        // Any English UI culture, such as en-GB, skips lookup. Blank source text also skips
        // lookup.
        if (string.IsNullOrWhiteSpace(sourceText) ||
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Tries the specific culture before its parents, e.g. de-AT then de. The first valid match
        // wins.
        foreach (var cultureName in GetCultureFallbacks(CultureInfo.CurrentUICulture))
        {
            var translations = LoadTranslations(cultureName, catalogName);
            // The hash is recomputed for each candidate culture. A mismatch means the English text
            // changed after translation, so that culture is skipped.
            if (translations is not null &&
                translations.TryGetValue(entryKey, out var entry) &&
                entry.TryGetValue(fieldName, out var translation) &&
                !string.IsNullOrWhiteSpace(translation.Text) &&
                string.Equals(translation.SourceHash, ComputeHash(sourceText), StringComparison.OrdinalIgnoreCase))
            {
                return translation.Text;
            }
        }

        return null;
    }

    private static IEnumerable<string> GetCultureFallbacks(CultureInfo culture)
    {
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidate = culture;
        // Stops at the invariant culture, whose Name is empty. The set keeps a name from being
        // yielded twice.
        while (!string.IsNullOrWhiteSpace(candidate.Name))
        {
            if (emitted.Add(candidate.Name))
            {
                yield return candidate.Name;
            }

            candidate = candidate.Parent;
        }
    }

    private static CatalogTranslationRoot? LoadTranslations(string cultureName, string catalogName)
    {
        var cacheKey = cultureName + "|" + catalogName;
        // GetOrAdd may run this factory more than once under concurrency, but only one result is
        // stored per key.
        return TranslationCache.GetOrAdd(cacheKey, _ =>
        {
            // Resolves relative to the application directory, e.g.
            // Localization/Catalogs/de/tweaks.json.
            var translationFilePath = Path.Combine(
                AppContext.BaseDirectory,
                "Localization",
                "Catalogs",
                cultureName,
                catalogName + ".json");

            if (!File.Exists(translationFilePath))
            {
                return new TranslationCacheEntry(null);
            }

            try
            {
                return new TranslationCacheEntry(JsonSerializer.Deserialize(
                    File.ReadAllText(translationFilePath),
                    WinOneShotJsonContext.Default.CatalogTranslationRoot));
            }
            catch (JsonException)
            {
                // Malformed JSON is cached as having no translations rather than failing the whole
                // catalog.
                return new TranslationCacheEntry(null);
            }
            catch (IOException)
            {
                return new TranslationCacheEntry(null);
            }
            catch (UnauthorizedAccessException)
            {
                return new TranslationCacheEntry(null);
            }
        }).Translations;
    }

    internal static string ComputeHash(string value)
    {
        // Produces 64 lowercase hex characters from the UTF-8 bytes. Stored hashes are compared
        // case-insensitively.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Wrapping the result lets a null translation set be cached as a real dictionary value.
    /// </summary>
    private sealed record TranslationCacheEntry(CatalogTranslationRoot? Translations);
}
