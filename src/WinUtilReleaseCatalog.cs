/*
 * Filters a GitHub releases JSON array down to stable WinUtil releases with date-style tags,
 * orders them, and builds raw-content URLs for configuration files at either a release tag or the
 * live main branch. Parse keeps only non-draft, non-prerelease objects whose tag_name is a valid
 * YY.MM.DD tag at or above the minimum, then hands them to Order. Callers can also call Order to
 * merge several pages. GetNextPageUrl reads a Link header so a caller can fetch further pages.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WinOneShot;

/// <summary>Release metadata returned by the WinUtil GitHub releases API.</summary>
internal sealed record WinUtilReleaseVersion(string Tag, DateTimeOffset PublishedAt);

/// <summary>Parses and validates WinUtil release metadata and configuration sources.</summary>
internal static partial class WinUtilReleaseCatalog
{
    public const string LiveSource = "live";

    /// <summary>
    /// Compared ordinally, which matches date order because valid tags are fixed-width two-digit
    /// fields; for example, "26.08.01" sorts above "26.07.16".
    /// </summary>
    private const string MinimumSupportedTag = "26.07.16";
    private const string RawContentBaseUrl = "https://raw.githubusercontent.com/ChrisTitusTech/winutil/refs";

    public static IReadOnlyList<WinUtilReleaseVersion> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("The WinUtil releases response must be a JSON array.");
        }

        var versions = new List<WinUtilReleaseVersion>();
        foreach (JsonElement release in document.RootElement.EnumerateArray())
        {
            if (release.ValueKind != JsonValueKind.Object
                || GetBoolean(release, "draft")
                || GetBoolean(release, "prerelease")
                || !release.TryGetProperty("tag_name", out JsonElement tagElement)
                || tagElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            string tag = tagElement.GetString()!;
            if (!IsValidTag(tag) || string.CompareOrdinal(tag, MinimumSupportedTag) < 0)
            {
                continue;
            }

            // If published_at is missing or unparsable, the value stays at MinValue, so that
            // release sorts after every dated one in Order.
            DateTimeOffset publishedAt = DateTimeOffset.MinValue;
            if (release.TryGetProperty("published_at", out JsonElement publishedAtElement)
                && publishedAtElement.ValueKind == JsonValueKind.String)
            {
                DateTimeOffset.TryParse(publishedAtElement.GetString(), out publishedAt);
            }

            versions.Add(new WinUtilReleaseVersion(tag, publishedAt));
        }

        return Order(versions);
    }

    /// <summary>
    /// The order of the release list, for one page or for several pages together.
    /// </summary>
    internal static IReadOnlyList<WinUtilReleaseVersion> Order(IEnumerable<WinUtilReleaseVersion> versions)
    {
        // DistinctBy keeps the first entry seen for each tag, so when pages overlap, the
        // earlier-supplied copy wins. The result is newest publish date first, with ties broken by
        // tag in descending order.
        return versions
            .DistinctBy(release => release.Tag, StringComparer.Ordinal)
            .OrderByDescending(release => release.PublishedAt)
            .ThenByDescending(release => release.Tag, StringComparer.Ordinal)
            .ToArray();
    }

    public static bool IsValidTag(string tag)
    {
        // The regex enforces exactly two digits per field, and TryParseExact then rejects
        // impossible dates such as "26.13.01" or "26.02.30".
        return !string.IsNullOrWhiteSpace(tag)
            && VersionTagPattern().IsMatch(tag)
            && DateTime.TryParseExact(
                tag,
                "yy.MM.dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
    }

    public static bool IsValidSource(string source)
    {
        // The match is case-sensitive, so "Live" is treated as a tag and then fails validation.
        return string.Equals(source, LiveSource, StringComparison.Ordinal) || IsValidTag(source);
    }

    public static string BuildConfigUrl(string source, string fileName)
    {
        if (!IsValidSource(source))
        {
            throw new ArgumentException("WinUtil source must be live or use the YY.MM.DD release tag format.", nameof(source));
        }

        // GetFileName drops everything up to the last directory separator, so "sub/x.json" becomes
        // "x.json", no longer equals the input, and is rejected.
        if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        {
            throw new ArgumentException("Configuration file name must not contain a path.", nameof(fileName));
        }

        return string.Equals(source, LiveSource, StringComparison.Ordinal)
            ? $"https://raw.githubusercontent.com/ChrisTitusTech/winutil/refs/heads/main/config/{fileName}"
            : $"{RawContentBaseUrl}/tags/{source}/config/{fileName}";
    }

    public static string? GetNextPageUrl(string? linkHeader)
    {
        if (string.IsNullOrWhiteSpace(linkHeader))
        {
            return null;
        }

        // A header such as <a>; rel="next", <b>; rel="last" is split on commas, and the first
        // segment marked next is used.
        foreach (string segment in linkHeader.Split(','))
        {
            if (!segment.Contains("rel=\"next\"", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            int start = segment.IndexOf('<');
            int end = segment.IndexOf('>', start + 1);
            // Skips segments without a non-empty bracketed target, such as "<>".
            if (start < 0 || end <= start + 1)
            {
                continue;
            }

            // A relative or malformed target returns null at once, without looking at later
            // segments.
            return Uri.TryCreate(segment[(start + 1)..end], UriKind.Absolute, out Uri? uri)
                ? uri.AbsoluteUri
                : null;
        }

        return null;
    }

    private static bool GetBoolean(JsonElement element, string propertyName)
    {
        // Only a JSON true counts. A missing property, false, or a string "true" all read as
        // false.
        return element.TryGetProperty(propertyName, out JsonElement value)
            && value.ValueKind == JsonValueKind.True;
    }

    [GeneratedRegex(@"^[0-9]{2}\.[0-9]{2}\.[0-9]{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionTagPattern();
}
