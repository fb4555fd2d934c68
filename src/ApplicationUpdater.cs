/*
 * Checks for and applies application updates through Velopack against a GitHub release source, and
 * turns each outcome into an ApplicationUpdateState that the UI shows as a status line and a
 * single button. CheckForUpdatesAsync must run first. It creates the UpdateManager and records
 * which release to apply, and DownloadAndApplyAsync reads that record, throwing when none exists.
 * Without an access token read from the assembly metadata, no check is made.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WinOneShot.Localization;
using Velopack;
using Velopack.Sources;

namespace WinOneShot;

/// <summary>
/// Snapshot handed to the UI after a check: ButtonText and IsButtonEnabled describe the one action
/// button, and IsUpdateAvailable tells whether pressing it applies a release.
/// </summary>
internal sealed record ApplicationUpdateState(
    string CurrentVersion,
    string Status,
    string ButtonText,
    bool IsButtonEnabled,
    bool IsUpdateAvailable
);

internal sealed class ApplicationUpdater
{
    private const string RepositoryUrl = "https://github.com/BraleNo/sponsor-releases";
    private const string TokenMetadataKey = "SponsorRepoToken";

    private readonly string? accessToken;
    private UpdateManager? updateManager;
    /// <summary>
    /// Set only by a fresh online check; when non-null, DownloadAndApplyAsync downloads it before
    /// applying, while a pending-restart release leaves this null and skips the download.
    /// </summary>
    private UpdateInfo? availableUpdate;
    /// <summary>
    /// The release ApplyUpdatesAndRestart receives, either a pending-restart release or the target
    /// of a fresh check.
    /// </summary>
    private VelopackAsset? updateToApply;

    public ApplicationUpdater()
    {
        accessToken = GetEmbeddedAccessToken();
    }

    public string CurrentVersion => GetCurrentVersion();

    public async Task<ApplicationUpdateState> CheckForUpdatesAsync()
    {
        // Cleared first so that an early return here cannot leave a release from an earlier check
        // for DownloadAndApplyAsync to apply.
        availableUpdate = null;
        updateToApply = null;

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return CreateState(
                LocalizationService.Get("Updater.AccessNotConfigured"),
                LocalizationService.Get("Updates.Application.Check"),
                isButtonEnabled: false,
                isUpdateAvailable: false
            );
        }

        // Built on the first check that has a token and reused by later checks.
        updateManager ??= new UpdateManager(new GithubSource(RepositoryUrl, accessToken, false));

        if (!updateManager.IsInstalled)
        {
            return CreateState(
                LocalizationService.Get("Updater.NotInstalled"),
                LocalizationService.Get("Updater.Unavailable"),
                isButtonEnabled: false,
                isUpdateAvailable: false
            );
        }

        // A release already downloaded and waiting for a restart is offered straight away, with no
        // network check.
        var pendingUpdate = updateManager.UpdatePendingRestart;
        if (pendingUpdate is not null)
        {
            updateToApply = pendingUpdate;
            return CreateState(
                LocalizationService.Get("Updater.Ready", pendingUpdate.Version),
                LocalizationService.Get("Updater.Restart"),
                isButtonEnabled: true,
                isUpdateAvailable: true
            );
        }

        availableUpdate = await updateManager.CheckForUpdatesAsync();
        if (availableUpdate is null)
        {
            return CreateState(
                LocalizationService.Get("Updater.Current"),
                LocalizationService.Get("Updater.CheckAgain"),
                isButtonEnabled: true,
                isUpdateAvailable: false
            );
        }

        updateToApply = availableUpdate.TargetFullRelease;
        return CreateState(
            LocalizationService.Get("Updater.Available", updateToApply.Version),
            LocalizationService.Get("Updater.UpdateTo", updateToApply.Version),
            isButtonEnabled: true,
            isUpdateAvailable: true
        );
    }

    public async Task DownloadAndApplyAsync(Action<int>? progress)
    {
        if (updateManager is null || updateToApply is null)
        {
            throw new InvalidOperationException(LocalizationService.Get("Updater.NoUpdateReady"));
        }

        // Only a freshly checked release needs downloading; a pending-restart release goes
        // straight to apply.
        if (availableUpdate is not null && updateManager.UpdatePendingRestart is null)
        {
            await updateManager.DownloadUpdatesAsync(availableUpdate, progress);
        }

        updateManager.ApplyUpdatesAndRestart(updateToApply);
    }

    private ApplicationUpdateState CreateState(
        string status,
        string buttonText,
        bool isButtonEnabled,
        bool isUpdateAvailable)
    {
        return new ApplicationUpdateState(
            CurrentVersion,
            status,
            buttonText,
            isButtonEnabled,
            isUpdateAvailable
        );
    }

    private string GetCurrentVersion()
    {
        if (updateManager?.CurrentVersion is not null)
        {
            return updateManager.CurrentVersion.ToString();
        }

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is not null
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : LocalizationService.Get("Common.Unknown");
    }

    /// <summary>
    /// Returns the trimmed value of the metadata entry whose key matches exactly and
    /// case-sensitively, or null when no entry matches; CheckForUpdatesAsync treats null like a
    /// blank token.
    /// </summary>
    private static string? GetEmbeddedAccessToken()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                TokenMetadataKey,
                StringComparison.Ordinal
            ))?.Value?.Trim();
    }
}
