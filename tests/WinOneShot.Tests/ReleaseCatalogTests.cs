/*
 * Tests the release-list helpers. Parsing filters and orders the listed releases. The Link header
 * parser finds the next page. The config URL builder accepts only a release tag or the live
 * source, together with a plain file name.
 */
using System.Text.Json;
using Xunit;

namespace WinOneShot.Tests;

public class ReleaseCatalogTests
{
    [Fact]
    public void ParseKeepsPublishedSupportedReleasesNewestFirst()
    {
        // Of these entries only three tags survive. The duplicate keeps one entry. The draft, the
        // prerelease, 26.07.15, 26.13.40 and v1.0 are dropped. The entry with an unreadable date
        // is kept and listed last.
        const string json = """
            [
              { "tag_name": "26.07.20", "published_at": "2026-07-20T10:00:00Z" },
              { "tag_name": "26.08.19", "published_at": "2026-08-19T10:00:00Z" },
              { "tag_name": "26.08.19", "published_at": "2020-01-01T00:00:00Z" },
              { "tag_name": "26.09.01", "draft": true },
              { "tag_name": "26.09.02", "prerelease": true },
              { "tag_name": "26.07.15", "published_at": "2026-07-15T10:00:00Z" },
              { "tag_name": "26.13.40" },
              { "tag_name": "v1.0" },
              { "tag_name": "26.07.30", "published_at": "not a date" }
            ]
            """;

        var releases = WinUtilReleaseCatalog.Parse(json);

        Assert.Equal(new[] { "26.08.19", "26.07.20", "26.07.30" }, releases.Select(release => release.Tag));
        // The kept 26.08.19 has the date of its first entry, which is also the later one.
        Assert.Equal(new DateTimeOffset(2026, 8, 19, 10, 0, 0, TimeSpan.Zero), releases[0].PublishedAt);
    }

    [Fact]
    public void ParseRefusesAnythingButAnArray()
    {
        // An error object instead of an array throws, so it is never read as an empty list.
        Assert.Throws<JsonException>(() => WinUtilReleaseCatalog.Parse("""{ "message": "rate limited" }"""));
    }

    [Fact]
    public void NextPageComesFromTheLinkHeader()
    {
        const string header =
            "<https://api.github.com/repositories/1/releases?page=1>; rel=\"prev\", " +
            "<https://api.github.com/repositories/1/releases?page=3>; rel=\"next\", " +
            "<https://api.github.com/repositories/1/releases?page=9>; rel=\"last\"";

        // The next entry is picked out of several rel values.
        Assert.Equal("https://api.github.com/repositories/1/releases?page=3", WinUtilReleaseCatalog.GetNextPageUrl(header));
        Assert.Null(WinUtilReleaseCatalog.GetNextPageUrl("<https://api.github.com/x?page=1>; rel=\"prev\""));
        // No next entry, a relative link and a null header all give null.
        Assert.Null(WinUtilReleaseCatalog.GetNextPageUrl("<?page=2>; rel=\"next\""));
        Assert.Null(WinUtilReleaseCatalog.GetNextPageUrl(null));
    }

    [Fact]
    public void ConfigUrlNamesTheTagOrTheMainBranch()
    {
        Assert.Equal(
            "https://raw.githubusercontent.com/ChrisTitusTech/winutil/refs/tags/26.08.19/config/tweaks.json",
            WinUtilReleaseCatalog.BuildConfigUrl("26.08.19", "tweaks.json"));
        Assert.Equal(
            "https://raw.githubusercontent.com/ChrisTitusTech/winutil/refs/heads/main/config/dns.json",
            WinUtilReleaseCatalog.BuildConfigUrl(WinUtilReleaseCatalog.LiveSource, "dns.json"));
        // The literal "main" is refused as a tag, and so is a file name that climbs out of the
        // config folder.
        Assert.Throws<ArgumentException>(() => WinUtilReleaseCatalog.BuildConfigUrl("main", "dns.json"));
        Assert.Throws<ArgumentException>(() => WinUtilReleaseCatalog.BuildConfigUrl("26.08.19", "../dns.json"));
    }
}
