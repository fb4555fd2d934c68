using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WinOneShot.Localization;

namespace WinOneShot;

/// <summary>
/// Downloads the six catalog files of the chosen WinUtil release and keeps a copy of each, one
/// folder per release, so that every section still loads its catalog offline. It also keeps the
/// user's release choice: a fixed release, "live", or following the stable release as new ones
/// come out.
/// </summary>
internal static class ConfigAssetCache
{
    internal static readonly string[] CatalogFileNames =
    [
        "applications.json",
        "tweaks.json",
        "feature.json",
        "dns.json",
        "appx.json",
        "preset.json"
    ];

    private const string ReleasesUrl = "https://api.github.com/repos/ChrisTitusTech/winutil/releases?per_page=100";
    private const string SelectionFileName = "selection.json";

    /// <summary>
    /// Guards the release list and the newest release found, which are asked for once and then
    /// reused until InvalidateVersionDiscoveryAsync.
    /// </summary>
    private static readonly SemaphoreSlim DiscoveryLock = new(1, 1);
    private static IReadOnlyList<WinUtilReleaseVersion>? discoveredReleases;
    private static readonly object SelectionLock = new();

    /// <summary>
    /// Settable only so that tests can answer the network themselves.
    /// </summary>
    internal static HttpMessageHandler HttpHandler { get; set; } = new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Settable only so that tests can use a folder of their own.
    /// </summary>
    internal static string CacheDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinOneShot",
        "Catalogs");

    /// <summary>
    /// The file of the release in use, downloaded afresh; when the download fails (offline, say)
    /// the cached copy. Only when neither can be had does it throw.
    /// </summary>
    public static async Task<string> LoadTextAsync(string fileName, Action<string> log, Encoding? encoding = null)
    {
        // On the first start nothing is chosen or known yet: the newest stable release is found
        // (and its catalogs fetched) first.
        string? source = GetLocallySelectedWinutilVersion() ?? await GetSelectedWinutilVersionAsync();
        if (source is not null)
        {
            try
            {
                byte[] content = await DownloadCatalogAsync(source, fileName);
                WriteCachedFile(source, fileName, content);
                log($"Downloaded {fileName} ({source}).");
                return (encoding ?? Encoding.UTF8).GetString(content);
            }
            catch (Exception exception)
            {
                log($"Could not download {fileName} ({source}): {exception.Message}. Using the cached copy.");
            }
        }

        return await LoadLocalTextAsync(fileName, log, encoding);
    }

    /// <summary>
    /// The cached copy of the file of the release in use; never downloads.
    /// </summary>
    public static async Task<string> LoadLocalTextAsync(string fileName, Action<string> log, Encoding? encoding = null)
    {
        string? source = GetLocallySelectedWinutilVersion();
        string? path = source is null ? null : GetCachedFilePath(source, fileName);
        if (path is null || !File.Exists(path))
        {
            throw new FileNotFoundException(LocalizationService.Get("Catalog.Unavailable", fileName), fileName);
        }

        log($"Loading the cached {fileName} ({source}).");
        return (encoding ?? Encoding.UTF8).GetString(await File.ReadAllBytesAsync(path));
    }

    /// <summary>
    /// Downloads all six files of the release in use; each file that fails keeps its cached copy
    /// and is reported.
    /// </summary>
    public static async Task<ConfigRefreshResult> RefreshAllAsync(Action<string> log)
    {
        string? source = GetLocallySelectedWinutilVersion();
        if (source is null)
        {
            return new ConfigRefreshResult(CatalogFileNames
                .Select(fileName => new ConfigAssetRefreshFailure(fileName, LocalizationService.Get("Catalog.NoRelease")))
                .ToArray());
        }

        var (downloads, failures) = await DownloadAllAsync(source, log);
        foreach (var (fileName, content) in downloads)
        {
            try
            {
                WriteCachedFile(source, fileName, content);
                log($"Downloaded {fileName} ({source}).");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log($"Could not cache {fileName} ({source}): {exception.Message}");
                failures.Add(new ConfigAssetRefreshFailure(fileName, exception.Message));
            }
        }

        return new ConfigRefreshResult(failures);
    }

    /// <summary>
    /// Downloads all six files of another release or "live"; they are cached only when every file
    /// succeeded, so a failed switch leaves nothing half replaced.
    /// </summary>
    public static async Task<ConfigRefreshResult> RefreshAllFromSourceAsync(string source, Action<string> log)
    {
        if (!WinUtilReleaseCatalog.IsValidSource(source))
        {
            throw new ArgumentException(LocalizationService.Get("Catalog.InvalidSource", source), nameof(source));
        }

        var (downloads, failures) = await DownloadAllAsync(source, log);
        if (failures.Count > 0)
        {
            return new ConfigRefreshResult(failures);
        }

        foreach (var (fileName, content) in downloads)
        {
            WriteCachedFile(source, fileName, content);
        }

        log($"Downloaded the catalogs of {source}.");
        return new ConfigRefreshResult(failures);
    }

    /// <summary>
    /// Keeps the choice; choosing the stable release means following it as new releases come out.
    /// </summary>
    public static Task SelectWinutilVersionAsync(string tag, bool isStable)
    {
        if (!WinUtilReleaseCatalog.IsValidSource(tag))
        {
            throw new ArgumentException(LocalizationService.Get("Catalog.InvalidSource", tag), nameof(tag));
        }

        UpdateSelection(selection => selection with
        {
            Version = tag,
            FollowStable = isStable,
            LastKnownStable = isStable ? tag : selection.LastKnownStable
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The saved choice, or the newest stable release when following stable or when nothing is
    /// saved. Moving to a newer stable release downloads its catalogs first; CatalogsPrefetched
    /// tells the caller so. An empty Version means no release is known yet.
    /// </summary>
    public static async Task<WinutilSourceResolution> ResolveSelectedWinutilVersionAsync()
    {
        CatalogSelection selection = ReadSelection();
        if (!selection.FollowStable && WinUtilReleaseCatalog.IsValidSource(selection.Version ?? string.Empty))
        {
            return new WinutilSourceResolution(selection.Version!, false);
        }

        string? latest = await GetLatestWinutilVersionAsync();
        string? current = selection.Version ?? selection.LastKnownStable;
        if (latest is null || string.Equals(latest, current, StringComparison.Ordinal))
        {
            return new WinutilSourceResolution(current ?? string.Empty, false);
        }

        // A newer stable release is switched to only once its catalogs are here, unless there is
        // no earlier release to stay on.
        bool prefetched = (await RefreshAllFromSourceAsync(latest, _ => { })).IsSuccess;
        if (!prefetched && current is not null)
        {
            return new WinutilSourceResolution(current, false);
        }

        UpdateSelection(saved => saved with { Version = latest, FollowStable = true });
        return new WinutilSourceResolution(latest, prefetched);
    }

    public static async Task<string?> GetSelectedWinutilVersionAsync()
    {
        string version = (await ResolveSelectedWinutilVersionAsync()).Version;
        return version.Length == 0 ? null : version;
    }

    /// <summary>
    /// The release in use as far as it is known without the network.
    /// </summary>
    public static string? GetLocallySelectedWinutilVersion()
    {
        CatalogSelection selection = ReadSelection();
        return selection.Version ?? selection.LastKnownStable;
    }

    /// <summary>
    /// The newest valid release, remembered as the last known stable one; the remembered one when
    /// the release list cannot be read.
    /// </summary>
    public static async Task<string?> GetLatestWinutilVersionAsync()
    {
        try
        {
            string? latest = (await GetAvailableWinutilVersionsAsync()).FirstOrDefault()?.Tag;
            if (latest is not null)
            {
                UpdateSelection(selection => selection with { LastKnownStable = latest });
                return latest;
            }
        }
        catch (Exception)
        {
            // Offline or refused: the remembered release is the best answer there is.
        }

        return GetLastKnownStableWinutilVersion();
    }

    public static string? GetLastKnownStableWinutilVersion() => ReadSelection().LastKnownStable;

    /// <summary>
    /// Every page of the release list, newest first; throws when it cannot be read.
    /// </summary>
    public static async Task<IReadOnlyList<WinUtilReleaseVersion>> GetAvailableWinutilVersionsAsync()
    {
        await DiscoveryLock.WaitAsync();
        try
        {
            if (discoveredReleases is not null)
            {
                return discoveredReleases;
            }

            var releases = new List<WinUtilReleaseVersion>();
            using HttpClient client = CreateClient();
            for (string? url = ReleasesUrl; url is not null;)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
                using HttpResponseMessage response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                releases.AddRange(WinUtilReleaseCatalog.Parse(await response.Content.ReadAsStringAsync()));
                url = WinUtilReleaseCatalog.GetNextPageUrl(
                    response.Headers.TryGetValues("Link", out var links) ? string.Join(",", links) : null);
            }

            // Each page is ordered on its own; the whole list follows the same rules.
            discoveredReleases = WinUtilReleaseCatalog.Order(releases);
            return discoveredReleases;
        }
        finally
        {
            DiscoveryLock.Release();
        }
    }

    /// <summary>
    /// Forgets the release list and the newest release found, so the next call asks again.
    /// </summary>
    public static async Task InvalidateVersionDiscoveryAsync()
    {
        await DiscoveryLock.WaitAsync();
        try
        {
            discoveredReleases = null;
        }
        finally
        {
            DiscoveryLock.Release();
        }
    }

    /// <summary>
    /// The release the cached copy of the file came from; null when it was never downloaded.
    /// </summary>
    public static string? GetCachedVersion(string fileName, string? source)
    {
        string? path = source is null ? null : GetCachedFilePath(source, fileName);
        return path is not null && File.Exists(path) ? source : null;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(HttpHandler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        // GitHub refuses API requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("WinOneShot", "1.0"));
        return client;
    }

    /// <summary>
    /// Every catalog file of the release that downloaded and checked, and one failure for each
    /// that did not; nothing is cached here.
    /// </summary>
    private static async Task<(Dictionary<string, byte[]> Downloads, List<ConfigAssetRefreshFailure> Failures)> DownloadAllAsync(
        string source,
        Action<string> log)
    {
        var downloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var failures = new List<ConfigAssetRefreshFailure>();
        foreach (string fileName in CatalogFileNames)
        {
            try
            {
                downloads[fileName] = await DownloadCatalogAsync(source, fileName);
            }
            catch (Exception exception)
            {
                log($"Could not download {fileName} ({source}): {exception.Message}");
                failures.Add(new ConfigAssetRefreshFailure(fileName, exception.Message));
            }
        }

        return (downloads, failures);
    }

    /// <summary>
    /// The text is checked as a catalog before it may replace a cached copy.
    /// </summary>
    private static async Task<byte[]> DownloadCatalogAsync(string source, string fileName)
    {
        using HttpClient client = CreateClient();
        byte[] content = await client.GetByteArrayAsync(WinUtilReleaseCatalog.BuildConfigUrl(source, fileName));
        ConfigJsonParser.NormalizeAndValidate(fileName, Encoding.UTF8.GetString(content));
        return content;
    }

    /// <summary>
    /// Null for a source that is not a release tag or "live", so nothing outside the cache folder
    /// is ever named.
    /// </summary>
    private static string? GetCachedFilePath(string source, string fileName) =>
        WinUtilReleaseCatalog.IsValidSource(source) && CatalogFileNames.Contains(fileName)
            ? Path.Combine(CacheDirectory, source, fileName)
            : null;

    /// <summary>
    /// Written beside the target and moved over it, so a reader never sees half a file.
    /// </summary>
    private static void WriteCachedFile(string source, string fileName, byte[] content)
    {
        string path = GetCachedFilePath(source, fileName)
            ?? throw new ArgumentException(LocalizationService.Get("Catalog.InvalidSource", source), nameof(source));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, content);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static CatalogSelection ReadSelection()
    {
        lock (SelectionLock)
        {
            try
            {
                string path = Path.Combine(CacheDirectory, SelectionFileName);
                CatalogSelection? selection = File.Exists(path)
                    ? JsonSerializer.Deserialize<CatalogSelection>(File.ReadAllText(path))
                    : null;
                return selection ?? new CatalogSelection(null, true, null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return new CatalogSelection(null, true, null);
            }
        }
    }

    private static void UpdateSelection(Func<CatalogSelection, CatalogSelection> update)
    {
        lock (SelectionLock)
        {
            CatalogSelection selection = update(ReadSelection());
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllText(Path.Combine(CacheDirectory, SelectionFileName), JsonSerializer.Serialize(selection));
        }
    }

    /// <summary>
    /// Version is the release in use (a tag or "live"), null until one is chosen or resolved;
    /// FollowStable moves it to each new stable release.
    /// </summary>
    private sealed record CatalogSelection(string? Version, bool FollowStable, string? LastKnownStable);
}
