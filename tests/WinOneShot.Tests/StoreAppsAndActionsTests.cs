/*
 * Exercises store-app removal and the restore catalog, power plan state persistence, the ultimate
 * performance device guard, a latest-value work queue and the tweak action executor. Private fakes
 * at the end replace the real services. FakeDeployment keeps an in-memory package list and refuses
 * removals named in its two sets. FixedDetector returns one fixed answer. RecordingStore counts
 * every call, so a test can prove no power plan state was touched.
 */
using Xunit;

namespace WinOneShot.Tests;

public class StoreAppsAndActionsTests
{
    [Fact]
    public async Task MatchingPackagesAreRemovedForAllUsersOrElseForTheCurrentOne()
    {
        // Two packages match the wildcard used below and one does not, so only the two matching
        // names should end up removed.
        var deployment = new FakeDeployment(
            new AppxPackageIdentity("Microsoft.BingNews", "Microsoft.BingNews_1_x64", "Microsoft.BingNews_8wekyb3d8bbwe"),
            new AppxPackageIdentity("Microsoft.BingWeather", "Microsoft.BingWeather_1_x64", "Microsoft.BingWeather_8wekyb3d8bbwe"),
            new AppxPackageIdentity("Microsoft.WindowsCalculator", "Microsoft.WindowsCalculator_1_x64", "Microsoft.WindowsCalculator_8wekyb3d8bbwe"));
        // Refusing the all-users removal of one package forces the fallback to current-user
        // removal. The fake accepts that, so both matches are gone and nothing needs
        // deprovisioning.
        deployment.RefusedForAllUsers.Add("Microsoft.BingWeather_1_x64");
        var log = new List<string>();

        bool removed = await new AppxPackageRemoval(deployment, debugEnabled: false).RemoveAsync("Microsoft.Bing*", log.Add);

        Assert.True(removed);
        Assert.Equal(new[] { "Microsoft.WindowsCalculator" }, deployment.Installed.Select(package => package.Name));
        // Deprovisioning stays unused because every matching registration was removed.
        Assert.Empty(deployment.Deprovisioned);
    }

    [Fact]
    public async Task APackageThatCannotBeRemovedIsDeprovisionedAndStillAFailure()
    {
        var deployment = new FakeDeployment(
            new AppxPackageIdentity("Microsoft.GetHelp", "Microsoft.GetHelp_1_x64", "Microsoft.GetHelp_8wekyb3d8bbwe"));
        // Refused both ways, the package stays installed. Removal then deprovisions its family
        // name and still returns false, because one registration remains, as the log line states.
        deployment.RefusedForAllUsers.Add("Microsoft.GetHelp_1_x64");
        deployment.RefusedForCurrentUser.Add("Microsoft.GetHelp_1_x64");
        var log = new List<string>();

        Assert.False(await new AppxPackageRemoval(deployment, debugEnabled: false).RemoveAsync("Microsoft.GetHelp", log.Add));
        Assert.Equal(new[] { "Microsoft.GetHelp_8wekyb3d8bbwe" }, deployment.Deprovisioned);
        Assert.Contains(log, line => line.Contains("1 installed registration(s) remain"));
        // A pattern with no installed match also returns false instead of counting as nothing to
        // do.
        Assert.False(await new AppxPackageRemoval(deployment, debugEnabled: false).RemoveAsync("Contoso.Missing", log.Add));
    }

    [Fact]
    public void InstalledCatalogEntriesAreFoundByWildcardPattern()
    {
        // Catalog keys are entry ids and PackageId is a wildcard pattern. The blank pattern must
        // not match every package.
        var catalog = new AppxRoot
        {
            ["solitaire"] = new() { Content = "Solitaire", Category = "Games", PackageId = "Microsoft.*Solitaire*" },
            ["anchored"] = new() { Content = "Anchored", Category = "Games", PackageId = "Microsoft.*Solitaire" },
            ["feedback"] = new() { Content = "Feedback Hub", Category = "Apps", PackageId = "Microsoft.WindowsFeedbackHub" },
            ["blank"] = new() { Content = "Blank", Category = "Apps", PackageId = "" }
        };
        // The two feedback hub registrations differ in case and architecture, which tests
        // case-insensitive matching and per-registration counting.
        InstalledAppxPackage[] installed =
        [
            new("Microsoft.MicrosoftSolitaireCollection", "Microsoft.MicrosoftSolitaireCollection_1_x64"),
            new("microsoft.windowsfeedbackhub", "microsoft.windowsfeedbackhub_1_x64"),
            new("Microsoft.WindowsFeedbackHub", "Microsoft.WindowsFeedbackHub_2_arm64")
        ];

        var found = AppxDebloatCatalog.FindInstalled(catalog, installed);

        // The anchored entry is absent because its pattern must match the whole name, and the
        // trailing word of the installed name breaks it. Feedback is expected before solitaire,
        // unlike catalog order, and counts both of its registrations.
        Assert.Equal(new[] { "feedback", "solitaire" }, found.Select(entry => entry.Key));
        Assert.Equal(2, found[0].InstalledPackageCount);
    }

    [Fact]
    public void RestoreRowsAreInstalledMissingOrUnavailable()
    {
        // Each row's state comes from the installed list and the store id. A row is Installed when
        // matched, Missing when absent but carrying a store id, and Unavailable when the store id
        // is empty.
        var catalog = new AppxRoot
        {
            ["feedback"] = new() { Content = "Feedback Hub", Category = "Apps", PackageId = "Microsoft.WindowsFeedbackHub", StoreId = "9NBLGGH4R32N" },
            ["gethelp"] = new() { Content = "Get Help", Category = "Apps", PackageId = "Microsoft.GetHelp", StoreId = " 9PKDZBMV1H3T " },
            ["solitaire"] = new() { Content = "Solitaire", Category = "Games", PackageId = "Microsoft.*Solitaire*", StoreId = "" },
            ["nopattern"] = new() { Content = "No pattern", Category = "Apps", PackageId = " " }
        };

        var rows = AppxRestoreCatalog.CreatePackages(catalog, [new("Microsoft.WindowsFeedbackHub", "Microsoft.WindowsFeedbackHub_1_x64")]);

        // The entry with a whitespace-only pattern produces no row at all.
        Assert.Equal(new[] { "Feedback Hub", "Get Help", "Solitaire" }, rows.Select(row => row.DisplayName));
        Assert.Equal(
            new[] { AppxRestoreState.Installed, AppxRestoreState.Missing, AppxRestoreState.Unavailable },
            rows.Select(row => row.State));
        // Store ids are trimmed before use, and only the unavailable row carries a reason.
        Assert.Equal("9PKDZBMV1H3T", rows[1].StoreId);
        Assert.Null(rows[1].UnavailableReason);
        Assert.False(string.IsNullOrWhiteSpace(rows[2].UnavailableReason));
    }

    [Fact]
    public void PowerPlanStateSurvivesARoundTripAndADamagedFileIsRefused()
    {
        // A GUID-named folder that does not exist yet keeps runs apart and requires Write to
        // create it. The finally block removes the folder.
        string path = Path.Combine(Path.GetTempPath(), $"winoneshot-power-{Guid.NewGuid():N}", "state.json");
        var store = new FilePowerPlanStateStore(path);
        var state = new PowerPlanState(Guid.NewGuid(), Guid.NewGuid(), [Guid.NewGuid()]);
        try
        {
            store.Write(state);
            PowerPlanState read = store.Read();
            // The file is damaged only after the good read, so the asserts below compare values
            // already read, and the final read meets the bad GUID.
            File.WriteAllText(path, """{ "PreviousSchemeGuid": "not a guid" }""");

            Assert.Equal(state.SchemeGuid, read.SchemeGuid);
            Assert.Equal(state.PreviousSchemeGuid, read.PreviousSchemeGuid);
            Assert.Equal(state.PendingCleanupSchemeGuids, read.PendingCleanupSchemeGuids);
            // Damaged content must surface as InvalidDataException rather than as a default state.
            Assert.Throws<InvalidDataException>(store.Read);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void PortableOrUnknownDevicesAreRefusedBeforeAnyPowerPlanIsTouched()
    {
        var store = new RecordingStore();
        var log = new List<string>();

        // Portable and unknown detections get distinct results. Exists also bumps the counter, so
        // zero calls shows the device check comes before any state access.
        var portable = new UltimatePerformanceManager(store, new FixedDetector(PortableDeviceDetectionResult.Portable))
            .ExecuteWithResult("WPFAddUltPerf", log.Add, CancellationToken.None);
        var unknown = new UltimatePerformanceManager(store, new FixedDetector(PortableDeviceDetectionResult.Unknown))
            .ExecuteWithResult("WPFRemoveUltPerf", log.Add, CancellationToken.None);

        Assert.Equal(UltimatePerformanceExecutionResult.UnsupportedDevice, portable);
        Assert.Equal(UltimatePerformanceExecutionResult.DeviceDetectionUnavailable, unknown);
        Assert.Equal(0, store.Calls);
    }

    [Fact]
    public async Task QueuedValuesCollapseToTheLatestAndEveryStartIsCompleted()
    {
        var events = new List<string>();
        var firstRun = new TaskCompletionSource();
        var drained = new TaskCompletionSource();
        LatestValueTaskQueue<int>? queue = null;
        queue = new LatestValueTaskQueue<int>(
            async value =>
            {
                events.Add($"work {value}");
                // Work for 1 waits until released and then throws, keeping the queue busy while 2
                // and 3 are enqueued.
                if (value == 1)
                {
                    await firstRun.Task;
                    throw new InvalidOperationException("first failed");
                }
            },
            exception => events.Add($"error {exception.Message}"),
            () => events.Add("start"),
            () =>
            {
                events.Add("complete");
                // The completion callback counts its own calls, and the second one signals that
                // both runs have finished.
                if (events.Count(entry => entry == "complete") == 2)
                {
                    drained.SetResult();
                }
            });

        queue.Enqueue(1);
        queue.Enqueue(2);
        // While 1 is still running, 3 replaces the pending 2, so 2 never runs.
        queue.Enqueue(3);
        firstRun.SetResult();
        // The timeout makes a stuck queue fail the test instead of hanging it.
        await drained.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Each run is wrapped in start and complete even when its work throws, and the error
        // callback fires before complete.
        Assert.Equal(
            new[] { "start", "work 1", "error first failed", "complete", "start", "work 3", "complete" },
            events);
    }

    [Fact]
    public async Task AnUnknownActionFails()
    {
        var log = new List<string>();
        var stages = new List<TweakOperationStage>();

        // An unknown action name fails instead of being skipped. Its last reported stage is
        // Failed, and the log names the action.
        var result = await TweakActionExecutor.ExecuteWithResultAsync(
            "WPFNoSuchAction",
            log.Add,
            status: (stage, _, _) => stages.Add(stage));

        Assert.False(result.Succeeded);
        Assert.Equal(TweakOperationStage.Failed, stages[^1]);
        Assert.Contains(log, line => line.Contains("WPFNoSuchAction"));
    }

    private sealed class FakeDeployment(params AppxPackageIdentity[] packages) : IAppxPackageDeployment
    {
        /// <summary>
        /// A copy of the constructor packages, so the fake's removals can shrink it.
        /// </summary>
        public List<AppxPackageIdentity> Installed { get; } = [.. packages];
        public HashSet<string> RefusedForAllUsers { get; } = new();
        public HashSet<string> RefusedForCurrentUser { get; } = new();
        public List<string> Deprovisioned { get; } = new();

        /// <summary>
        /// Returns a snapshot so removals made while the caller walks the result do not change the
        /// sequence being enumerated.
        /// </summary>
        public IEnumerable<AppxPackageIdentity> FindPackages() => Installed.ToArray();

        public Task<AppxDeploymentAttempt> RemoveForAllUsersAsync(string packageFullName) => Remove(packageFullName, RefusedForAllUsers);

        public Task<AppxDeploymentAttempt> RemoveForCurrentUserAsync(string packageFullName) => Remove(packageFullName, RefusedForCurrentUser);

        /// <summary>
        /// Like Windows, deprovisioning keeps new users from getting the app but leaves the
        /// existing registrations in place.
        /// </summary>
        public Task<AppxDeploymentAttempt> DeprovisionForAllUsersAsync(string packageFamilyName)
        {
            Deprovisioned.Add(packageFamilyName);
            return Task.FromResult(AppxDeploymentAttempt.Success());
        }

        /// <summary>
        /// Refused names fail with an error code and stay installed. All others are dropped from
        /// Installed, which is how tests observe removal.
        /// </summary>
        private Task<AppxDeploymentAttempt> Remove(string fullName, HashSet<string> refused)
        {
            if (refused.Contains(fullName))
            {
                return Task.FromResult(AppxDeploymentAttempt.Failure("0x80073CFA"));
            }

            Installed.RemoveAll(package => package.FullName == fullName);
            return Task.FromResult(AppxDeploymentAttempt.Success());
        }
    }

    private sealed class FixedDetector(PortableDeviceDetectionResult result) : IPortableDeviceDetector
    {
        public PortableDeviceDetectionResult Detect(CancellationToken cancellationToken = default) => result;
    }

    private sealed class RecordingStore : IPowerPlanStateStore
    {
        public int Calls { get; private set; }

        /// <summary>
        /// False while the count stays positive, but still recorded as a call.
        /// </summary>
        public bool Exists() => ++Calls < 0;

        /// <summary>
        /// Any read attempt throws, so it could not go unnoticed.
        /// </summary>
        public PowerPlanState Read() => throw new InvalidOperationException($"read {++Calls}");

        public void Write(PowerPlanState state) => Calls++;

        public void Delete() => Calls++;
    }
}
