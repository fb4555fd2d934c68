/*
 * Drives an updates tab with three jobs: checking for and installing updates to the app itself,
 * letting the user pick which WinUtil release the JSON catalogs come from, and switching Windows
 * Update between three configurations. Those configurations are applied by editing policy registry
 * values, service startup types and scheduled tasks. On first load the app-update check starts
 * without being awaited, then the version selector is filled, then system status is loaded. One
 * semaphore serialises the selector fill, version switches and status reloads, since they share
 * the combo box and selectedWinutilVersion. The settings buttons run their system changes on
 * thread-pool tasks and marshal results back through ViewSupport.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed partial class UpdatesTab : UserControl
{
    private const string LogFilePath = "winoneshot_changes.log";
    private readonly ApplicationUpdater applicationUpdater = new();
    /// <summary>
    /// Binary lock held across awaits while the selector, the catalog cache or status are being
    /// refreshed. A second refresh, switch or reload waits instead of interleaving with the first.
    /// It is not reentrant, so code holding it must not call another method here that also waits on
    /// it.
    /// </summary>
    private readonly SemaphoreSlim winutilVersionSelectorLock = new(1, 1);
    /// <summary>
    /// Seeded from the service at construction and afterwards changed only through SetOnlineState.
    /// Several paths also re-query ConnectivityService.IsOnline live, so the two values can briefly
    /// disagree.
    /// </summary>
    private bool isOnline = ConnectivityService.IsOnline;
    /// <summary>
    /// Records whether the updater allows a button action, separately from the button's IsEnabled,
    /// so that SetOnlineState can restore the button when the tab comes back online.
    /// </summary>
    private bool isApplicationUpdateActionAvailable;
    /// <summary>
    /// Decides what a click on the app-update button does: download and apply when true, re-run the
    /// check when false.
    /// </summary>
    private bool isApplicationUpdateAvailable;
    private bool isInitialized;
    /// <summary>
    /// Set while code fills or resets the combo box, so that OnWinutilVersionSelectionChanged
    /// ignores the SelectionChanged events this raises and does not start a catalog switch.
    /// </summary>
    private bool isPopulatingWinutilVersions;
    /// <summary>
    /// Catalog source currently in use: a release tag, "live", or null when nothing is known. It is
    /// always compared ordinally against option tags.
    /// </summary>
    private string? selectedWinutilVersion;

    public UpdatesTab()
    {
        InitializeComponent();
        XamlLocalization.Apply(this);
        DefaultSettingsButton.Click += (_, _) => ApplyDefaultSettings();
        SecuritySettingsButton.Click += (_, _) => ApplySecuritySettings();
        DisableAllButton.Click += (_, _) => DisableAllUpdates();
        ApplicationUpdateButton.Click += async (_, _) => await OnApplicationUpdateButtonClickedAsync();
        WinUtilVersionComboBox.SelectionChanged += OnWinutilVersionSelectionChanged;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Raised only after a version switch has downloaded every catalog and stored the new
    /// selection, so listeners can reload catalog data.
    /// </summary>
    public event EventHandler? CatalogVersionChanged;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the visual tree; the flag limits
        // initialization to the first time.
        if (isInitialized)
            return;

        isInitialized = true;
        try
        {
            if (isOnline)
            {
                // Not awaited, so a slow update check runs alongside the selector fill. The method
                // catches its own failures and shows them in the app-update panel.
                _ = CheckForApplicationUpdatesAsync();
            }
            else
            {
                // Marked available so that SetOnlineState(true) enables the button later; it stays
                // disabled while offline.
                isApplicationUpdateActionAvailable = true;
                ApplicationVersionText.Text = applicationUpdater.CurrentVersion;
                ApplicationUpdateStatusText.Text = LocalizationService.Get("Main.Offline.Message");
                ApplicationUpdateButton.Content = LocalizationService.Get("Common.TryAgain");
                ApplicationUpdateButton.IsEnabled = false;
            }

            // True when resolving the selected version already downloaded the catalogs; the status
            // load then skips its own refresh so nothing is fetched twice. Both calls wait on the
            // same lock, and the await keeps them in this order.
            var catalogsPrefetched = await RefreshWinutilVersionSelectorAsync();

            await LoadStatusInfoAsync(refreshCatalogs: !catalogsPrefetched);
        }
        catch (Exception ex)
        {
            Log("Updates tab initialization failed: " + ex.Message);
            UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Error.Initialize", ex.Message);
        }
    }

    /// <summary>
    /// Forces version discovery to run again. Errors are logged and shown in the selector status
    /// instead of being thrown, and the result reports whether catalogs are fresh.
    /// </summary>
    public Task<bool> RefreshOnlineDataAsync()
    {
        return RefreshWinutilVersionSelectorSafelyAsync(invalidateVersionDiscovery: true);
    }

    /// <summary>
    /// Going offline disables the selector at once. Going online does not re-enable it here; that
    /// happens on the next forced refresh, which checks the live state too.
    /// </summary>
    public void SetOnlineState(bool online)
    {
        isOnline = online;
        if (!online)
            WinUtilVersionComboBox.IsEnabled = false;
        ApplicationUpdateButton.IsEnabled = online && isApplicationUpdateActionAvailable;
    }

    /// <summary>
    /// Wraps the refresh so a failure only updates the status text and returns false, rather than
    /// propagating to the caller.
    /// </summary>
    private async Task<bool> RefreshWinutilVersionSelectorSafelyAsync(bool invalidateVersionDiscovery)
    {
        try
        {
            return await RefreshWinutilVersionSelectorAsync(invalidateVersionDiscovery);
        }
        catch (Exception ex)
        {
            Log("WinUtil version refresh failed: " + ex.Message);
            WinUtilVersionStatusText.Text = LocalizationService.Get("Updates.Error.Initialize", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs the whole refresh under the lock. With invalidateVersionDiscovery set, cached discovery
    /// is dropped first. Then, if both online checks agree, the catalogs are downloaded unless
    /// resolving the selection already fetched them, and the version labels are redrawn.
    /// </summary>
    private async Task<bool> RefreshWinutilVersionSelectorAsync(bool invalidateVersionDiscovery = false)
    {
        var catalogsPrefetched = false;
        await winutilVersionSelectorLock.WaitAsync();
        try
        {
            if (invalidateVersionDiscovery)
                await ConfigAssetCache.InvalidateVersionDiscoveryAsync();
            catalogsPrefetched = await InitializeWinutilVersionSelectorAsync();

            // Both the stored flag and the live connectivity state must say online before any
            // download is attempted here.
            if (invalidateVersionDiscovery && isOnline && ConnectivityService.IsOnline)
            {
                if (!catalogsPrefetched)
                {
                    // Kept disabled during the download so no new selection is made mid-refresh;
                    // the finally block decides the final state.
                    WinUtilVersionComboBox.IsEnabled = false;
                    // Only IsSuccess is kept; the individual failures are written through Log by
                    // the cache call.
                    catalogsPrefetched = (await ConfigAssetCache.RefreshAllAsync(Log)).IsSuccess;
                }
                UpdateCatalogVersionDisplay(selectedWinutilVersion);
            }
        }
        finally
        {
            // Only the forced-refresh path re-enables the selector here, and only when the live
            // check also says online, since offline the list holds only the local choices; on
            // first load PopulateWinutilVersionSelector has already set the enabled state.
            if (invalidateVersionDiscovery)
                WinUtilVersionComboBox.IsEnabled = isOnline && ConnectivityService.IsOnline && WinUtilVersionComboBox.Items.Count > 0;
            winutilVersionSelectorLock.Release();
        }

        return catalogsPrefetched;
    }

    /// <summary>
    /// Offline, it uses the locally stored choice and last known stable tag, builds a list with no
    /// release history and disables selection. Online, it resolves the selected source, the latest
    /// stable tag and the release list. A failed release list is logged and shown, but the selector
    /// is still built from the live, stable and selected entries.
    /// </summary>
    private async Task<bool> InitializeWinutilVersionSelectorAsync()
    {
        WinUtilVersionComboBox.IsEnabled = false;
        WinUtilVersionStatusText.Text = LocalizationService.Get("Updates.Versions.LoadingReleases");
        // Uses the live connectivity check rather than isOnline, so a stale field cannot trigger
        // network calls.
        if (!ConnectivityService.IsOnline)
        {
            selectedWinutilVersion = ConfigAssetCache.GetLocallySelectedWinutilVersion();
            PopulateWinutilVersionSelector(
                Array.Empty<WinUtilReleaseVersion>(),
                stableVersion: ConfigAssetCache.GetLastKnownStableWinutilVersion(),
                releaseListError: null,
                enableSelection: false);
            // Nothing was downloaded on this path, so callers must not treat the catalogs as
            // prefetched.
            return false;
        }

        // Resolving may itself download the catalogs; CatalogsPrefetched carries that fact back up
        // to OnLoaded.
        var sourceResolution = await ConfigAssetCache.ResolveSelectedWinutilVersionAsync();
        selectedWinutilVersion = sourceResolution.Version;
        var stableVersion = await ConfigAssetCache.GetLatestWinutilVersionAsync();

        IReadOnlyList<WinUtilReleaseVersion> releases = Array.Empty<WinUtilReleaseVersion>();
        string? releaseListError = null;
        try
        {
            releases = await ConfigAssetCache.GetAvailableWinutilVersionsAsync();
        }
        catch (Exception ex)
        {
            releaseListError = ex.Message;
            Log("Could not load WinUtil release list: " + ex.Message);
        }
        PopulateWinutilVersionSelector(releases, stableVersion, releaseListError, enableSelection: true);
        return sourceResolution.CatalogsPrefetched;
    }

    /// <summary>
    /// Builds options in a fixed order: the live entry, then each release as given, then the stable
    /// and selected tags if absent. A release is flagged stable when its tag equals stableVersion.
    /// Example with valid tags: releases [a, b], stable c and selected b give live, a, b, c
    /// (stable); b is not added twice.
    /// </summary>
    private void PopulateWinutilVersionSelector(
        IReadOnlyList<WinUtilReleaseVersion> releases,
        string? stableVersion,
        string? releaseListError,
        bool enableSelection)
    {
        var options = new List<WinutilVersionOption>
        {
            new("live", IsStable: false, IsLive: true)
        };
        options.AddRange(releases.Select(release => new WinutilVersionOption(
            release.Tag,
            string.Equals(release.Tag, stableVersion, StringComparison.Ordinal))));
        AddMissingVersion(options, stableVersion, isStable: true);
        // Keeps the current selection choosable even when it is missing from the release list, so
        // the SelectedItem lookup below still finds it.
        AddMissingVersion(options, selectedWinutilVersion, isStable: false);

        // Suppresses the selection handler while items are replaced. Clearing and setting
        // SelectedItem raise SelectionChanged, which would otherwise start a catalog switch.
        isPopulatingWinutilVersions = true;
        try
        {
            WinUtilVersionComboBox.Items.Clear();
            foreach (var option in options)
                WinUtilVersionComboBox.Items.Add(option);
            // Null when no option matches, for example when the selected version is null, which
            // leaves nothing selected.
            WinUtilVersionComboBox.SelectedItem = options.FirstOrDefault(option =>
                string.Equals(option.Tag, selectedWinutilVersion, StringComparison.Ordinal));
        }
        finally
        {
            isPopulatingWinutilVersions = false;
        }

        // The list always holds at least the live entry, so the count test cannot disable the
        // selector on its own; the caller's flag and the stored online state decide.
        WinUtilVersionComboBox.IsEnabled = enableSelection && isOnline && options.Count > 0;
        WinUtilVersionStatusText.Text = releaseListError == null
            ? FormatSelectedVersionStatus(selectedWinutilVersion)
            : LocalizationService.Get("Updates.Versions.ReleaseListUnavailable", releaseListError);
    }

    /// <summary>
    /// Appends a tag the list lacks, or upgrades an existing entry to stable; tags that fail
    /// IsValidTag are ignored. Records are immutable, so the upgrade replaces the list element with
    /// a with-copy. A call with isStable false never clears an existing stable flag.
    /// </summary>
    private static void AddMissingVersion(
        List<WinutilVersionOption> options,
        string? tag,
        bool isStable)
    {
        if (!WinUtilReleaseCatalog.IsValidTag(tag))
            return;

        var existingIndex = options.FindIndex(option =>
            string.Equals(option.Tag, tag, StringComparison.Ordinal));
        if (existingIndex >= 0)
        {
            if (isStable && !options[existingIndex].IsStable)
                options[existingIndex] = options[existingIndex] with { IsStable = true };
            return;
        }

        options.Add(new WinutilVersionOption(tag!, isStable));
    }

    /// <summary>
    /// Runs when the user picks a different option. It downloads every catalog for that tag and
    /// only after full success stores the selection and notifies listeners. On any failure the
    /// combo box returns to the previous choice.
    /// </summary>
    private async void OnWinutilVersionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // These cheap checks outside the lock filter out changes made by code and reselection of
        // the tag already in use.
        if (isPopulatingWinutilVersions
            || WinUtilVersionComboBox.SelectedItem is not WinutilVersionOption option
            || string.Equals(option.Tag, selectedWinutilVersion, StringComparison.Ordinal))
        {
            return;
        }

        await winutilVersionSelectorLock.WaitAsync();
        try
        {
            // Checked again after the wait, because another refresh or switch may have held the
            // lock and changed the list or the selection meanwhile. If the user has since picked
            // another item, that item's own handler does the work.
            if (!ReferenceEquals(WinUtilVersionComboBox.SelectedItem, option)
                || string.Equals(option.Tag, selectedWinutilVersion, StringComparison.Ordinal))
            {
                return;
            }

            WinUtilVersionComboBox.IsEnabled = false;
            WinUtilVersionStatusText.Text = LocalizationService.Get(
                "Updates.Versions.Switching",
                option.ToString()!);

            // The download comes before storing the choice, so a failed download leaves both the
            // stored selection and selectedWinutilVersion on the old tag.
            var result = await ConfigAssetCache.RefreshAllFromSourceAsync(option.Tag, Log);
            if (!result.IsSuccess)
            {
                // Joins every failure as "file: message" separated by semicolons, for example
                // "tweaks.json: timeout; appx.json: not found". It is then thrown so the catch
                // below reports it like any other error.
                var failures = string.Join(
                    "; ",
                    result.Failures.Select(failure => failure.FileName + ": " + failure.Message));
                throw new InvalidOperationException(failures);
            }

            // Stored only after a successful download, and the stable flag is passed along with
            // the tag.
            await ConfigAssetCache.SelectWinutilVersionAsync(option.Tag, option.IsStable);
            selectedWinutilVersion = option.Tag;
            // Listeners are told of the change only after the cache holds the new catalogs and the
            // field is updated.
            CatalogVersionChanged?.Invoke(this, EventArgs.Empty);
            UpdateCatalogVersionDisplay(option.Tag);
            WinUtilVersionStatusText.Text = FormatSelectedVersionStatus(option.Tag);
        }
        catch (Exception ex)
        {
            Log("Could not switch WinUtil catalogs to " + option.Tag + ": " + ex.Message);
            WinUtilVersionStatusText.Text = LocalizationService.Get(
                "Updates.Versions.SwitchFailed",
                option.ToString()!,
                ex.Message);
            // Puts the combo box back on the still-unchanged selectedWinutilVersion without
            // starting another switch.
            RestoreSelectedWinutilOption();
        }
        finally
        {
            // Re-enabled on success and failure alike, based on the stored online flag and the
            // item count.
            WinUtilVersionComboBox.IsEnabled = isOnline && WinUtilVersionComboBox.Items.Count > 0;
            winutilVersionSelectorLock.Release();
        }
    }

    /// <summary>
    /// Reselects the option whose tag equals selectedWinutilVersion, with the handler suppressed;
    /// if none matches, the selection is cleared.
    /// </summary>
    private void RestoreSelectedWinutilOption()
    {
        isPopulatingWinutilVersions = true;
        try
        {
            WinUtilVersionComboBox.SelectedItem = WinUtilVersionComboBox.Items.OfType<WinutilVersionOption>()
                .FirstOrDefault(option => string.Equals(
                    option.Tag,
                    selectedWinutilVersion,
                    StringComparison.Ordinal));
        }
        finally
        {
            isPopulatingWinutilVersions = false;
        }
    }

    /// <summary>
    /// "live" gets its own text, and a null or invalid tag is reported as having no stable release;
    /// anything else shows the tag.
    /// </summary>
    private static string FormatSelectedVersionStatus(string? version)
    {
        if (string.Equals(version, "live", StringComparison.Ordinal))
            return LocalizationService.Get("Updates.Versions.UsingLive");
        if (!WinUtilReleaseCatalog.IsValidTag(version))
            return LocalizationService.Get("Updates.Versions.NoStableRelease");
        return LocalizationService.Get("Updates.Versions.Using", version!);
    }

    /// <summary>
    /// Puts the panel into a checking state with the button disabled, then copies the updater's
    /// returned state onto the labels and button. The button is enabled only when the updater
    /// allows an action and the tab is online.
    /// </summary>
    private async Task CheckForApplicationUpdatesAsync()
    {
        if (!isOnline)
            return;

        isApplicationUpdateActionAvailable = false;
        isApplicationUpdateAvailable = false;
        ApplicationVersionText.Text = applicationUpdater.CurrentVersion;
        ApplicationUpdateStatusText.Text = LocalizationService.Get("Updates.Application.CheckingChannel");
        ApplicationUpdateButton.Content = LocalizationService.Get("Updates.Application.Checking");
        ApplicationUpdateButton.IsEnabled = false;
        ViewSupport.SetVisible(ApplicationUpdateProgress, false);

        try
        {
            var state = await applicationUpdater.CheckForUpdatesAsync();
            ApplicationVersionText.Text = state.CurrentVersion;
            ApplicationUpdateStatusText.Text = state.Status;
            ApplicationUpdateButton.Content = state.ButtonText;
            // Stored separately so SetOnlineState can re-derive the button state later without
            // re-checking.
            isApplicationUpdateActionAvailable = state.IsButtonEnabled;
            ApplicationUpdateButton.IsEnabled = isOnline && isApplicationUpdateActionAvailable;
            isApplicationUpdateAvailable = state.IsUpdateAvailable;
        }
        catch (Exception ex)
        {
            Log("Application update check failed: " + ex.Message);
            ApplicationUpdateStatusText.Text = LocalizationService.Get("Updates.Application.CheckFailed", ex.Message);
            ApplicationUpdateButton.Content = LocalizationService.Get("Common.TryAgain");
            // After a failed check the button still works as Try Again.
            // isApplicationUpdateAvailable stays false from the reset above, so the next click
            // re-checks instead of downloading.
            isApplicationUpdateActionAvailable = true;
            ApplicationUpdateButton.IsEnabled = isOnline;
        }
    }

    /// <summary>
    /// With no update known, a click re-runs the check. Otherwise it downloads and applies the
    /// update, showing percentages in the progress bar.
    /// </summary>
    private async Task OnApplicationUpdateButtonClickedAsync()
    {
        if (!isOnline)
            return;

        if (!isApplicationUpdateAvailable)
        {
            await CheckForApplicationUpdatesAsync();
            return;
        }

        // Cleared before the download so SetOnlineState cannot re-enable the button while the
        // download runs.
        isApplicationUpdateActionAvailable = false;
        ApplicationUpdateButton.IsEnabled = false;
        ApplicationUpdateButton.Content = LocalizationService.Get("Common.Downloading");
        ApplicationUpdateStatusText.Text = LocalizationService.Get("Updates.Application.DownloadingRelease");
        ApplicationUpdateProgress.Value = 0;
        ViewSupport.SetVisible(ApplicationUpdateProgress, true);

        try
        {
            // Progress<T> captures the UI synchronization context when it is created here, so the
            // bar and text updates run on the UI thread even if the updater reports from another
            // thread.
            IProgress<int> progress = new Progress<int>(value =>
            {
                ApplicationUpdateProgress.Value = value;
                ApplicationUpdateStatusText.Text = LocalizationService.Get(
                    "Updates.Application.DownloadProgress",
                    value);
            });
            await applicationUpdater.DownloadAndApplyAsync(progress.Report);
        }
        catch (Exception ex)
        {
            Log("Application update failed: " + ex.Message);
            ApplicationUpdateStatusText.Text = LocalizationService.Get("Updates.Application.UpdateFailed", ex.Message);
            ApplicationUpdateButton.Content = LocalizationService.Get("Common.TryAgain");
            isApplicationUpdateActionAvailable = true;
            ApplicationUpdateButton.IsEnabled = isOnline;
            ViewSupport.SetVisible(ApplicationUpdateProgress, false);
        }
    }

    /// <summary>
    /// Sends each message to the session log under the Updates category and appends a line stamped
    /// with local time to the log file.
    /// </summary>
    private void Log(string message)
    {
        CurrentSessionLog.Write("Updates", message);
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        FileLog.TryAppend(LogFilePath, line, false, true);
    }

    /// <summary>
    /// Any failure while reading the current identity counts as not elevated.
    /// </summary>
    private bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets Windows Update to defaults by deleting the policy and settings keys, then restoring
    /// the services and scheduled tasks. Elevation is only logged here; the work proceeds either
    /// way. On success the status panel is reloaded.
    /// </summary>
    private void ApplyDefaultSettings()
    {
        Log("=== Default Settings Button Clicked ===");
        Log($"Running as Admin: {IsRunningAsAdmin()}");

        ViewSupport.Invoke(() =>
        {
            UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.ApplyingDefault");
            DefaultSettingsButton.IsEnabled = false;
        });

        // Not awaited, so the click returns at once. The task reports its own outcome and
        // re-enables the button on both success and failure.
        Task.Run(() =>
        {
            try
            {
                ResetUpdateRegistryKeys();
                ConfigureUpdateService(enable: true);
                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.DefaultApplied");
                    DefaultSettingsButton.IsEnabled = true;
                    // LoadStatusInfo is async void with its own error handling, so it can be
                    // started inside this UI callback without being awaited.
                    LoadStatusInfo();
                });
            }
            catch (Exception ex)
            {
                Log("Error applying default settings: " + ex.Message);
                Log("Stack trace: " + ex.StackTrace);
                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Common.Error", ex.Message);
                    DefaultSettingsButton.IsEnabled = true;
                });
            }
        });
    }

    /// <summary>
    /// Unlike the other two actions, this one stops before making any change when the process is
    /// not elevated.
    /// </summary>
    private void ApplySecuritySettings()
    {
        Log("=== Security Settings Button Clicked ===");

        var isAdmin = IsRunningAsAdmin();
        Log($"Running as Admin: {isAdmin}");

        if (!isAdmin)
        {
            Log("ERROR: Application not running as Administrator");
            ViewSupport.Invoke(() => UpdateConfigStatusText.Text = LocalizationService.Get("Common.AdminRequired"));
            return;
        }

        ViewSupport.Invoke(() => {
            UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.ApplyingSecurity");
            SecuritySettingsButton.IsEnabled = false;
        });

        Task.Run(() =>
        {
            try
            {
                Log("Starting security settings application...");
                // The policies that Disable All writes are removed first, so updates run again
                // with only the delays below.
                RegistryManager.DeleteRegistryValue(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate", Log);
                RegistryManager.DeleteRegistryValue(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AUOptions", Log);
                RegistryManager.DeleteRegistryValue(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Config", "DODownloadMode", Log);
                // Feature updates are deferred 365 days and quality updates 4 days, using the
                // policy values set by the two helpers below.
                SetFeatureUpdateDelay(days: 365);
                SetSecurityUpdateDelay(days: 4);
                // Services and tasks are re-enabled because Disable All may have switched them
                // off.
                ConfigureUpdateService(enable: true);
                Log("Security settings applied successfully!");

                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.SecurityApplied");
                    SecuritySettingsButton.IsEnabled = true;
                    LoadStatusInfo();
                });
            }
            catch (Exception ex)
            {
                Log("Error applying security settings: " + ex.Message);
                Log("Stack trace: " + ex.StackTrace);
                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Common.Error", ex.Message);
                    SecuritySettingsButton.IsEnabled = true;
                });
            }
        });
    }

    /// <summary>
    /// Writes the three auto-update policy values, then disables the update services and their
    /// scheduled tasks. As with the default action, elevation is only logged.
    /// </summary>
    private void DisableAllUpdates()
    {
        Log("=== Disable All Button Clicked ===");
        Log($"Running as Admin: {IsRunningAsAdmin()}");

        ViewSupport.Invoke(() => {
            UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.Disabling");
            DisableAllButton.IsEnabled = false;
        });

        Task.Run(() =>
        {
            try
            {
                DisableUpdateRegistryKeys();
                ConfigureUpdateService(enable: false);
                Log("Updates disabled successfully!");

                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Updates.Actions.Disabled");
                    DisableAllButton.IsEnabled = true;
                    LoadStatusInfo();
                });
            }
            catch (Exception ex)
            {
                Log("Error disabling updates: " + ex.Message);
                Log("Stack trace: " + ex.StackTrace);
                ViewSupport.Invoke(() => {
                    UpdateConfigStatusText.Text = LocalizationService.Get("Common.Error", ex.Message);
                    DisableAllButton.IsEnabled = true;
                });
            }
        });
    }

    /// <summary>
    /// Deletes whole keys, taking the values they hold with them, including the deferral values
    /// written into the last key by the two delay helpers. The AU child key is handled before its
    /// WindowsUpdate parent.
    /// </summary>
    private void ResetUpdateRegistryKeys()
    {
        foreach (var keyPath in new[]
        {
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization",
            @"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings",
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\Device Metadata",
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DriverSearching",
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"
        })
        {
            RegistryManager.DeleteRegistryKey(keyPath, Log);
        }
    }

    /// <summary>
    /// Writes both the on switch and the period. GetUpdateConfigStatus reads only the switch values
    /// when it reports the security profile.
    /// </summary>
    private void SetFeatureUpdateDelay(int days)
    {
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
            "DeferFeatureUpdates", 1, "DWord", Log);
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
            "DeferFeatureUpdatesPeriodInDays", days, "DWord", Log);
    }

    private void SetSecurityUpdateDelay(int days)
    {
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
            "DeferQualityUpdates", 1, "DWord", Log);
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
            "DeferQualityUpdatesPeriodInDays", days, "DWord", Log);
    }

    /// <summary>
    /// These are the three values that ApplySecuritySettings deletes. GetUpdateConfigStatus reports
    /// Disabled when NoAutoUpdate equals 1.
    /// </summary>
    private void DisableUpdateRegistryKeys()
    {
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            "NoAutoUpdate", 1, "DWord", Log);
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            "AUOptions", 2, "DWord", Log);
        RegistryManager.ChangeRegistryKey(
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Config",
            "DODownloadMode", 0, "DWord", Log);
    }

    /// <summary>
    /// Both branches apply the same six task path patterns. Enabling gives UsoSvc Automatic and the
    /// other three services Manual, while disabling sets all four to Disabled.
    /// </summary>
    private void ConfigureUpdateService(bool enable)
    {
        var updateTasksPattern = new[]
        {
            @"\\Microsoft\\Windows\\InstallService\\.*",
            @"\\Microsoft\\Windows\\UpdateOrchestrator\\.*",
            @"\\Microsoft\\Windows\\UpdateAssistant\\.*",
            @"\\Microsoft\\Windows\\WaaSMedic\\.*",
            @"\\Microsoft\\Windows\\WindowsUpdate\\.*",
            @"\\Microsoft\\WindowsUpdate\\.*"
        };

        if (enable)
        {
            ServiceManager.ChangeServiceStartupType("BITS", "Manual", Log);
            ServiceManager.ChangeServiceStartupType("wuauserv", "Manual", Log);
            ServiceManager.ChangeServiceStartupType("UsoSvc", "Automatic", Log);
            ServiceManager.ChangeServiceStartupType("WaaSMedicSvc", "Manual", Log);

            foreach (var taskPattern in updateTasksPattern)
            {
                TaskSchedulerManager.EnableTasksByPath(taskPattern, Log);
            }
        }
        else
        {
            ServiceManager.ChangeServiceStartupType("BITS", "Disabled", Log);
            ServiceManager.ChangeServiceStartupType("wuauserv", "Disabled", Log);
            ServiceManager.ChangeServiceStartupType("UsoSvc", "Disabled", Log);
            ServiceManager.ChangeServiceStartupType("WaaSMedicSvc", "Disabled", Log);

            foreach (var taskPattern in updateTasksPattern)
            {
                TaskSchedulerManager.DisableTasksByPath(taskPattern, Log);
            }
        }
    }

    /// <summary>
    /// Holds the selector lock so that catalog refreshes here cannot overlap a version switch.
    /// Online, it optionally refreshes all catalogs and asks the cache for the selection; offline,
    /// it reads only the local choice. The five status reads touch the registry and WMI, so they
    /// run on a thread-pool task; the await then resumes on the UI thread to fill the labels.
    /// </summary>
    private async Task LoadStatusInfoAsync(bool refreshCatalogs = true)
    {
        await winutilVersionSelectorLock.WaitAsync();
        try
        {
            string? selectedVersion;
            if (ConnectivityService.IsOnline)
            {
                if (refreshCatalogs)
                    await ConfigAssetCache.RefreshAllAsync(Log);
                selectedVersion = await ConfigAssetCache.GetSelectedWinutilVersionAsync();
            }
            else
            {
                selectedVersion = ConfigAssetCache.GetLocallySelectedWinutilVersion();
            }

            var status = await Task.Run(() =>
                new StatusInfo(
                    GetUpdateConfigStatus(),
                    GetWindowsVersion(),
                    GetInstallDate(),
                    GetRecentUpdates(),
                    GetBootTime()));

            UpdateConfigStatusText.Text = status.ConfigStatus;
            WindowsVersionText.Text = status.WindowsVersion;
            InstallDateText.Text = status.InstallDate;
            RecentUpdatesText.Text = status.RecentUpdates;
            BootTimeText.Text = status.BootTime;
            UpdateCatalogVersionDisplay(selectedVersion);
        }
        finally
        {
            winutilVersionSelectorLock.Release();
        }
    }

    /// <summary>
    /// Runs after a settings button; a failed reload is logged and shown instead of being lost.
    /// </summary>
    private async void LoadStatusInfo()
    {
        // Lets the background actions start a reload from a UI callback without awaiting it.
        try
        {
            await LoadStatusInfoAsync();
        }
        catch (Exception ex)
        {
            Log("Status reload failed: " + ex.Message);
            UpdateConfigStatusText.Text = LocalizationService.Get("Common.Error", ex.Message);
        }
    }

    /// <summary>
    /// Shows the selected source, then for each of the five catalog files the version the cache
    /// holds for that source.
    /// </summary>
    private void UpdateCatalogVersionDisplay(string? version)
    {
        WinUtilVersionText.Text = FormatSourceForDisplay(
            version,
            LocalizationService.Get("Common.Unavailable"));
        ApplicationsJsonVersionText.Text = GetJsonFileVersion("applications.json", version);
        AppxJsonVersionText.Text = GetJsonFileVersion("appx.json", version);
        FeatureJsonVersionText.Text = GetJsonFileVersion("feature.json", version);
        PresetJsonVersionText.Text = GetJsonFileVersion("preset.json", version);
        TweaksJsonVersionText.Text = GetJsonFileVersion("tweaks.json", version);
    }

    /// <summary>
    /// Bundles the five values computed off the UI thread so they are applied to the labels
    /// together.
    /// </summary>
    private sealed record StatusInfo(
        string ConfigStatus,
        string WindowsVersion,
        string InstallDate,
        string RecentUpdates,
        string BootTime);

    /// <summary>
    /// Checks in priority order: NoAutoUpdate equal to 1 means Disabled, even when deferrals also
    /// exist. Otherwise either deferral switch equal to 1 means Security, and anything else,
    /// missing keys included, means Default. A value that Convert.ToInt32 cannot convert lands in
    /// the catch and reports Unknown.
    /// </summary>
    private string GetUpdateConfigStatus()
    {
        try
        {
            var isDisabled = false;
            using (var automaticUpdateKey = Registry.LocalMachine.OpenSubKey(
                       @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"))
            {
                if (automaticUpdateKey != null)
                {
                    var noAutoUpdate = automaticUpdateKey.GetValue("NoAutoUpdate");
                    isDisabled = noAutoUpdate != null && Convert.ToInt32(noAutoUpdate) == 1;
                }
            }

            if (isDisabled)
                return LocalizationService.Get("Updates.Status.Disabled");

            using var windowsUpdateKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
            if (windowsUpdateKey != null)
            {
                var deferFeature = windowsUpdateKey.GetValue("DeferFeatureUpdates");
                var deferQuality = windowsUpdateKey.GetValue("DeferQualityUpdates");

                if ((deferFeature != null && Convert.ToInt32(deferFeature) == 1) ||
                    (deferQuality != null && Convert.ToInt32(deferQuality) == 1))
                {
                    return LocalizationService.Get("Updates.Status.Security");
                }
            }

            return LocalizationService.Get("Updates.Status.Default");
        }
        catch (Exception ex)
        {
            Log("Error checking update config status: " + ex.Message);
            return LocalizationService.Get("Common.Unknown");
        }
    }

    /// <summary>
    /// Opens the 64-bit registry view so a 32-bit process still reads the real values.
    /// DisplayVersion is preferred over ReleaseId, CurrentBuildNumber over CurrentBuild, and UBR
    /// defaults to 0. A missing key or any failure leaves the formatter only Environment.OSVersion.
    /// </summary>
    private static string GetWindowsVersion()
    {
        var fallbackVersion = Environment.OSVersion.Version;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var currentVersionKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (currentVersionKey == null)
                return WindowsVersionFormatter.Format(null, null, null, 0, fallbackVersion);

            var productName = currentVersionKey.GetValue("ProductName")?.ToString();
            var displayVersion = currentVersionKey.GetValue("DisplayVersion")?.ToString()
                ?? currentVersionKey.GetValue("ReleaseId")?.ToString();
            var buildNumber = currentVersionKey.GetValue("CurrentBuildNumber")?.ToString()
                ?? currentVersionKey.GetValue("CurrentBuild")?.ToString();
            var updateBuildRevision = Convert.ToInt32(
                currentVersionKey.GetValue("UBR", 0));
            return WindowsVersionFormatter.Format(
                productName,
                displayVersion,
                buildNumber,
                updateBuildRevision,
                fallbackVersion);
        }
        catch
        {
            return WindowsVersionFormatter.Format(null, null, null, 0, fallbackVersion);
        }
    }

    /// <summary>
    /// InstallDate holds seconds since the Unix epoch in UTC; it is converted to local time and
    /// shown as a long date. Missing, zero or negative values report Unknown.
    /// </summary>
    private static string GetInstallDate()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null)
                return LocalizationService.Get("Common.Unknown");

            var installDate = Convert.ToInt32(key.GetValue("InstallDate", 0));
            if (installDate <= 0)
                return LocalizationService.Get("Common.Unknown");

            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var converted = epoch.AddSeconds(installDate).ToLocalTime();
            return converted.ToString("D");
        }
        catch
        {
            return LocalizationService.Get("Common.Unknown");
        }
    }

    /// <summary>
    /// Reads the hotfix list over WMI and reports only the most recent install date, as a long
    /// date.
    /// </summary>
    private static string GetRecentUpdates()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_QuickFixEngineering");
            // InstalledOn is stored month first whatever the culture, so it is parsed with the
            // invariant culture. Entries with an empty or unparsable InstalledOn are dropped
            // instead of failing, so one malformed entry does not hide the latest date.
            var dates = searcher.Get()
                .Cast<ManagementObject>()
                .Select(update => update["InstalledOn"]?.ToString())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? date
                    : DateTime.MinValue)
                .Where(date => date != DateTime.MinValue)
                .OrderByDescending(date => date)
                .ToList();

            // After the descending sort the first element is the latest date. When no entry had a
            // parseable date, the no-updates text is shown.
            return dates.Count > 0
                ? dates[0].ToString("D")
                : LocalizationService.Get("Updates.Status.NoUpdatesFound");
        }
        catch (Exception ex)
        {
            return LocalizationService.Get("Updates.Status.HistoryError", ex.Message);
        }
    }

    /// <summary>
    /// The version argument chooses which source's cached copy is read. A file never downloaded for
    /// that source shows the Not downloaded text, and a read error is logged and shown as
    /// Unavailable.
    /// </summary>
    private string GetJsonFileVersion(string fileName, string? version)
    {
        try
        {
            return FormatSourceForDisplay(
                ConfigAssetCache.GetCachedVersion(fileName, version),
                LocalizationService.Get("Updates.Versions.NotDownloaded"));
        }
        catch (Exception ex)
        {
            Log("Error reading " + fileName + " version: " + ex.Message);
            return LocalizationService.Get("Common.Unavailable");
        }
    }

    /// <summary>
    /// "live" is mapped to its own label before the general formatter runs; the formatter receives
    /// the fallback used for missing values.
    /// </summary>
    private static string FormatSourceForDisplay(string? source, string fallback)
    {
        if (string.Equals(source, "live", StringComparison.Ordinal))
            return LocalizationService.Get("Updates.Versions.LiveOption");
        return ConfigVersionDisplay.Format(source, fallback);
    }

    /// <summary>
    /// The WMI datetime string starts with yyyyMMddHHmmss. Characters 0–3 give the year, then two
    /// each for month, day, hour, minute and second, and the rest of the string is not read. The
    /// result is shown in the general date-time format.
    /// </summary>
    private string GetBootTime()
    {
        try
        {
            using ManagementObjectSearcher searcher = new(
                "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            var os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            var bootTime = os?["LastBootUpTime"]?.ToString();

            // Fewer than 14 characters cannot hold all six fields, so Unknown is returned before
            // any Substring call could throw.
            if (string.IsNullOrWhiteSpace(bootTime) || bootTime.Length < 14)
                return LocalizationService.Get("Common.Unknown");

            var year = int.Parse(bootTime.Substring(0, 4));
            var month = int.Parse(bootTime.Substring(4, 2));
            var day = int.Parse(bootTime.Substring(6, 2));
            var hour = int.Parse(bootTime.Substring(8, 2));
            var minute = int.Parse(bootTime.Substring(10, 2));
            var second = int.Parse(bootTime.Substring(12, 2));
            var dt = new DateTime(year, month, day, hour, minute, second);
            return dt.ToString("G");
        }
        catch (Exception ex)
        {
            Log("Error reading boot time: " + ex.Message);
            return LocalizationService.Get("Common.Unknown");
        }
    }

    /// <summary>
    /// One selector entry. Record with-copies let AddMissingVersion change an entry's stable flag,
    /// and ToString gives the text used for the item and in the switching status messages.
    /// </summary>
    private sealed record WinutilVersionOption(
        string Tag,
        bool IsStable,
        bool IsLive = false)
    {
        /// <summary>
        /// The live entry shows the live label rather than its "live" tag, stable entries wrap
        /// their tag in the stable label, and all others show the bare tag.
        /// </summary>
        public override string ToString()
        {
            if (IsLive)
                return LocalizationService.Get("Updates.Versions.LiveOption");
            return IsStable
                ? LocalizationService.Get("Updates.Versions.StableOption", Tag)
                : Tag;
        }
    }
}
