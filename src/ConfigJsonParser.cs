/*
 * Turns the text of each JSON catalog file into its typed root object and reports every failure as
 * a JsonException naming that file. Each public Parse method passes ParseCatalog its file name,
 * source-generated type info, a count function and a null-entry check. ParseCatalog first runs
 * NormalizeAndValidate, which normalizes the text, parses it once with comments and trailing
 * commas allowed, and requires an object at the root. It then deserializes the normalized text,
 * not the original, and rejects a null result, a catalog with no entries, and any entry whose
 * value is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace WinOneShot;

internal static class ConfigJsonParser
{
    public static ApplicationRoot ParseApplications(string text) =>
        ParseCatalog(
            "applications.json",
            text,
            WinOneShotJsonContext.Default.ApplicationRoot,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    public static FeatureRoot ParseFeatures(string text) =>
        ParseCatalog(
            "feature.json",
            text,
            WinOneShotJsonContext.Default.FeatureRoot,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    public static Root ParseTweaks(string text) =>
        ParseCatalog(
            "tweaks.json",
            text,
            WinOneShotJsonContext.Default.Root,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    public static DnsRoot ParseDns(string text) =>
        ParseCatalog(
            "dns.json",
            text,
            WinOneShotJsonContext.Default.DnsRoot,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    public static AppxRoot ParseAppx(string text) =>
        ParseCatalog(
            "appx.json",
            text,
            WinOneShotJsonContext.Default.AppxRoot,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    public static PresetRoot ParsePresets(string text) =>
        ParseCatalog(
            "preset.json",
            text,
            WinOneShotJsonContext.Default.PresetRoot,
            catalog => catalog.Count,
            catalog => catalog.Any(entry => entry.Value is null));

    /// <summary>
    /// Returns the normalized text, not the parsed document, so callers can deserialize exactly
    /// what was checked here; the document exists only for the root-kind check and is disposed on
    /// return.
    /// </summary>
    public static string NormalizeAndValidate(string fileName, string text)
    {
        var normalized = JsonTextNormalizer.Normalize(text);
        using var document = JsonDocument.Parse(normalized, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });
        // An array or scalar root is rejected here, before deserialization, so the error says what
        // is wrong instead of reporting a type mismatch.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"{fileName} must contain a JSON object.");
        }

        return normalized;
    }

    private static TCatalog ParseCatalog<TCatalog>(
        string fileName,
        string text,
        JsonTypeInfo<TCatalog> typeInfo,
        Func<TCatalog, int> getCount,
        Func<TCatalog, bool> containsNullEntry)
        where TCatalog : class
    {
        try
        {
            var normalized = NormalizeAndValidate(fileName, text);
            // The error message is built only when deserialization yields null, as it does for a
            // literal null root.
            var catalog = JsonSerializer.Deserialize(normalized, typeInfo)
                ?? throw new JsonException($"{fileName} deserialized to null.");

            // The order matters: an empty catalog "{}" is reported as having no entries before the
            // null-entry check runs.
            if (getCount(catalog) == 0)
            {
                throw new JsonException($"{fileName} does not contain any entries.");
            }

            if (containsNullEntry(catalog))
            {
                throw new JsonException($"{fileName} contains a null entry.");
            }

            return catalog;
        }
        catch (JsonException exception)
        {
            // JsonExceptions thrown above already name the file, so their messages gain a second
            // "Failed to parse" prefix; the original exception is kept as the inner exception.
            throw new JsonException($"Failed to parse {fileName}: {exception.Message}", exception);
        }
    }
}
