/*
 * Runs the catalog cache against a fake HTTP handler that replies from a table and records every
 * request. The tests check five things: downloaded files survive going offline, a version switch
 * with one bad file changes nothing, the release list is followed across pages, fixed and
 * stable-following choices resolve differently, and a first load discovers the newest release.
 * Each test gets a fresh temporary folder and a fresh handler from the constructor. xUnit runs the
 * tests of one class one after another, so these static settings are not shared by two tests at
 * once.
 */
using System.Net;
using Xunit;

namespace WinOneShot.Tests;

/// <summary>
/// The cache's folder and network are process-wide, so every test that sets them lives in this one
/// class; the handler answers from a table and counts what was asked.
/// </summary>
public class ConfigAssetCacheTests : IDisposable
{
    /// <summary>
    /// The fake matches requests by their full absolute URI, so this must equal the cache's first
    /// release-page request exactly, query string included.
    /// </summary>
    private const string ReleasesUrl = "https://api.github.com/repos/ChrisTitusTech/winutil/releases?per_page=100";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("winoneshot-catalogs-").FullName;
    private readonly FakeNetwork network = new();
    /// <summary>
    /// Receives the progress messages the cache reports through its callback.
    /// </summary>
    private readonly List<string> log = new();

    public ConfigAssetCacheTests()
    {
        ConfigAssetCache.CacheDirectory = directory;
        ConfigAssetCache.HttpHandler = network;
        // Discovery state is static, so clearing it stops a release found in an earlier test from
        // being reused here. A constructor cannot await, so the call blocks on the task.
        ConfigAssetCache.InvalidateVersionDiscoveryAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task ALoadIsCachedForWhenTheNetworkFails()
    {
        // A fixed choice, so the load below uses this tag directly.
        await ConfigAssetCache.SelectWinutilVersionAsync("26.08.19", isStable: false);
        network.Answer(ConfigUrl("26.08.19", "dns.json"), """{ "Google": { "Primary": "8.8.8.8" } }""");

        string downloaded = await ConfigAssetCache.LoadTextAsync("dns.json", log.Add);
        // After Clear every request throws as if offline, so the second load has to be served from
        // the folder.
        network.Clear();
        string offline = await ConfigAssetCache.LoadTextAsync("dns.json", log.Add);
        // The count is captured after the offline load, so the final comparison shows that
        // LoadLocalTextAsync makes no request at all.
        int requests = network.Requests.Count;
        string local = await ConfigAssetCache.LoadLocalTextAsync("dns.json", log.Add);

        Assert.Contains("8.8.8.8", downloaded);
        Assert.Equal(downloaded, offline);
        Assert.Equal(downloaded, local);
        Assert.Equal(requests, network.Requests.Count);
        Assert.Equal("26.08.19", ConfigAssetCache.GetCachedVersion("dns.json", "26.08.19"));
        // Only dns.json was fetched, so appx.json has no cached version, and loading it offline
        // ends in FileNotFoundException.
        Assert.Null(ConfigAssetCache.GetCachedVersion("appx.json", "26.08.19"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => ConfigAssetCache.LoadTextAsync("appx.json", log.Add));
    }

    [Fact]
    public async Task ASwitchWithOneFailedFileReplacesNothing()
    {
        await ConfigAssetCache.SelectWinutilVersionAsync("26.08.19", isStable: false);
        AnswerAll("26.08.19", "old");
        // Stores the complete old set as the baseline.
        Assert.True((await ConfigAssetCache.RefreshAllAsync(log.Add)).IsSuccess);
        AnswerAll("26.09.02", "new");
        // Overwrites one answer of the new set with invalid JSON, so exactly that file should
        // fail.
        network.Answer(ConfigUrl("26.09.02", "tweaks.json"), "not json");

        var result = await ConfigAssetCache.RefreshAllFromSourceAsync("26.09.02", log.Add);

        Assert.Equal("tweaks.json", Assert.Single(result.Failures).FileName);
        // The old text is still served, nothing is recorded under the new tag, and the selection
        // stays put: the switch is all-or-nothing.
        Assert.Contains("old", await ConfigAssetCache.LoadLocalTextAsync("applications.json", log.Add));
        Assert.Null(ConfigAssetCache.GetCachedVersion("applications.json", "26.09.02"));
        Assert.Equal("26.08.19", ConfigAssetCache.GetLocallySelectedWinutilVersion());
    }

    [Fact]
    public async Task TheReleaseListFollowsTheLinkHeaderAcrossPages()
    {
        const string second = "https://api.github.com/repositories/1/releases?per_page=100&page=2";
        // Both rel entries point at page two. Page two has no Link header, which ends the walk.
        network.Answer(ReleasesUrl, Release("26.08.19", "2026-08-19"), $"<{second}>; rel=\"next\", <{second}>; rel=\"last\"");
        network.Answer(second, Release("26.07.20", "2026-07-20"));

        var releases = await ConfigAssetCache.GetAvailableWinutilVersionsAsync();

        Assert.Equal(new[] { "26.08.19", "26.07.20" }, releases.Select(release => release.Tag));
        // Each request, including the second page's, carries a User-Agent, which the GitHub API
        // requires.
        Assert.All(network.Requests, request => Assert.True(request.Headers.UserAgent.Count > 0));
    }

    [Fact]
    public async Task AFixedChoiceIsKeptWhileFollowingStableMovesToANewRelease()
    {
        network.Answer(ReleasesUrl, Release("26.09.02", "2026-09-02"));
        // Only the newest release's files are answered, so resolving to any other tag would have
        // nothing to download.
        AnswerAll("26.09.02", "new");

        await ConfigAssetCache.SelectWinutilVersionAsync("26.07.20", isStable: false);
        // A fixed choice resolves to itself, with the stable flag false, even though a newer
        // release is listed.
        var fixedChoice = await ConfigAssetCache.ResolveSelectedWinutilVersionAsync();
        await ConfigAssetCache.SelectWinutilVersionAsync("26.08.19", isStable: true);
        // With isStable true the given tag is only a starting point: resolving looks up the newest
        // release and moves to it.
        var followed = await ConfigAssetCache.ResolveSelectedWinutilVersionAsync();

        Assert.Equal(new WinutilSourceResolution("26.07.20", false), fixedChoice);
        Assert.Equal(new WinutilSourceResolution("26.09.02", true), followed);
        Assert.Equal("26.09.02", ConfigAssetCache.GetLocallySelectedWinutilVersion());
        Assert.Equal("26.09.02", ConfigAssetCache.GetLastKnownStableWinutilVersion());
        // The files on disk now come from the new tag, whose answers all carry the "new" marker.
        Assert.Contains("new", await ConfigAssetCache.LoadLocalTextAsync("preset.json", log.Add));
    }

    [Fact]
    public async Task TheFirstLoadFindsTheNewestReleaseBeforeDownloading()
    {
        network.Answer(ReleasesUrl, Release("26.09.02", "2026-09-02"));
        AnswerAll("26.09.02", "first");

        // No version is selected, so this load must ask for the release list before it can build
        // any file URL.
        string text = await ConfigAssetCache.LoadTextAsync("tweaks.json", log.Add);

        Assert.Contains("first", text);
        Assert.Equal("26.09.02", ConfigAssetCache.GetLocallySelectedWinutilVersion());
        // appx.json was never requested, yet it is cached, so the first load stores the whole
        // catalog set.
        Assert.Equal("26.09.02", ConfigAssetCache.GetCachedVersion("appx.json", "26.09.02"));
    }

    /// <summary>
    /// Uses the cache's own URL builder, so the registered answers match what the cache requests.
    /// </summary>
    private static string ConfigUrl(string tag, string fileName) => WinUtilReleaseCatalog.BuildConfigUrl(tag, fileName);

    /// <summary>
    /// A one-element array with a published, non-draft, non-prerelease entry. The $$ prefix makes
    /// {{ }} the interpolation holes, so single braces stay literal JSON.
    /// </summary>
    private static string Release(string tag, string date) =>
        $$"""[{ "tag_name": "{{tag}}", "published_at": "{{date}}T00:00:00Z", "draft": false, "prerelease": false }]""";

    private void AnswerAll(string tag, string marker)
    {
        // The body is an object whose only key is the marker, so later Contains checks show which
        // set is on disk.
        foreach (string fileName in ConfigAssetCache.CatalogFileNames)
        {
            network.Answer(ConfigUrl(tag, fileName), $$"""{ "{{marker}}": {} }""");
        }
    }

    private sealed class FakeNetwork : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by absolute URI. A later Answer for the same URL replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, (string Body, string? Link)> answers = new();

        /// <summary>
        /// Records every request, including those that then fail.
        /// </summary>
        public List<HttpRequestMessage> Requests { get; } = new();

        public void Answer(string url, string body, string? link = null) => answers[url] = (body, link);

        public void Clear() => answers.Clear();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // Any URL not in the table throws HttpRequestException, the exception HttpClient uses
            // for connection failures, so it looks like the network being down.
            if (!answers.TryGetValue(request.RequestUri!.AbsoluteUri, out var answer))
            {
                throw new HttpRequestException("offline");
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.Body) };
            // The Link header is added only when the answer was registered with one.
            if (answer.Link is not null)
            {
                response.Headers.Add("Link", answer.Link);
            }

            return Task.FromResult(response);
        }
    }
}
