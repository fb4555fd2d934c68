/*
 * Loads the tweak, preset, DNS and Appx catalogs into observable collections bound to the tab's
 * item controls, then applies or undoes batches of tweaks, applies toggles and combobox choices as
 * they change, runs catalog action buttons and removes Appx packages. activeOperationCount and
 * isCatalogLoading gate each entry point, and BeginOperation/EndOperation must bracket each piece
 * of work so control enablement and deferred catalog refreshes follow. Long work opens a tracked
 * operation (status plus CancellationTokenSource), reports through ReportTrackedOperation and
 * UpdateOverallUi, and closes in FinishTrackedOperationControls. Disk cleanup scripts can outlive
 * a batch, with failures queued and shown afterwards.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.ComponentModel;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WinOneShot.Views
{
    public sealed partial class TweaksTab : UserControl
    {
        /// <summary>
        /// Relative path handed to FileLog.TryAppend by every Log call, alongside the session log
        /// and the on-screen buffer.
        /// </summary>
        private const string LogFilePath = "winoneshot_changes.log";
        /// <summary>
        /// Compared ordinally with TweakItem.Name in RunTweaksAsync. The matching tweak's
        /// InvokeScript entries are started as one background task instead of running inline with
        /// the batch.
        /// </summary>
        private const string DiskCleanupTweakName = "WPFTweaksDiskCleanup";
        /// <summary>
        /// The tweak with this name is moved to the front of the batch in RunTweaksAsync, and it
        /// counts as failed when it has no non-blank scripts.
        /// </summary>
        private const string RestorePointTweakName = "WPFTweaksRestorePoint";
        /// <summary>
        /// When the running tweak has this name, RunTweaksAsync passes true as the third argument
        /// of NativeScriptOperationRunner.InvokeScriptAsync. Every other script call in this class
        /// passes false there.
        /// </summary>
        private const string TemporaryFilesTweakName = "WPFTweaksDeleteTempFiles";
        /// <summary>
        /// Collects Log output for the output box. It is created in the constructor because its
        /// flush callback needs OutputTextBox and OutputScrollViewer, which exist only after
        /// InitializeComponent.
        /// </summary>
        private readonly UiLogBuffer uiLogBuffer;
        /// <summary>
        /// Set by LoadAppxDebloatAsync and null when that load failed. Readers copy it into a local
        /// before use, so a reload that replaces it mid-way does not change the catalog they work
        /// on.
        /// </summary>
        private AppxRoot? appxCatalog;
        /// <summary>
        /// Null when preset.json could not be loaded or parsed; the preset buttons stay disabled,
        /// and SelectPreset logs an error.
        /// </summary>
        private PresetRoot? presetCatalog;
        /// <summary>
        /// Number of running operations: BeginOperation raises it and EndOperation lowers it, never
        /// below zero. While it is above zero, the entry points return early, toggles are flipped
        /// back and catalog refreshes wait.
        /// </summary>
        private int activeOperationCount;
        /// <summary>
        /// At most one restore window exists. The field is cleared by the window's Closed handler
        /// and by CloseSecondaryWindows, and a second open request only activates the existing
        /// window.
        /// </summary>
        private AppxRestoreWindow? appxRestoreWindow;
        /// <summary>
        /// True from the start of LoadTweaksAsync until its finally block. It blocks the same
        /// actions as a running operation and also makes a second LoadTweaksAsync call defer
        /// itself.
        /// </summary>
        private bool isCatalogLoading;
        /// <summary>
        /// Remembers whether the pending refresh should read only the local cache.
        /// TryRefreshCatalog resets it when it starts that refresh.
        /// </summary>
        private bool refreshCatalogFromLocalCache;
        /// <summary>
        /// Set when a refresh was asked for while busy. TryRefreshCatalog clears it when it
        /// actually starts the reload, so one request yields one reload.
        /// </summary>
        private bool refreshCatalogWhenIdle;
        /// <summary>
        /// Raised while a failed immediate choice is set back to its real state, so the
        /// PropertyChanged handler does not treat that reset as a new user choice and apply it
        /// again.
        /// </summary>
        private bool suppressChoiceApply;
        /// <summary>
        /// Raised around code that sets a toggle's IsChecked itself (a blocked toggle flipped back,
        /// a failed one set to its real state), so ApplyToggleImmediate returns at once instead of
        /// queuing another apply.
        /// </summary>
        private bool suppressToggleApply;
        private bool tweaksLoaded;
        /// <summary>
        /// Background disk cleanup task, read and written under diskCleanupLock. RunTweaksAsync
        /// starts a new one only if this is null or already completed, and
        /// ObserveBackgroundScriptAsync clears it only while it still refers to the task it
        /// watched.
        /// </summary>
        private System.Threading.Tasks.Task<bool>? activeDiskCleanupTask;
        /// <summary>
        /// Latest background script failure not yet shown. It is written together with the
        /// operation name under diskCleanupLock and cleared once
        /// TrySurfacePendingDiskCleanupFailure has displayed it.
        /// </summary>
        private string? pendingDiskCleanupFailure;
        private string? pendingDiskCleanupFailureOperationName;
        /// <summary>
        /// Source for the tracked operation's token, guarded by operationCancellationLock.
        /// StartTrackedOperation replaces it, FinishTrackedOperationControls disposes it and sets
        /// it to null, and null means there is nothing to cancel.
        /// </summary>
        private CancellationTokenSource? currentOperationCancellation;
        /// <summary>
        /// The five collections below are bound as ItemsSource in the constructor and are cleared
        /// and rebuilt on each catalog load. Essential and advanced items are applied in batches;
        /// toggles, choices and actions act on their own.
        /// </summary>
        private readonly ObservableCollection<TweakItem> essentialTweaks = new ObservableCollection<TweakItem>();
        private readonly ObservableCollection<TweakItem> advancedTweaks = new ObservableCollection<TweakItem>();
        private readonly ObservableCollection<TweakItem> toggles = new ObservableCollection<TweakItem>();
        private readonly ObservableCollection<TweakChoiceItem> tweakChoices = new ObservableCollection<TweakChoiceItem>();
        private readonly ObservableCollection<TweakActionItem> tweakActions = new ObservableCollection<TweakActionItem>();
        /// <summary>
        /// One single-slot semaphore per choice name, so applies of the same choice run one after
        /// another. Ordinal keys, and entries are never removed, so a name keeps its semaphore
        /// across catalog reloads.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> choiceApplyLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        /// <summary>
        /// One queue per toggle name. Its callbacks capture the TweakItem they were created for,
        /// which is why LoadTweaksAsync clears this map whenever it rebuilds the toggle items.
        /// </summary>
        private readonly ConcurrentDictionary<string, LatestValueTaskQueue<bool>> toggleApplyQueues =
            new ConcurrentDictionary<string, LatestValueTaskQueue<bool>>(StringComparer.Ordinal);
        /// <summary>
        /// Rebuilt by RefreshAppxInventoryAsync from the installed packages that match appxCatalog;
        /// checked entries are removed by the batch run.
        /// </summary>
        private readonly ObservableCollection<AppxDebloatItem> appxDebloatApps = new ObservableCollection<AppxDebloatItem>();
        /// <summary>
        /// Keys from GetScheduledTaskStateKey, added only when a batch run itself disabled the task
        /// for that tweak and removed when undo enables it again. Undo skips tasks not in this set,
        /// so tasks that were already disabled keep their state. Case-insensitive keys.
        /// </summary>
        private readonly HashSet<string> scheduledTasksDisabledByApply = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the single tracked operation. TryStart refuses to open a second one, and the
        /// reports below read and advance its snapshot.
        /// </summary>
        private readonly TweakOperationStatus operationStatus = new TweakOperationStatus();
        /// <summary>
        /// Guards activeDiskCleanupTask and the two pending failure fields.
        /// </summary>
        private readonly object diskCleanupLock = new object();
        /// <summary>
        /// Guards currentOperationCancellation so cancel, dispose and replace never interleave. It
        /// is also handed to TweakBatchCancellation.ReportTerminal.
        /// </summary>
        private readonly object operationCancellationLock = new object();
        /// <summary>
        /// Replaced on each catalog load and set to an empty DnsRoot when dns.json fails, then
        /// passed to DnsManager.ApplyAsync for the DNS choice.
        /// </summary>
        private DnsRoot dnsProviders = new DnsRoot();

        public TweaksTab()
        {
            // Localization runs right after InitializeComponent because the named elements must
            // exist before their text can be set.
            this.InitializeComponent();
            WinOneShot.Localization.XamlLocalization.Apply(this);
            EssentialTweaksControl.ItemsSource = essentialTweaks;
            AdvancedTweaksControl.ItemsSource = advancedTweaks;
            TogglesControl.ItemsSource = toggles;
            TweakChoicesControl.ItemsSource = tweakChoices;
            TweakActionsControl.ItemsSource = tweakActions;
            AppxDebloatControl.ItemsSource = appxDebloatApps;
            // The batch callback writes to OutputTextBox and scrolls OutputScrollViewer.
            // ViewSupport.Post is passed in for the buffer to schedule that callback.
            uiLogBuffer = new UiLogBuffer(ViewSupport.Post, batch => ViewSupport.AppendLogBatch(OutputTextBox, batch, OutputScrollViewer));

            // Run awaits StartTweaksAsync, which returns after the confirmation dialog and the
            // launch. The batch itself continues in RunTweaksSafelyAsync.
            RunButton.Click += async (_, _) => await StartTweaksAsync();
            UndoButton.Click += (_, _) => StartUndoTweaks();
            StandardPresetButton.Click += (_, _) => SelectPreset("Standard");
            MinimalPresetButton.Click += (_, _) => SelectPreset("Minimal");
            AdvancedPresetButton.Click += (_, _) => SelectPreset("Advanced");
            DeselectAllButton.Click += (_, _) => DeselectAll();
            RestoreAppxButton.Click += (_, _) => OpenAppxRestoreWindow();
            RefreshAppxButton.Click += async (_, _) => await RefreshAppxInventoryAsync(false);
            CancelOperationButton.Click += (_, _) => CancelCurrentOperation();
            CloseOutputButton.Click += (_, _) => CloseOutputLog();
            // Catalog loading waits for Loaded rather than running in the constructor, so dialogs
            // and posted updates have a live element to work with.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again whenever the control re-enters the visual tree; this flag
            // limits the automatic load to the first time. Later reloads go through
            // RefreshCatalog.
            if (tweaksLoaded) return;
            tweaksLoaded = true;
            // Not awaited. LoadTweaksAsync catches load failures itself and reports them in the
            // loading section.
            _ = LoadTweaksAsync();
        }

        /// <summary>
        /// Records a reload request and tries to start it now. If an operation or load is running,
        /// the request waits until TryRefreshCatalog is next called, and of several calls made
        /// meanwhile the last useLocalCacheOnly value wins.
        /// </summary>
        public void RefreshCatalog(bool useLocalCacheOnly = false)
        {
            refreshCatalogFromLocalCache = useLocalCacheOnly;
            refreshCatalogWhenIdle = true;
            TryRefreshCatalog();
        }

        /// <summary>
        /// Also forwards the theme to an open restore window so both surfaces match.
        /// </summary>
        public void ApplyTheme(ElementTheme theme)
        {
            RequestedTheme = theme;
            appxRestoreWindow?.ApplyTheme(theme);
        }

        /// <summary>
        /// Used at shutdown. Closing goes through CloseForShutdown, and the field is cleared here
        /// directly rather than waiting for the Closed event.
        /// </summary>
        public void CloseSecondaryWindows()
        {
            appxRestoreWindow?.CloseForShutdown();
            appxRestoreWindow = null;
        }

        /// <summary>
        /// Called from RefreshCatalog, EndOperation and the end of LoadTweaksAsync, so a deferred
        /// request starts as soon as nothing is running. Both flags are copied and reset before the
        /// load begins. Example: a request made during a batch run waits; when the batch's
        /// EndOperation brings the count to zero, this starts one reload with the requested cache
        /// mode.
        /// </summary>
        private void TryRefreshCatalog()
        {
            if (!refreshCatalogWhenIdle || activeOperationCount > 0 || isCatalogLoading)
            {
                return;
            }

            refreshCatalogWhenIdle = false;
            var refreshUsingLocalCache = refreshCatalogFromLocalCache;
            refreshCatalogFromLocalCache = false;
            _ = LoadTweaksAsync(refreshUsingLocalCache);
        }

        /// <summary>
        /// Every call must be paired with one EndOperation, usually in a finally block. Otherwise
        /// the count never returns to zero and choices, actions, toggles and refreshes stay
        /// blocked.
        /// </summary>
        private void BeginOperation()
        {
            activeOperationCount++;
            UpdateChoiceInteractionState();
        }

        private void EndOperation()
        {
            // The clamp keeps an extra EndOperation from driving the count negative, which would
            // let new work start beside running work.
            activeOperationCount = Math.Max(0, activeOperationCount - 1);
            UpdateChoiceInteractionState();
            // After each operation the pending count and button states are recomputed and a
            // deferred catalog refresh is attempted, in that order.
            UpdateSelectedCount();
            TryRefreshCatalog();
        }

        private void UpdateChoiceInteractionState()
        {
            // The state is read now and the posted delegate only applies it. An interleaved
            // Begin/End pair can therefore reach the controls out of order, and SetButtonState
            // sets them again later.
            var enabled = activeOperationCount == 0 && !isCatalogLoading;
            ViewSupport.Post(() =>
            {
                TweakChoicesControl.IsEnabled = enabled;
                TweakActionsControl.IsEnabled = enabled;
                TogglesControl.IsEnabled = enabled;
            });
        }

        /// <summary>
        /// Run is enabled only when GetPendingSelectionCount is above zero. Undo counts only
        /// checked essential and advanced tweaks, because Appx removals and deferred choices have
        /// no undo path here. Enabled controls also require no running operation and no load.
        /// </summary>
        private void SetButtonState(bool enabled)
        {
            ViewSupport.Post(() =>
            {
                // These counts are taken inside the posted delegate, so they reflect the
                // collections when the update runs, not when it was queued.
                var essentialCount = essentialTweaks.Count(item => item.IsChecked);
                var advancedCount = advancedTweaks.Count(item => item.IsChecked);
                RunButton.IsEnabled = enabled && GetPendingSelectionCount() > 0;
                UndoButton.IsEnabled = enabled && (essentialCount + advancedCount) > 0;
                TweakChoicesControl.IsEnabled = enabled && activeOperationCount == 0 && !isCatalogLoading;
                TweakActionsControl.IsEnabled = enabled && activeOperationCount == 0 && !isCatalogLoading;
                TogglesControl.IsEnabled = enabled && activeOperationCount == 0 && !isCatalogLoading;
            });
        }

        /// <summary>
        /// Opens the single tracked operation, throwing if operationStatus already has one. It
        /// replaces the cancellation source under the lock (disposing any earlier one), switches to
        /// the progress layout, shows the cancel button and resets the status with progress 0. The
        /// returned token belongs to this operation only.
        /// </summary>
        private CancellationToken StartTrackedOperation(string operationName, string status)
        {
            if (!operationStatus.TryStart(operationName, status))
            {
                throw new InvalidOperationException(WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Operation.AnotherRunning"));
            }

            CancellationToken cancellationToken;
            lock (operationCancellationLock)
            {
                currentOperationCancellation?.Dispose();
                currentOperationCancellation = new CancellationTokenSource();
                cancellationToken = currentOperationCancellation.Token;
            }

            ShowProgress(true);
            ViewSupport.Post(() =>
            {
                CancelOperationButton.IsEnabled = true;
                ViewSupport.SetVisible(CancelOperationButton, true);
            });
            UpdateOverallUi(status, 0);
            return cancellationToken;
        }

        private void ReportTrackedOperation(TweakOperationStage stage, string status, double? progress)
        {
            // Reports that arrive after the operation ended are dropped, so a late script callback
            // cannot reopen or overwrite a finished or canceled state.
            var current = operationStatus.Current;
            if (current == null || current.IsTerminal)
            {
                return;
            }

            // The bar shows the snapshot's progress, not the raw argument; a null progress in the
            // snapshot shows as 0.
            var snapshot = operationStatus.Report(stage, status, progress);
            UpdateOverallUi(snapshot.Status, snapshot.Progress ?? 0);
            // Once the reported stage is terminal, the cancel button is removed and the token
            // source disposed right away. The progress layout is hidden only when the snapshot
            // says so.
            if (snapshot.IsTerminal)
            {
                FinishTrackedOperationControls();
                if (snapshot.ShouldDismissProgress)
                {
                    ShowProgress(false);
                }
            }
        }

        /// <summary>
        /// Used for toggle scripts. A script reporting Completed, Failed or Canceled is turned into
        /// Verifying, so the end of one script does not end the tracked toggle operation;
        /// ApplyToggleImmediateAsync reports the real final stage after all steps.
        /// </summary>
        private void ReportScriptStep(
            string operationName,
            TweakOperationStage stage,
            string status,
            double? progress)
        {
            var reportedStage = stage == TweakOperationStage.Completed ||
                stage == TweakOperationStage.Failed ||
                stage == TweakOperationStage.Canceled
                ? TweakOperationStage.Verifying
                : stage;
            ReportTrackedOperation(
                reportedStage,
                TweakScriptStatusFormatter.FormatOperationStatus(operationName, status),
                progress);
        }

        /// <summary>
        /// Same stage mapping as ReportScriptStep, for scripts inside a batch. The script's own
        /// progress is placed into the bar range [rangeStart, rangeStart + rangeLength) through
        /// TweakOperationStatus.ScaleProgress, with the current overall progress as its last
        /// argument. A null script progress leaves the bar at its current value.
        /// </summary>
        private void ReportBatchScriptStep(
            string operationName,
            TweakOperationStage stage,
            string status,
            double? progress,
            double rangeStart,
            double rangeLength)
        {
            var reportedStage = stage == TweakOperationStage.Completed ||
                stage == TweakOperationStage.Failed ||
                stage == TweakOperationStage.Canceled
                ? TweakOperationStage.Verifying
                : stage;
            var currentProgress = operationStatus.Current?.Progress ?? 0;
            var combinedProgress = progress.HasValue
                ? TweakOperationStatus.ScaleProgress(progress.Value, rangeStart, rangeLength, currentProgress)
                : currentProgress;
            ReportTrackedOperation(
                reportedStage,
                TweakScriptStatusFormatter.FormatOperationStatus(operationName, status),
                combinedProgress);
        }

        /// <summary>
        /// Can run more than once per operation (after a terminal report and again in finally
        /// blocks). The second call finds the source already null and only hides the button again.
        /// </summary>
        private void FinishTrackedOperationControls()
        {
            ViewSupport.Post(() =>
            {
                CancelOperationButton.IsEnabled = false;
                ViewSupport.SetVisible(CancelOperationButton, false);
            });
            lock (operationCancellationLock)
            {
                currentOperationCancellation?.Dispose();
                currentOperationCancellation = null;
            }
        }

        /// <summary>
        /// Only the first request for a live operation is acted on. Cancel runs inside the lock so
        /// FinishTrackedOperationControls cannot dispose the source between the null check and
        /// Cancel. A disposed source ends the method without touching the button.
        /// </summary>
        private void CancelCurrentOperation()
        {
            lock (operationCancellationLock)
            {
                var cancellation = currentOperationCancellation;
                if (cancellation == null || cancellation.IsCancellationRequested)
                {
                    return;
                }

                Log(WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Operation.CancelRequested",
                    operationStatus.Current?.OperationName ?? WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Operation.Current")));
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
            // The button is disabled only after a real cancel request, so a second click cannot
            // log the request again.
            ViewSupport.Post(() => CancelOperationButton.IsEnabled = false);
        }

        /// <summary>
        /// Gives CancellationToken.None when no tracked operation exists. ApplyToggleImmediateAsync
        /// uses this for script toggles; their tracked operation was opened by the queue's start
        /// callback.
        /// </summary>
        private CancellationToken GetCurrentOperationCancellationToken()
        {
            lock (operationCancellationLock)
            {
                return currentOperationCancellation?.Token ?? CancellationToken.None;
            }
        }

        /// <summary>
        /// Called with false while loading and with presetCatalog != null afterwards, so presets
        /// can be picked only when their file parsed.
        /// </summary>
        private void SetPresetButtonState(bool enabled)
        {
            ViewSupport.Post(() =>
            {
                StandardPresetButton.IsEnabled = enabled;
                MinimalPresetButton.IsEnabled = enabled;
                AdvancedPresetButton.IsEnabled = enabled;
            });
        }

        /// <summary>
        /// Trades the selection area for the progress and output area, using row heights plus
        /// visibility. The close-output button stays hidden while work runs;
        /// ShowCompletionDialogAsync and TrySurfacePendingDiskCleanupFailure show it again.
        /// </summary>
        private void ShowProgress(bool visible)
        {
            ViewSupport.Post(() =>
            {
                SelectionRow.Height = visible ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                OutputRow.Height = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                ViewSupport.SetVisible(SelectionSection, !visible);
                ViewSupport.SetVisible(ProgressSection, visible);
                ViewSupport.SetVisible(OutputSection, visible);
                ViewSupport.SetVisible(CloseOutputButton, false);
            });
        }

        /// <summary>
        /// Collapses the output row and gives its space back to the selection area; the progress
        /// section is left as it is.
        /// </summary>
        private void CloseOutputLog()
        {
            ViewSupport.Post(() =>
            {
                OutputRow.Height = new GridLength(0);
                ViewSupport.SetVisible(OutputSection, false);
                ViewSupport.SetVisible(CloseOutputButton, false);
                SelectionRow.Height = new GridLength(1, GridUnitType.Star);
                ViewSupport.SetVisible(SelectionSection, true);
            });
        }

        /// <summary>
        /// RunButton is made visible whatever the argument; only the selection section follows
        /// visible.
        /// </summary>
        private void ShowSelection(bool visible)
        {
            ViewSupport.Post(() =>
            {
                ViewSupport.SetVisible(SelectionSection, visible);
                ViewSupport.SetVisible(RunButton, true);
            });
        }

        /// <summary>
        /// keepVisible leaves the loading section on screen with its message after the spinner
        /// stops. LoadTweaksAsync uses it to keep a load error visible.
        /// </summary>
        private void SetLoadingState(bool isLoading, string message, bool keepVisible = false)
        {
            ViewSupport.Post(() =>
            {
                LoadingIndicator.IsActive = isLoading;
                ViewSupport.SetVisible(LoadingIndicator, isLoading);
                ViewSupport.SetVisible(LoadingSection, isLoading || keepVisible);
                LoadingStatusText.Text = message;
            });
        }

        /// <summary>
        /// A preset replaces the current selection rather than adding to it. Each essential and
        /// advanced tweak is checked exactly when its name is in the preset, compared
        /// case-insensitively, so tweaks outside the preset are unchecked. Toggles, choices and
        /// Appx apps are left alone.
        /// </summary>
        private void SelectPreset(string presetName)
        {
            if (presetCatalog == null || !presetCatalog.TryGetValue(presetName, out var presetTweaks))
            {
                Log($"[Error] The {presetName} preset is unavailable.");
                return;
            }

            // Duplicate names in the preset collapse here. The logged count is distinct preset
            // names, which can include names that match no loaded tweak.
            var presetSet = presetTweaks.ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var tweak in essentialTweaks.Concat(advancedTweaks))
            {
                tweak.IsChecked = presetSet.Contains(tweak.Name);
            }

            Log($"Selected the {presetName} preset ({presetSet.Count} configured tweaks).");
        }

        /// <summary>
        /// Clears the batch selection: tweaks, Appx apps and deferred choices. Toggles and
        /// immediate choices are skipped, because changing them would apply a system change at
        /// once.
        /// </summary>
        private void DeselectAll()
        {
            foreach (var tweak in essentialTweaks.Concat(advancedTweaks))
            {
                tweak.IsChecked = false;
            }

            foreach (var app in appxDebloatApps)
            {
                app.IsChecked = false;
            }

            foreach (var choice in tweakChoices)
            {
                if (!choice.AppliesImmediately)
                {
                    choice.Reset();
                }
            }
        }

        /// <summary>
        /// Counts what a Run would process. Example: two checked tweaks, one checked Appx app and
        /// one deferred choice set to a non-Default option give 4. A deferred choice left on
        /// Default or null, and every immediate choice, adds nothing.
        /// </summary>
        private int GetPendingSelectionCount()
        {
            return essentialTweaks.Count(item => item.IsChecked) +
                advancedTweaks.Count(item => item.IsChecked) +
                appxDebloatApps.Count(item => item.IsChecked) +
                tweakChoices.Count(choice =>
                    !choice.AppliesImmediately &&
                    choice.SelectedOption != null &&
                    !string.Equals(choice.SelectedOption, "Default", StringComparison.OrdinalIgnoreCase));
        }

        private void UpdateSelectedCount()
        {
            ViewSupport.Post(() =>
            {
                // Wrapping SetButtonState in this post makes the Run button's enabled state follow
                // the count that was just shown.
                SelectedCountValueTextBlock.Text = GetPendingSelectionCount().ToString();
                SetButtonState(activeOperationCount == 0 && !isCatalogLoading);
            });
        }

        /// <summary>
        /// PropertyChanged handler path for choices that apply at once. It ignores changes while
        /// busy or when no option is selected. The option is captured before the async work, so a
        /// later change cannot alter what this call applies.
        /// </summary>
        private void ApplyRegistryChoiceImmediate(TweakChoiceItem item)
        {
            if (activeOperationCount > 0 || isCatalogLoading || string.IsNullOrEmpty(item.SelectedOption))
            {
                return;
            }

            var selectedOption = item.SelectedOption;
            // BeginOperation runs before the fire-and-forget call, so the controls lock at once.
            // ApplyRegistryChoiceImmediateAsync's finally ends the operation.
            BeginOperation();
            _ = ApplyRegistryChoiceImmediateAsync(item, selectedOption);
        }

        private async Task ApplyRegistryChoiceImmediateAsync(TweakChoiceItem item, string selectedOption)
        {
            // GetOrAdd keeps a single semaphore per choice name even under concurrent first use,
            // so two applies of one choice never write the registry at the same time.
            var applyLock = choiceApplyLocks.GetOrAdd(item.Name, _ => new SemaphoreSlim(1, 1));
            await applyLock.WaitAsync();
            try
            {
                Log($"Applying {item.DisplayName}: {selectedOption}");
                // The registry write runs on the thread pool. ApplyState receives the choice's
                // registry entries, the option and Log, and returns false when the option was not
                // applied.
                var applied = await Task.Run(() => RegistryComboManager.ApplyState(item.Tweaks.registry, selectedOption, Log));
                if (!applied)
                {
                    // After a failed apply, the actual registry state is read back and shown, so
                    // the combobox does not claim an option that is not in effect. A failed read
                    // gives null.
                    var actualState = await Task.Run(() => TryGetRegistryChoiceState(item.Tweaks, item.DisplayName));
                    ViewSupport.Post(() =>
                    {
                        // SetSelectedOption raises PropertyChanged; the flag keeps the
                        // immediate-apply handler from applying the restored value.
                        suppressChoiceApply = true;
                        try
                        {
                            item.SetSelectedOption(actualState, true);
                        }
                        finally
                        {
                            suppressChoiceApply = false;
                        }
                    });
                    Log($"[Error] {item.DisplayName} was not changed to {selectedOption}.");
                }
            }
            catch (Exception exception)
            {
                Log($"[Error] {item.DisplayName} failed: {exception}");
            }
            finally
            {
                // The semaphore is released before EndOperation, so the next queued apply of this
                // choice can enter once the interaction lock lifts.
                applyLock.Release();
                EndOperation();
            }
        }

        /// <summary>
        /// Click handler for the catalog action buttons; the action comes from the button's Tag. It
        /// is async void, so every failure must be caught inside. The action runs as a tracked,
        /// cancellable operation.
        /// </summary>
        private async void OnTweakActionClick(object sender, RoutedEventArgs e)
        {
            if (activeOperationCount > 0 || isCatalogLoading || sender is not Button { Tag: TweakActionItem action })
            {
                return;
            }

            BeginOperation();
            SetButtonState(false);
            var cancellationToken = StartTrackedOperation(
                action.DisplayName,
                WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Processing",
                    action.DisplayName));
            Log("================================");
            Log("Running catalog action: " + action.DisplayName);
            Log("================================");

            TweakActionExecutionResult result;
            try
            {
                result = await TweakActionExecutor.ExecuteWithResultAsync(
                    action.Name,
                    Log,
                    progress =>
                    {
                        var percent = Math.Clamp(progress, 0, 100);
                        UpdateOverallUi(
                            $"{WinOneShot.Localization.LocalizationService.Get("Common.Downloading")} {percent:F0}%",
                            10 + percent * 0.8);
                    },
                    (stage, status, progress) => ReportTrackedOperation(stage, status, progress),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancellation becomes a failed result carrying the localized canceled text, and
                // it is reported as Canceled so the tracked operation closes.
                result = new TweakActionExecutionResult(
                    false,
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Action.Canceled"),
                    false);
                Log($"[Canceled] {WinOneShot.Localization.LocalizationService.Get("Tweaks.Toggle.Canceled", action.DisplayName)}");
                ReportTrackedOperation(
                    TweakOperationStage.Canceled,
                    result.UserMessage!,
                    0);
            }
            catch (Exception exception)
            {
                Log($"[Error] Tweak action failed unexpectedly: {exception}");
                // A null UserMessage makes the text below fall back to the generic action-failed
                // message.
                result = new TweakActionExecutionResult(false, null, false);
                ReportTrackedOperation(
                    TweakOperationStage.Failed,
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Action.UnexpectedFailure"),
                    0);
            }
            finally
            {
                // Controls are released before the dialog is shown, so the tab is usable again
                // while the user reads the result.
                FinishTrackedOperationControls();
                SetButtonState(true);
                EndOperation();
            }

            // The executor's own message wins; otherwise a localized completed or failed text
            // naming the action is used. A failure sets the bar to 0 and keeps the details visible
            // after the dialog.
            var content = result.UserMessage ?? WinOneShot.Localization.LocalizationService.Get(
                result.Succeeded ? "Tweaks.ActionCompleted" : "Tweaks.ActionFailed",
                action.DisplayName);
            UpdateOverallUi(content, result.Succeeded ? 100 : 0);
            Log(content);
            await ShowCompletionDialogAsync(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.ActionTitle"),
                content,
                !result.Succeeded);
        }

        /// <summary>
        /// Returns null when the state cannot be read, and logs a warning. Callers treat null as
        /// "no configured option matches".
        /// </summary>
        private string? TryGetRegistryChoiceState(WPFTweaks tweak, string displayName)
        {
            try
            {
                return RegistryComboManager.GetState(tweak.registry);
            }
            catch (Exception exception)
            {
                Log($"[Warning] Unable to read {displayName} registry state: {exception.Message}");
                return null;
            }
        }

        private void Log(string message)
        {
            // Each message goes to three places: the session log, the change log file with a local
            // timestamp, and the on-screen buffer.
            CurrentSessionLog.Write("Tweaks", message);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            FileLog.TryAppend(LogFilePath, $"[{timestamp}] [Tweaks] {message}", false, true);
            uiLogBuffer.Write(message);
        }

        /// <summary>
        /// Shows a status with a step counter and places the local progress into a slice of the
        /// bar. Example: current 3, total 5 gives " (3/5)" and local 60; with total 0 there is no
        /// counter and local progress is 0. localProgressOverride replaces the computed value,
        /// letting callers show progress before the item finishes.
        /// </summary>
        private void UpdateCurrentStep(
            string status,
            int current,
            int total,
            double rangeStart,
            double rangeLength,
            double? localProgressOverride = null)
        {
            var stepText = total > 0 ? $" ({current}/{total})" : string.Empty;
            var localProgress = localProgressOverride ?? (total > 0 ? (current * 100.0 / total) : 0);
            UpdateOverallUi(
                status + stepText,
                TweakOperationStatus.ScaleProgress(
                    localProgress,
                    rangeStart,
                    rangeLength,
                    operationStatus.Current?.Progress ?? 0));
        }

        private void UpdateOverallUi(string status, double progressValue)
        {
            // The value is passed through operationStatus.AdvanceProgressFloor, and the bar shows
            // what it returns rather than the raw argument.
            var normalizedProgress = operationStatus.AdvanceProgressFloor(progressValue);
            ViewSupport.Post(() =>
            {
                OverallStatus.Text = status;
                OverallProgress.Value = normalizedProgress;
            });
        }

        /// <summary>
        /// Reads a value for toggle detection. The path is split at its first backslash into hive
        /// and subkey, and a trailing colon on the hive is dropped. Example: "HKCU:\Software\X"
        /// opens Software\X under CurrentUser for reading. An unknown hive, a path with no
        /// backslash, a missing key or value, or any exception all give null.
        /// </summary>
        private object? GetRegistryValue(string path, string name)
        {
            try
            {
                var parts = path.Split(new[] { '\\' }, 2);
                if (parts.Length != 2) return null;
                var hiveString = parts[0].TrimEnd(':').ToUpperInvariant();
                RegistryKey? hiveKey = hiveString switch
                {
                    "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                    "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
                    "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
                    "HKU" or "HKEY_USERS" => Registry.Users,
                    "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
                    _ => null
                };
                if (hiveKey == null) return null;
                using var subKey = hiveKey.OpenSubKey(parts[1], false);
                return subKey?.GetValue(name);
            }
            catch { return null; }
        }

        /// <summary>
        /// A toggle counts as on only when every registry entry matches. Values are compared
        /// ordinally as strings. A missing value matches when the target is "&lt;RemoveEntry&gt;"
        /// or DefaultState is "true". Example: three entries, two equal and one missing with
        /// DefaultState "true", give 3 of 3 and so true. No entries gives false.
        /// </summary>
        private bool GetToggleStatus(WPFTweaks tweaks, bool verbose)
        {
            if (tweaks.registry == null || tweaks.registry.Length == 0) return false;
            var matchCount = 0;
            foreach (var setting in tweaks.registry)
            {
                var regValue = GetRegistryValue(setting.Path, setting.Name);
                if (regValue != null)
                {
                    var regStr = regValue.ToString();
                    var targetStr = setting.Value;
                    if (verbose) Log($"GetToggleStatus: Path={setting.Path}, Name={setting.Name}, RegistryValue={regStr}, TargetValue={targetStr}, Match={regStr == targetStr}");
                    if (string.Equals(regStr, targetStr, StringComparison.Ordinal))
                        matchCount++;
                }
                else
                {
                    if (verbose) Log($"GetToggleStatus: Path={setting.Path}, Name={setting.Name}, RegistryValue=<None>, DefaultState={setting.DefaultState}");
                    // RemoveEntry always counts as enabled when the value doesn't exist
                    if (setting.Value == "<RemoveEntry>")
                    {
                        matchCount++;
                    }
                    // Only treat missing value as matching if DefaultState is true
                    else if (string.Equals(setting.DefaultState?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        matchCount++;
                    }
                }
            }
            var result = matchCount == tweaks.registry.Length;
            if (verbose) Log($"GetToggleStatus result: matchCount={matchCount}, registryLength={tweaks.registry.Length}, result={result}");
            return result;
        }

        /// <summary>
        /// PropertyChanged handler for toggle items. During a catalog load, or while a state is
        /// being restored, it does nothing. While another operation runs, the checkbox is flipped
        /// back under suppressToggleApply and nothing is applied. Otherwise the new state goes to
        /// the toggle's queue.
        /// </summary>
        private void ApplyToggleImmediate(TweakItem item)
        {
            if (isCatalogLoading || suppressToggleApply) return;

            if (activeOperationCount > 0)
            {
                var attemptedState = item.IsChecked;
                Log($"[Blocked] {WinOneShot.Localization.LocalizationService.Get("Tweaks.Toggle.Blocked", item.DisplayName)}");
                suppressToggleApply = true;
                try
                {
                    // Setting IsChecked re-enters this method through PropertyChanged;
                    // suppressToggleApply makes that nested call return at once.
                    item.IsChecked = !attemptedState;
                }
                finally
                {
                    suppressToggleApply = false;
                }
                return;
            }

            // Toggles with an invoke or undo script get a tracked operation with progress, cancel
            // and a final dialog; registry- and service-only toggles do not.
            var isScriptBacked = item.Tweaks.InvokeScript?.Length > 0 ||
                item.Tweaks.UndoScript?.Length > 0;
            // The queue is made on first use and captures this item. Its start callback opens the
            // operation and its end callback closes it, so BeginOperation and EndOperation stay
            // paired around the queued work.
            toggleApplyQueues.GetOrAdd(item.Name, _ => new LatestValueTaskQueue<bool>(
                    isOn => ApplyToggleImmediateAsync(item, isOn),
                    exception => Log($"[Error] Toggle {item.DisplayName} queue failed: {exception}"),
                    () =>
                    {
                        BeginOperation();
                        if (isScriptBacked)
                        {
                            StartTrackedOperation(
                                item.DisplayName,
                                WinOneShot.Localization.LocalizationService.Get(
                                    "Tweaks.Toggle.Preparing",
                                    item.DisplayName));
                        }
                    },
                    () =>
                    {
                        FinishTrackedOperationControls();
                        EndOperation();
                    }))
                .Enqueue(item.IsChecked);
        }

        /// <summary>
        /// Applies or reverts one toggle. Registry entries come first, then services, then the
        /// invoke scripts (turning on) or undo scripts (turning off). Any failed step clears
        /// toggleSucceeded, and the checkbox is then reset to the state actually in effect. Only
        /// script toggles take the tracked cancellation token.
        /// </summary>
        private async Task ApplyToggleImmediateAsync(TweakItem item, bool isOn)
        {
            var tweaks = item.Tweaks;
            var isScriptBacked = tweaks.InvokeScript?.Length > 0 || tweaks.UndoScript?.Length > 0;
            var cancellationToken = isScriptBacked
                ? GetCurrentOperationCancellationToken()
                : CancellationToken.None;
            bool toggleSucceeded = true;

            async Task ExecuteToggleAsync()
            {
                Log($"Toggle: {item.DisplayName} -> {(isOn ? "ON" : "OFF")}");
                cancellationToken.ThrowIfCancellationRequested();

                if (tweaks.registry != null && tweaks.registry.Length > 0)
                {
                    // Entries with an empty path or name are skipped and count as neither success
                    // nor failure.
                    foreach (var setting in tweaks.registry.Where(entry =>
                        !string.IsNullOrEmpty(entry.Path) && !string.IsNullOrEmpty(entry.Name)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var regPath = NormalizeRegistryPath(setting.Path);
                        // "<RemoveEntry>" means the value is deleted: when turning on if it is the
                        // target Value, when turning off if it is the OriginalValue. Every other
                        // case writes Value or OriginalValue with the entry's Type.
                        if (isOn && setting.Value == "<RemoveEntry>")
                        {
                            toggleSucceeded &= RegistryManager.DeleteRegistryValue(
                                regPath,
                                setting.Name,
                                Log);
                        }
                        else if (!isOn && setting.OriginalValue == "<RemoveEntry>")
                        {
                            toggleSucceeded &= RegistryManager.DeleteRegistryValue(
                                regPath,
                                setting.Name,
                                Log);
                        }
                        else
                        {
                            var value = isOn ? setting.Value : setting.OriginalValue;
                            toggleSucceeded &= RegistryManager.ChangeRegistryKey(
                                regPath,
                                setting.Name,
                                value,
                                setting.Type,
                                Log);
                        }
                    }
                }

                if (tweaks.service != null && tweaks.service.Length > 0)
                {
                    foreach (var service in tweaks.service)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Services with an OriginalType switch between StartupType and
                        // OriginalType. Services without one are only changed when turning on, so
                        // turning off leaves them as they are.
                        if (!string.IsNullOrWhiteSpace(service.OriginalType))
                        {
                            toggleSucceeded &= ServiceManager.ChangeServiceStartupType(
                                service.Name,
                                isOn ? service.StartupType : service.OriginalType,
                                Log);
                            continue;
                        }

                        if (isOn)
                        {
                            toggleSucceeded &= ServiceManager.ChangeServiceStartupType(
                                service.Name,
                                service.StartupType,
                                Log);
                        }
                    }
                }

                if (isOn && tweaks.InvokeScript?.Length > 0)
                {
                    foreach (var script in tweaks.InvokeScript.Where(s => !string.IsNullOrWhiteSpace(s)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The earlier result is saved before the await and then combined, so one
                        // failed script keeps the toggle failed even when later scripts succeed.
                        // All scripts still run.
                        var previousSucceeded = toggleSucceeded;
                        var scriptSucceeded = await NativeScriptOperationRunner.InvokeScriptAsync(
                            script,
                            Log,
                            false,
                            (stage, status, progress) => ReportScriptStep(item.DisplayName, stage, status, progress),
                            cancellationToken);
                        toggleSucceeded = previousSucceeded && scriptSucceeded;
                    }
                }

                if (!isOn && tweaks.UndoScript?.Length > 0)
                {
                    foreach (var script in tweaks.UndoScript.Where(s => !string.IsNullOrWhiteSpace(s)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var previousSucceeded = toggleSucceeded;
                        var scriptSucceeded = await NativeScriptOperationRunner.UndoScriptAsync(
                            script,
                            Log,
                            (stage, status, progress) => ReportScriptStep(item.DisplayName, stage, status, progress),
                            cancellationToken);
                        toggleSucceeded = previousSucceeded && scriptSucceeded;
                    }
                }

                Log(toggleSucceeded
                    ? $"Toggle {item.DisplayName} applied"
                    : $"[Error] Toggle {item.DisplayName} completed with one or more failed operations");
            }

            bool canceled = false;
            try
            {
                // Task.Run receives the token too; if cancellation is already requested, the task
                // is canceled before the body runs and the catch below handles it.
                await Task.Run(ExecuteToggleAsync, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                canceled = true;
                toggleSucceeded = false;
                Log($"[Canceled] {WinOneShot.Localization.LocalizationService.Get("Tweaks.Toggle.Canceled", item.DisplayName)}");
                ReportTrackedOperation(
                    TweakOperationStage.Canceled,
                    WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Toggle.Canceled",
                        item.DisplayName),
                    0);
            }
            catch (Exception exception)
            {
                toggleSucceeded = false;
                Log($"[Error] Toggle {item.DisplayName} failed: {exception}");
                if (isScriptBacked)
                {
                    ReportTrackedOperation(
                        TweakOperationStage.Failed,
                        WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Toggle.FailedDetails",
                            item.DisplayName),
                        0);
                }
            }

            // On failure the checkbox is set to the real state. With registry entries it is read
            // through GetToggleStatus; without them the requested change is assumed not to have
            // happened. Example: turning on a service-only toggle fails, so the box returns to
            // off.
            if (!toggleSucceeded)
            {
                var actualState = tweaks.registry?.Length > 0
                    ? GetToggleStatus(tweaks, false)
                    : !isOn;
                ViewSupport.Post(() =>
                {
                    suppressToggleApply = true;
                    try
                    {
                        item.IsChecked = actualState;
                    }
                    finally
                    {
                        suppressToggleApply = false;
                    }
                });
            }

            // Only script toggles opened a tracked operation, so only they report a final stage
            // and show a dialog.
            if (isScriptBacked)
            {
                var message = canceled
                    ? WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Toggle.Canceled",
                        item.DisplayName)
                    : toggleSucceeded
                        ? WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Toggle.Succeeded",
                            item.DisplayName)
                        : WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Toggle.FailedOperationDetails",
                            item.DisplayName);
                // The final stage is reported only if a cancel or failure report has not already
                // closed the operation. The "continues in background" predicate is always false
                // here because toggles start no background work.
                if (!operationStatus.Current!.IsTerminal)
                {
                    TweakBatchCancellation.ReportTerminal(
                        operationCancellationLock,
                        () => false,
                        cancellationToken,
                        _ => ReportTrackedOperation(
                            toggleSucceeded
                                ? TweakOperationStage.Completed
                                : TweakOperationStage.Failed,
                            message,
                            toggleSucceeded ? 100 : 0));
                }
                await ShowCompletionDialogAsync(
                    canceled
                        ? WinOneShot.Localization.LocalizationService.Get("Tweaks.Toggle.CanceledTitle")
                        : toggleSucceeded
                            ? WinOneShot.Localization.LocalizationService.Get("Tweaks.CompleteTitle")
                            : WinOneShot.Localization.LocalizationService.Get("Tweaks.Toggle.FailedTitle"),
                    message,
                    !toggleSucceeded);
            }
        }

        /// <summary>
        /// If a load is already running, this records a refresh request, and the running load's
        /// finally starts another one. Steps: presets (optional), Appx loading started alongside,
        /// tweaks.json (required; a failure reaches the outer catch), DNS (optional), item building
        /// on the thread pool, then a posted rebuild of the collections.
        /// </summary>
        private async Task LoadTweaksAsync(
            bool useLocalCacheOnly = false)
        {
            if (isCatalogLoading)
            {
                refreshCatalogWhenIdle = true;
                return;
            }

            isCatalogLoading = true;
            // Hit testing is turned off so the selection cannot be changed while the collections
            // are cleared and rebuilt.
            ViewSupport.Post(() => SelectionSection.IsHitTestVisible = false);
            try
            {
                try
                {
                    SetLoadingState(true, WinOneShot.Localization.LocalizationService.Get("Tweaks.Loading"), false);
                    SetPresetButtonState(false);
                    try
                    {
                        // useLocalCacheOnly chooses between ConfigAssetCache.LoadLocalTextAsync
                        // and LoadTextAsync; the same choice is used for each catalog file in this
                        // load.
                        var presetContent = useLocalCacheOnly
                            ? await ConfigAssetCache.LoadLocalTextAsync(
                                "preset.json",
                                Log)
                            : await ConfigAssetCache.LoadTextAsync(
                                "preset.json",
                                Log);
                        presetCatalog = ConfigJsonParser.ParsePresets(presetContent);
                    }
                    catch (Exception presetException)
                    {
                        presetCatalog = null;
                        SetPresetButtonState(false);
                        Log(
                            $"[Warning] Presets are unavailable; cached tweak and Appx catalogs will still load: {presetException.Message}");
                    }

                    // The Appx load starts before the tweaks file is awaited so both loads
                    // overlap. LoadAppxDebloatAsync catches its own failures, and the await before
                    // the rebuild only waits for it to finish.
                    var appxLoadTask = LoadAppxDebloatAsync(useLocalCacheOnly);
                    var content = useLocalCacheOnly
                        ? await ConfigAssetCache.LoadLocalTextAsync(
                            "tweaks.json",
                            Log)
                        : await ConfigAssetCache.LoadTextAsync(
                            "tweaks.json",
                            Log);

                    Root root = ConfigJsonParser.ParseTweaks(content);
                    // Localized catalog text is applied to the parsed root before items are built
                    // from it.
                    CatalogLocalization.Apply(root);

                    Log("Successfully parsed tweaks configuration");

                    try
                    {
                        var dnsContent = useLocalCacheOnly
                            ? await ConfigAssetCache.LoadLocalTextAsync(
                                "dns.json",
                                Log)
                            : await ConfigAssetCache.LoadTextAsync(
                                "dns.json",
                                Log);
                        dnsProviders = ConfigJsonParser.ParseDns(dnsContent);
                        Log($"Successfully parsed {dnsProviders.Count} DNS providers");
                    }
                    catch (Exception dnsException)
                    {
                        dnsProviders = new DnsRoot();
                        Log($"[Warning] DNS provider configuration is unavailable: {dnsException.Message}");
                    }

                    // Building runs on the thread pool because it reads the registry for toggle
                    // and choice states. Blank categories become "Other". Items sort by Order,
                    // with a blank Order treated as "z" so it comes last, then by display text.
                    // Example: orders "a", blank, "b" sort as "a", "b", blank.
                    var computedTweaks = await Task.Run(() =>
                        TweakControlCatalog.Create(root)
                            .Select(definition => new
                            {
                                Category = string.IsNullOrWhiteSpace(definition.Tweak.DisplayCategory)
                                    ? "Other"
                                    : definition.Tweak.DisplayCategory,
                                SourceCategory = string.IsNullOrWhiteSpace(definition.Tweak.category)
                                    ? "Other"
                                    : definition.Tweak.category,
                                Definition = definition
                            })
                            .OrderBy(entry => string.IsNullOrWhiteSpace(entry.Definition.Tweak.Order)
                                ? "z"
                                : entry.Definition.Tweak.Order, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(entry => string.IsNullOrWhiteSpace(entry.Definition.Tweak.DisplayContent)
                                ? entry.Definition.Name
                                : entry.Definition.Tweak.DisplayContent,
                                StringComparer.CurrentCultureIgnoreCase)
                            .ToList()
                            .Select(entry =>
                            {
                                var definition = entry.Definition;
                                var tweak = definition.Tweak;
                                string displayName = string.IsNullOrWhiteSpace(tweak.DisplayContent)
                                    ? definition.Name
                                    : tweak.DisplayContent;
                                // The summary lists each non-empty operation kind with its count.
                                // Example: three registry values and one service give two
                                // localized parts joined by ", ".
                                var actionSummary = new[]
                                    {
                                        (tweak.registry?.Length ?? 0, "Tweaks.Detail.Registry"),
                                        (tweak.service?.Length ?? 0, "Tweaks.Detail.Services"),
                                        (tweak.ScheduledTask?.Length ?? 0, "Tweaks.Detail.ScheduledTasks"),
                                        (tweak.appx?.Length ?? 0, "Tweaks.Detail.Apps"),
                                        (tweak.InvokeScript?.Length ?? 0, "Tweaks.Detail.Scripts")
                                    }.Where(part => part.Item1 > 0)
                                     .Select(part => WinOneShot.Localization.LocalizationService.Get(
                                        part.Item2,
                                        part.Item1));
                                // A combobox is backed by the registry only when it has registry
                                // entries and each entry defines at least one value. Only these
                                // choices read their initial option from the registry.
                                var isCatalogChoiceSupported = definition.Kind == TweakControlKind.ComboBox &&
                                    tweak.registry != null && tweak.registry.Length > 0 &&
                                    tweak.registry.All(setting => setting.Values.Count > 0);
                                // Registry-backed choices start on the option the registry
                                // matches, or null with a warning. Others start on "Default" if
                                // offered, else on the first option, else null.
                                var initialChoice = isCatalogChoiceSupported
                                    ? TryGetRegistryChoiceState(tweak, displayName)
                                    : definition.Options.FirstOrDefault(option =>
                                        string.Equals(option, "Default", StringComparison.OrdinalIgnoreCase)) ??
                                      definition.Options.FirstOrDefault();
                                if (isCatalogChoiceSupported && string.IsNullOrWhiteSpace(initialChoice))
                                {
                                    Log(
                                        $"[Warning] {displayName} registry values do not match a configured combobox state.");
                                }
                                return new PreparedTweak(
                                    definition.Name,
                                    displayName,
                                    string.Join(", ", actionSummary),
                                    tweak.DisplayDescription,
                                    entry.Category,
                                    entry.SourceCategory,
                                    tweak,
                                    definition.Kind,
                                    definition.Options,
                                    initialChoice,
                                    isCatalogChoiceSupported,
                                    definition.Kind == TweakControlKind.Toggle && GetToggleStatus(tweak, false));
                            })
                            .ToList());

                    await appxLoadTask;
                    ViewSupport.Post(() =>
                    {
                        // Preserve selection and pending (uncommitted) state across a catalog refresh.
                        var previouslySelected = essentialTweaks.Concat(advancedTweaks)
                            .Where(item => item.IsChecked)
                            .Select(item => item.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Checked batch tweaks and deferred choice options are captured before the
                        // collections are cleared, so a reload keeps what the user selected but
                        // has not applied.
                        var pendingChoices = tweakChoices
                            .Where(choice => !choice.AppliesImmediately && choice.SelectedOption != null)
                            .ToDictionary(choice => choice.Name, choice => choice.SelectedOption!, StringComparer.OrdinalIgnoreCase);

                        essentialTweaks.Clear();
                        advancedTweaks.Clear();
                        // The queues hold callbacks bound to the old items; clearing them makes
                        // the next change of a new toggle build a queue bound to the new item.
                        toggleApplyQueues.Clear();
                        toggles.Clear();
                        tweakChoices.Clear();
                        tweakActions.Clear();
                        foreach (var tweakConfig in computedTweaks)
                        {
                            if (tweakConfig.Kind == TweakControlKind.ComboBox)
                            {
                                var initialChoice = tweakConfig.InitialChoice;
                                // A kept deferred option is restored only if the reloaded choice
                                // still offers it (case-insensitive), using the catalog's
                                // spelling. Otherwise the freshly computed initial option is used.
                                if (!tweakConfig.AppliesImmediately &&
                                    pendingChoices.TryGetValue(tweakConfig.Key, out var pendingChoice))
                                {
                                    initialChoice = tweakConfig.Options.FirstOrDefault(option =>
                                        string.Equals(option, pendingChoice, StringComparison.OrdinalIgnoreCase)) ?? initialChoice;
                                }
                                var choice = new TweakChoiceItem(
                                    tweakConfig.Key,
                                    tweakConfig.DisplayName,
                                    tweakConfig.CatalogDescription,
                                    tweakConfig.Category,
                                    tweakConfig.Tweaks,
                                    tweakConfig.Options,
                                    initialChoice,
                                    tweakConfig.AppliesImmediately);
                                // Immediate choices apply on each SelectedOption change unless
                                // suppressChoiceApply is raised. Deferred choices only refresh the
                                // pending count.
                                if (choice.AppliesImmediately)
                                {
                                    choice.PropertyChanged += (_, eventArgs) =>
                                    {
                                        if (!suppressChoiceApply && eventArgs.PropertyName == nameof(TweakChoiceItem.SelectedOption))
                                        {
                                            ApplyRegistryChoiceImmediate(choice);
                                        }
                                    };
                                }
                                else
                                {
                                    choice.PropertyChanged += (_, eventArgs) =>
                                    {
                                        if (eventArgs.PropertyName == nameof(TweakChoiceItem.SelectedOption))
                                        {
                                            UpdateSelectedCount();
                                        }
                                    };
                                }
                                tweakChoices.Add(choice);
                                continue;
                            }
                            if (tweakConfig.Kind == TweakControlKind.Button)
                            {
                                tweakActions.Add(new TweakActionItem(
                                    tweakConfig.Key,
                                    tweakConfig.DisplayName,
                                    tweakConfig.CatalogDescription,
                                    tweakConfig.Category));
                                continue;
                            }

                            var item = new TweakItem(
                                tweakConfig.Key,
                                tweakConfig.DisplayName,
                                tweakConfig.Description,
                                tweakConfig.CatalogDescription,
                                tweakConfig.Tweaks);
                            if (tweakConfig.Kind == TweakControlKind.Toggle)
                            {
                                // IsChecked is set before the handler is attached, so the initial
                                // state read from the registry does not trigger an apply. The same
                                // order is used for batch items below.
                                item.IsChecked = tweakConfig.InitialState;
                                item.PropertyChanged += (_, eventArgs) =>
                                {
                                    if (eventArgs.PropertyName == nameof(TweakItem.IsChecked))
                                    {
                                        ApplyToggleImmediate(item);
                                    }
                                };
                            }
                            else
                            {
                                item.IsChecked = previouslySelected.Contains(tweakConfig.Key);
                                item.PropertyChanged += (_, eventArgs) =>
                                {
                                    if (eventArgs.PropertyName == nameof(TweakItem.IsChecked))
                                    {
                                        UpdateSelectedCount();
                                    }
                                };
                            }

                            // Placement uses the raw source category, not the display category.
                            // Toggles go to their own list, categories containing "Essential"
                            // (case-insensitive) go to essential, and the rest go to advanced.
                            if (tweakConfig.Kind == TweakControlKind.Toggle)
                            {
                                toggles.Add(item);
                            }
                            else if (tweakConfig.SourceCategory.Contains("Essential", StringComparison.OrdinalIgnoreCase))
                            {
                                essentialTweaks.Add(item);
                            }
                            else
                            {
                                advancedTweaks.Add(item);
                            }
                        }

                        // Each control kind is counted for the loaded message, including actions
                        // and choices.
                        var total = essentialTweaks.Count + advancedTweaks.Count + toggles.Count + tweakChoices.Count + tweakActions.Count;
                        Log($"Found {total} total tweak controls");
                        SetLoadingState(false, WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Loaded",
                            total), false);
                        ShowSelection(true);
                        SetButtonState(true);
                        SetPresetButtonState(presetCatalog != null);
                        UpdateSelectedCount();
                    });
                }
                catch (Exception ex)
                {
                    SetPresetButtonState(false);
                    Log($"Error loading tweaks.json: {ex.Message}");
                    Log("Error: Unable to load configuration");
                    SetLoadingState(false, WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.LoadFailed",
                        ex.Message), true);
                }
            }
            finally
            {
                // These steps run on success and failure: the loading flag clears, hit testing
                // returns, the interaction state is refreshed, and a refresh requested during this
                // load starts now.
                isCatalogLoading = false;
                ViewSupport.Post(() => SelectionSection.IsHitTestVisible = true);
                UpdateChoiceInteractionState();
                TryRefreshCatalog();
            }
        }

        /// <summary>
        /// Loads appx.json, applies localization, updates an open restore window and reads the
        /// installed packages. The inventory call passes true because isCatalogLoading is still
        /// raised during the load that calls this method. On failure the list is emptied and both
        /// Appx buttons are disabled.
        /// </summary>
        private async Task LoadAppxDebloatAsync(bool useLocalCacheOnly)
        {
            try
            {
                var content = useLocalCacheOnly
                    ? await ConfigAssetCache.LoadLocalTextAsync(
                        "appx.json",
                        Log)
                    : await ConfigAssetCache.LoadTextAsync(
                        "appx.json",
                        Log);
                appxCatalog = ConfigJsonParser.ParseAppx(content);
                CatalogLocalization.Apply(appxCatalog);
                appxRestoreWindow?.UpdateCatalog(appxCatalog);
                Log($"Successfully parsed {appxCatalog.Count} Appx removal definitions");
                await RefreshAppxInventoryAsync(true);
            }
            catch (Exception exception)
            {
                appxCatalog = null;
                Log($"[Error] Appx debloat catalog is unavailable: {exception.Message}");
                ViewSupport.Post(() =>
                {
                    appxDebloatApps.Clear();
                    AppxDebloatStatusText.Text = WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Appx.LoadFailed",
                        exception.Message);
                    RestoreAppxButton.IsEnabled = false;
                    RefreshAppxButton.IsEnabled = false;
                });
            }
        }

        /// <summary>
        /// Rebuilds the Appx list from the installed packages that match the catalog. It is skipped
        /// during a catalog load unless that load called it, and skipped when no catalog exists. It
        /// counts as an operation, so it blocks other work until its finally.
        /// </summary>
        private async Task RefreshAppxInventoryAsync(bool allowDuringCatalogLoad)
        {
            if (isCatalogLoading && !allowDuringCatalogLoad)
            {
                return;
            }

            var catalog = appxCatalog;
            if (catalog == null)
            {
                return;
            }

            BeginOperation();
            ViewSupport.Post(() =>
            {
                RefreshAppxButton.IsEnabled = false;
                RestoreAppxButton.IsEnabled = false;
                AppxDebloatStatusText.Text = WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Appx.Reading");
            });

            try
            {
                var installedPackages = await MSStore.GetInstalledPackagesAsync();
                var installedDefinitions = AppxDebloatCatalog.FindInstalled(catalog, installedPackages);
                // Checked keys are taken before the list is cleared, and ShouldSelectAfterRefresh
                // decides from them whether each rebuilt item starts checked.
                var selectedKeys = appxDebloatApps
                    .Where(item => item.IsChecked)
                    .Select(item => item.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                ViewSupport.Post(() =>
                {
                    appxDebloatApps.Clear();
                    foreach (var definition in installedDefinitions)
                    {
                        // IsChecked is set in the initializer, before the handler is attached, so
                        // building the list does not update the count once per item.
                        var item = new AppxDebloatItem(definition)
                        {
                            IsChecked = AppxDebloatCatalog.ShouldSelectAfterRefresh(
                                definition.Key,
                                selectedKeys)
                        };
                        item.PropertyChanged += (_, eventArgs) =>
                        {
                            if (eventArgs.PropertyName == nameof(AppxDebloatItem.IsChecked))
                            {
                                UpdateSelectedCount();
                            }
                        };
                        appxDebloatApps.Add(item);
                    }
                    AppxDebloatStatusText.Text = installedDefinitions.Count == 0
                        ? WinOneShot.Localization.LocalizationService.Get("Tweaks.Appx.NoMatches")
                        : WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Appx.Showing",
                            installedDefinitions.Count);
                    RefreshAppxButton.IsEnabled = true;
                    RestoreAppxButton.IsEnabled = true;
                    UpdateSelectedCount();
                });
                Log(
                    $"Appx inventory found {installedPackages.Count} package registrations and {installedDefinitions.Count} removable apps");
            }
            catch (Exception exception)
            {
                Log($"[Error] Failed to read installed Appx packages: {exception.Message}");
                ViewSupport.Post(() =>
                {
                    AppxDebloatStatusText.Text = WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Appx.ReadFailed",
                        exception.Message);
                    RefreshAppxButton.IsEnabled = true;
                    RestoreAppxButton.IsEnabled = true;
                });
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Opens nothing without a catalog. An existing window is only activated, so there is never
        /// more than one.
        /// </summary>
        private void OpenAppxRestoreWindow()
        {
            var catalog = appxCatalog;
            if (catalog == null)
            {
                return;
            }
            if (appxRestoreWindow != null)
            {
                appxRestoreWindow.Activate();
                return;
            }

            appxRestoreWindow = new AppxRestoreWindow(catalog);
            appxRestoreWindow.ApplyTheme(App.Instance.CurrentTheme);
            appxRestoreWindow.Closed += (_, _) => appxRestoreWindow = null;
            appxRestoreWindow.Activate();
        }

        /// <summary>
        /// Asks for confirmation when Appx apps are checked; the default button is Cancel, so
        /// pressing Enter does not remove anything. It then snapshots deferred choices, opens the
        /// tracked operation and starts the batch without awaiting it.
        /// </summary>
        private async Task StartTweaksAsync()
        {
            if (activeOperationCount > 0 || isCatalogLoading)
            {
                return;
            }

            var selectedAppxApps = appxDebloatApps
                .Where(item => item.IsChecked)
                .ToList();
            if (selectedAppxApps.Count > 0)
            {
                var appNames = string.Join(
                    Environment.NewLine,
                    selectedAppxApps.Select(app => $"- {app.DisplayName}"));
                var confirmationDialog = new ContentDialog
                {
                    Title = WinOneShot.Localization.LocalizationService.Get("Tweaks.Appx.ConfirmTitle"),
                    Content = WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Appx.ConfirmContent",
                        selectedAppxApps.Count,
                        Environment.NewLine,
                        appNames),
                    PrimaryButtonText = WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Appx.RemoveSelected"),
                    CloseButtonText = WinOneShot.Localization.LocalizationService.Get("Common.Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                var confirmation = await confirmationDialog.ShowAsync();
                if (confirmation != ContentDialogResult.Primary)
                {
                    Log(WinOneShot.Localization.LocalizationService.Get("Tweaks.Appx.Canceled"));
                    return;
                }
            }

            // The busy checks run again after the dialog, because a toggle, choice or refresh may
            // have started while it was open.
            if (activeOperationCount > 0 || isCatalogLoading)
            {
                return;
            }

            ShowProgress(true);
            SetButtonState(false);
            // Deferred choices are captured here, before the batch moves to the thread pool,
            // including any left on "Default"; RunTweaksAsync filters those out.
            var choiceSelections = tweakChoices
                .Where(choice => !choice.AppliesImmediately && choice.SelectedOption != null)
                .ToDictionary(
                    choice => choice.Name,
                    choice => choice.SelectedOption!,
                    StringComparer.Ordinal);
            // BeginOperation runs before the tracked operation starts. The finally in
            // RunTweaksSafelyAsync ends both.
            BeginOperation();
            var cancellationToken = StartTrackedOperation(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.Apply.OperationName"),
                WinOneShot.Localization.LocalizationService.Get("Tweaks.Starting"));

            _ = RunTweaksSafelyAsync(choiceSelections, cancellationToken);
        }

        /// <summary>
        /// Runs the batch on the thread pool and turns a cancel or unexpected exception into a
        /// final report and dialog. A TweakScriptCleanupException shows its own message; other
        /// exceptions show a generic text. The finally always releases the cancel controls and the
        /// operation count.
        /// </summary>
        private async Task RunTweaksSafelyAsync(
            IReadOnlyDictionary<string, string> choiceSelections,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() => RunTweaksAsync(choiceSelections, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                var message = WinOneShot.Localization.LocalizationService.Get("Tweaks.Apply.Canceled");
                Log($"[Canceled] {message}");
                ReportTrackedOperation(TweakOperationStage.Canceled, message, 0);
                SetButtonState(true);
                await ShowCompletionDialogAsync(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Apply.CanceledTitle"),
                    message,
                    true);
            }
            catch (Exception exception)
            {
                Log($"[Error] Unexpected tweak execution failure: {exception}");
                var message = exception is TweakScriptCleanupException cleanupException
                    ? cleanupException.Message
                    : WinOneShot.Localization.LocalizationService.Get("Tweaks.UnexpectedError");
                UpdateOverallUi(
                    message,
                    0);
                ReportTrackedOperation(TweakOperationStage.Failed, message, 0);
                SetButtonState(true);
                await ShowCompletionDialogAsync(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Apply.FailedTitle"),
                    message,
                    true);
            }
            finally
            {
                FinishTrackedOperationControls();
                EndOperation();
            }
        }

        /// <summary>
        /// No confirmation is asked for undo. The checked tweaks are captured on the calling thread
        /// and the tracked operation opens before the work is handed off.
        /// </summary>
        private void StartUndoTweaks()
        {
            if (activeOperationCount > 0 || isCatalogLoading)
            {
                return;
            }

            var selectedTweaks = essentialTweaks.Concat(advancedTweaks)
                .Where(tweak => tweak.IsChecked && tweak.Tweaks != null)
                .ToList();
            ShowProgress(true);
            SetButtonState(false);
            BeginOperation();
            var cancellationToken = StartTrackedOperation(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.Undo.OperationName"),
                WinOneShot.Localization.LocalizationService.Get("Tweaks.UndoStarting"));

            _ = RunUndoTweaksSafelyAsync(selectedTweaks, cancellationToken);
        }

        /// <summary>
        /// Same outcome handling as RunTweaksSafelyAsync, with undo-specific texts and titles.
        /// </summary>
        private async Task RunUndoTweaksSafelyAsync(
            IReadOnlyList<TweakItem> selectedTweaks,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() => RunUndoTweaksAsync(selectedTweaks, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                var message = WinOneShot.Localization.LocalizationService.Get("Tweaks.Undo.Canceled");
                Log($"[Canceled] {message}");
                ReportTrackedOperation(TweakOperationStage.Canceled, message, 0);
                SetButtonState(true);
                await ShowCompletionDialogAsync(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Undo.CanceledTitle"),
                    message,
                    true);
            }
            catch (Exception exception)
            {
                Log($"[Error] Unexpected tweak undo failure: {exception}");
                var message = exception is TweakScriptCleanupException cleanupException
                    ? cleanupException.Message
                    : WinOneShot.Localization.LocalizationService.Get("Tweaks.UnexpectedError");
                UpdateOverallUi(
                    message,
                    0);
                ReportTrackedOperation(TweakOperationStage.Failed, message, 0);
                SetButtonState(true);
                await ShowCompletionDialogAsync(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.Undo.FailedTitle"),
                    message,
                    true);
            }
            finally
            {
                FinishTrackedOperationControls();
                EndOperation();
            }
        }

        /// <summary>
        /// Reverts the captured tweaks in reverse list order. For each tweak it restores registry
        /// values, then services, then scheduled tasks, then runs undo scripts, with a share of the
        /// bar per tweak. An empty selection ends as Canceled.
        /// </summary>
        private async Task RunUndoTweaksAsync(
            IReadOnlyList<TweakItem> selectedTweaks,
            CancellationToken cancellationToken)
        {
            if (selectedTweaks.Count == 0)
            {
                Log(WinOneShot.Localization.LocalizationService.Get("Tweaks.NothingSelectedDetail"));
                UpdateOverallUi(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.NothingSelected"),
                    0);
                ReportTrackedOperation(TweakOperationStage.Canceled, WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.NothingSelected"), 0);
                ShowProgress(false);
                SetButtonState(true);
                return;
            }

            UpdateOverallUi(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.UndoStarting"),
                0);
            Log("================================");
            Log("Undoing selected tweaks:");
            foreach (var tweak in selectedTweaks)
            {
                Log($"  - {tweak.DisplayName} ({tweak.Description})");
            }
            Log("================================");

            var failedTweaks = new HashSet<string>(StringComparer.Ordinal);
            // Reverse order runs the undo steps of the last tweak in the list first.
            var tweaksInUndoOrder = selectedTweaks.Reverse().ToArray();
            for (var tweakIndex = 0; tweakIndex < tweaksInUndoOrder.Length; tweakIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tweakItem = tweaksInUndoOrder[tweakIndex];
                var tweaks = tweakItem.Tweaks;
                var undoSucceeded = true;
                var hasUndoDefinitions = tweaks.registry?.Length > 0 ||
                    tweaks.service?.Length > 0 ||
                    tweaks.ScheduledTask?.Length > 0 ||
                    tweaks.UndoScript?.Length > 0;
                var performedUndoOperation = false;
                // Each tweak gets an equal share of 0..100. Example: four tweaks give a length of
                // 25, and the second (index 1) starts at 25. Inside that share the space is split
                // by operation count; the Math.Max keeps a tweak with no operations from dividing
                // by zero.
                var baseProgress = tweakIndex * 100.0 / tweaksInUndoOrder.Length;
                var groupProgressLength = 100.0 / tweaksInUndoOrder.Length;
                var registryWeight = tweaks.registry?.Length ?? 0;
                var serviceWeight = tweaks.service?.Length ?? 0;
                var scheduledTaskWeight = tweaks.ScheduledTask?.Length ?? 0;
                var undoScripts = tweaks.UndoScript?.Where(script => !string.IsNullOrWhiteSpace(script)).ToArray() ?? Array.Empty<string>();
                var scriptWeight = undoScripts.Length;
                var totalStepWeight = Math.Max(1, registryWeight + serviceWeight + scheduledTaskWeight + scriptWeight);
                var completedStepWeight = 0;

                // completedStepWeight is read when the step is reported, so a category's range
                // starts after the categories already finished for this tweak.
                void UpdateToggleStep(string status, int current, int total, int categoryWeight, double? localProgressOverride = null)
                {
                    var (rangeStart, rangeLength) = TweakOperationStatus.AllocateProgressRange(
                        baseProgress,
                        groupProgressLength,
                        completedStepWeight,
                        categoryWeight,
                        totalStepWeight);
                    UpdateCurrentStep(status, current, total, rangeStart, rangeLength, localProgressOverride);
                }

                Log("--------------------------------");
                Log($"Undoing: {tweakItem.DisplayName}");
                UpdateOverallUi(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.UndoProcessing", tweakItem.DisplayName),
                    baseProgress);

                if (tweaks.registry?.Length > 0)
                {
                    Log($"  Restoring {tweaks.registry.Length} registry values...");
                    for (var index = 0; index < tweaks.registry.Length; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var setting = tweaks.registry[index];
                        if (string.IsNullOrWhiteSpace(setting.Path) || string.IsNullOrWhiteSpace(setting.Name))
                            continue;

                        performedUndoOperation = true;
                        var regPath = NormalizeRegistryPath(setting.Path);
                        var statusText = WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Progress.Applying",
                            setting.Name);
                        // Reports before the write with local progress index/count and after it
                        // with (index+1)/count. Example: the first of four values moves its slice
                        // from 0% to 25%.
                        UpdateToggleStep(
                            statusText,
                            index + 1,
                            tweaks.registry.Length,
                            registryWeight,
                            (index / (double)tweaks.registry.Length) * 100);

                        bool success;
                        // An OriginalValue of "<RemoveEntry>" deletes the value; any other
                        // non-blank OriginalValue is written back with the entry's Type.
                        if (string.Equals(setting.OriginalValue, "<RemoveEntry>", StringComparison.Ordinal))
                        {
                            success = RegistryManager.DeleteRegistryValue(regPath, setting.Name, Log);
                        }
                        else if (!string.IsNullOrWhiteSpace(setting.OriginalValue))
                        {
                            success = RegistryManager.ChangeRegistryKey(
                                regPath,
                                setting.Name,
                                setting.OriginalValue,
                                setting.Type,
                                Log);
                        }
                        else
                        {
                            // With no original value recorded there is nothing to restore, so the
                            // step counts as failed.
                            success = false;
                        }

                        undoSucceeded &= success;
                        UpdateToggleStep(statusText, index + 1, tweaks.registry.Length, registryWeight);
                    }

                    UpdateToggleStep(
                        WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                        tweaks.registry.Length,
                        tweaks.registry.Length,
                        registryWeight);
                    completedStepWeight += registryWeight;
                }

                if (tweaks.service?.Length > 0)
                {
                    Log($"  Restoring {tweaks.service.Length} service startup types...");
                    for (var index = 0; index < tweaks.service.Length; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var service = tweaks.service[index];
                        if (string.IsNullOrWhiteSpace(service.Name))
                        {
                            continue;
                        }

                        performedUndoOperation = true;
                        // "Disable" is written as "Disabled"; a blank OriginalType counts as a
                        // failed restore and no change is attempted.
                        var startupType = string.Equals(service.OriginalType, "Disable", StringComparison.OrdinalIgnoreCase)
                            ? "Disabled"
                            : service.OriginalType;
                        var statusText = WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Progress.Applying",
                            service.Name);
                        UpdateToggleStep(
                            statusText,
                            index + 1,
                            tweaks.service.Length,
                            serviceWeight,
                            (index / (double)tweaks.service.Length) * 100);
                        undoSucceeded &= !string.IsNullOrWhiteSpace(startupType) &&
                            ServiceManager.ChangeServiceStartupType(service.Name, startupType, Log);
                        UpdateToggleStep(statusText, index + 1, tweaks.service.Length, serviceWeight);
                    }

                    UpdateToggleStep(
                        WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                        tweaks.service.Length,
                        tweaks.service.Length,
                        serviceWeight);
                    completedStepWeight += serviceWeight;
                }

                if (tweaks.ScheduledTask?.Length > 0)
                {
                    Log($"  Restoring up to {tweaks.ScheduledTask.Length} scheduled tasks changed by this session...");
                    for (var index = 0; index < tweaks.ScheduledTask.Length; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Only the last segment of the task path is used. Example: "\A\B\Task"
                        // becomes "Task"; a path ending in a backslash gives an empty name and is
                        // skipped.
                        var taskName = tweaks.ScheduledTask[index].Name
                            .Split('\\')
                            .LastOrDefault() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(taskName))
                        {
                            continue;
                        }

                        var ownershipKey = GetScheduledTaskStateKey(tweakItem.Name, taskName);
                        // Tasks this tweak did not disable in this session are left unchanged but
                        // still count as handled, so the tweak is not reported as having no valid
                        // operations.
                        if (!scheduledTasksDisabledByApply.Contains(ownershipKey))
                        {
                            Log($"  Task '{taskName}' was not disabled by this session; leaving its state unchanged.");
                            performedUndoOperation = true;
                            continue;
                        }

                        performedUndoOperation = true;
                        var statusText = WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Progress.Applying",
                            taskName);
                        UpdateToggleStep(
                            statusText,
                            index + 1,
                            tweaks.ScheduledTask.Length,
                            scheduledTaskWeight,
                            (index / (double)tweaks.ScheduledTask.Length) * 100);
                        var taskRestored = TaskSchedulerManager.EnableTask(taskName, Log);
                        undoSucceeded &= taskRestored;
                        // The record is removed only after a successful enable, so a failed
                        // restore can be tried again.
                        if (taskRestored)
                        {
                            scheduledTasksDisabledByApply.Remove(ownershipKey);
                        }
                        UpdateToggleStep(statusText, index + 1, tweaks.ScheduledTask.Length, scheduledTaskWeight);
                    }
                    UpdateToggleStep(
                        WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                        tweaks.ScheduledTask.Length,
                        tweaks.ScheduledTask.Length,
                        scheduledTaskWeight);
                    completedStepWeight += scheduledTaskWeight;
                }

                if (undoScripts.Length > 0)
                {
                    Log($"  Executing {undoScripts.Length} undo script(s)...");
                    for (var scriptIndex = 0; scriptIndex < undoScripts.Length; scriptIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var script = undoScripts[scriptIndex];
                        // Each script gets one weight unit of the tweak's share, placed after the
                        // categories already done. Example: base 0, share 50, two registry values
                        // and two scripts (total 4): the second script starts at 50 × (2 + 1) / 4
                        // = 37.5 with length 12.5.
                        var scriptProgressLength = groupProgressLength / totalStepWeight;
                        var scriptProgressStart = baseProgress +
                            groupProgressLength * (completedStepWeight + scriptIndex) / totalStepWeight;
                        performedUndoOperation = true;
                        var previousSucceeded = undoSucceeded;
                        var scriptSucceeded = await NativeScriptOperationRunner.UndoScriptAsync(
                            script,
                            Log,
                            (stage, status, progress) => ReportBatchScriptStep(
                                tweakItem.DisplayName,
                                stage,
                                status,
                                progress,
                                scriptProgressStart,
                                scriptProgressLength),
                            cancellationToken);
                        undoSucceeded = previousSucceeded && scriptSucceeded;
                    }

                    UpdateToggleStep(
                        WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                        undoScripts.Length,
                        undoScripts.Length,
                        scriptWeight);
                }

                if (!performedUndoOperation)
                {
                    Log(hasUndoDefinitions
                        ? $"  [Error] Undo operations are defined for {tweakItem.DisplayName}, but none are valid."
                        : $"  No reversible operations are defined for {tweakItem.DisplayName}; skipping.");
                }

                // Failure is decided from three inputs: whether undo definitions exist, whether
                // any valid step ran, and whether every step succeeded.
                if (TweakUndoResult.IsFailure(hasUndoDefinitions, performedUndoOperation, undoSucceeded))
                {
                    failedTweaks.Add(tweakItem.DisplayName);
                    Log($"  [Error] Undo completed with one or more failed operations: {tweakItem.DisplayName}");
                }
            }

            var completedWithFailures = failedTweaks.Count > 0;
            var completionMessage = completedWithFailures
                ? WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.UndoCompletedWithFailures",
                    failedTweaks.Count,
                    string.Join(", ", failedTweaks))
                : WinOneShot.Localization.LocalizationService.Get("Tweaks.UndoCompleted");
            UpdateOverallUi(completionMessage, 100);
            Log("================================");
            Log(completionMessage);
            Log("================================");
            // Undo starts no background work, so the predicate is false and the report is made
            // right away. The stage is Failed if any tweak failed.
            TweakBatchCancellation.ReportTerminal(
                operationCancellationLock,
                () => false,
                cancellationToken,
                _ => ReportTrackedOperation(
                    completedWithFailures ? TweakOperationStage.Failed : TweakOperationStage.Completed,
                    completionMessage,
                    100));
            SetButtonState(true);
            await ShowCompletionDialogAsync(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.UndoCompleteTitle"),
                completedWithFailures
                    ? completionMessage
                    : WinOneShot.Localization.LocalizationService.Get("Tweaks.Undone"),
                completedWithFailures);
        }

        /// <summary>
        /// Only the "HKLM:" and "HKCU:" short forms are expanded, wherever they occur in the
        /// string. Example: "HKLM:\SOFTWARE\X" becomes "HKEY_LOCAL_MACHINE\SOFTWARE\X"; other forms
        /// pass through unchanged.
        /// </summary>
        private static string NormalizeRegistryPath(string path)
        {
            // Normalize HKLM:\ to HKEY_LOCAL_MACHINE and HKCU:\ to HKEY_CURRENT_USER
            return path.Replace("HKLM:", "HKEY_LOCAL_MACHINE", StringComparison.Ordinal)
                      .Replace("HKCU:", "HKEY_CURRENT_USER", StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the batch: checked tweaks (restore point first), then non-Default deferred
        /// choices, then checked Appx apps as one group. Failures are collected by name and the run
        /// keeps going. The first 10% of the bar marks the start, each step gets 89/totalSteps, and
        /// the final report sets 100.
        /// </summary>
        private async Task RunTweaksAsync(
            IReadOnlyDictionary<string, string> choiceSelections,
            CancellationToken cancellationToken)
        {
            var selectedTweaks = essentialTweaks.Concat(advancedTweaks)
                .Where(tweak => tweak.IsChecked && tweak.Tweaks != null)
                .ToList();
            var selectedAppxApps = appxDebloatApps
                .Where(item => item.IsChecked)
                .ToList();
            var selectedChoices = choiceSelections
                .Where(choice => !string.Equals(choice.Value, "Default", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // With nothing to do, the operation ends as Canceled and the progress view closes
            // without a dialog.
            if (selectedTweaks.Count == 0 && selectedAppxApps.Count == 0 && selectedChoices.Length == 0)
            {
                Log(WinOneShot.Localization.LocalizationService.Get("Tweaks.NothingSelectedDetail"));
                UpdateOverallUi(
                    WinOneShot.Localization.LocalizationService.Get("Tweaks.NothingSelected"),
                    0);
                ReportTrackedOperation(TweakOperationStage.Canceled, WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.NothingSelected"), 0);
                ShowProgress(false);
                SetButtonState(true);
                return;
            }

            // The restore point tweak is moved to the front so it runs before any other change in
            // the batch.
            var restorePointTweak = selectedTweaks.FirstOrDefault(tweak =>
                string.Equals(tweak.Name, RestorePointTweakName, StringComparison.Ordinal));
            if (restorePointTweak != null)
            {
                selectedTweaks.Remove(restorePointTweak);
                selectedTweaks.Insert(0, restorePointTweak);
            }
            UpdateOverallUi(
                WinOneShot.Localization.LocalizationService.Get("Tweaks.Starting"),
                10);
            Log("================================");
            Log("Selected tweaks:");
            foreach (var tweak in selectedTweaks)
            {
                Log($"  - {tweak.DisplayName} ({tweak.Description})");
            }
            foreach (var app in selectedAppxApps)
            {
                Log($"  - Appx: {app.DisplayName} ({app.PackageId})");
            }
            foreach (var choice in selectedChoices)
            {
                Log($"  - {choice.Key}: {choice.Value}");
            }
            Log("================================");

            var failedTweaks = new HashSet<string>(StringComparer.Ordinal);
            bool diskCleanupContinuesInBackground = false;
            // Appx apps count as one step in total. Example: three tweaks, one choice and some
            // apps give 5 steps of 89/5 = 17.8 each, and the fourth step starts at 10 + 3 × 17.8 =
            // 63.4.
            var totalSteps = selectedTweaks.Count + selectedChoices.Length + (selectedAppxApps.Count > 0 ? 1 : 0);
            var diskCleanupStarted = false;
            Task<bool>? diskCleanupTaskForRun = null;
            string? diskCleanupDisplayName = null;
            try
            {
                var currentStep = 0;
                for (var tweakIndex = 0; tweakIndex < selectedTweaks.Count; tweakIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string processingStatus;
                    var tweakItem = selectedTweaks[tweakIndex];
                    var isRestorePointTweak = string.Equals(
                        tweakItem.Name,
                        RestorePointTweakName,
                        StringComparison.Ordinal);
                    var tweakWasSuccessful = true;
                    var completionPercentage = (currentStep * 89.0) / totalSteps;
                    Log("--------------------------------");
                    Log($"Processing: {tweakItem.DisplayName}");
                    UpdateOverallUi(
                        WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Processing",
                            tweakItem.DisplayName),
                        10 + completionPercentage);

                    var tweaks = tweakItem.Tweaks;
                    // Per-tweak progress layout: attribute a slice of the bar to each
                    // tweak, then split that slice across the operation groups it has.
                    var groupProgressStart = 10 + completionPercentage;
                    var groupProgressLength = 89.0 / totalSteps;
                    var registryWeight = tweaks.registry?.Length ?? 0;
                    var serviceWeight = tweaks.service?.Length ?? 0;
                    var scheduledTaskWeight = tweaks.ScheduledTask?.Length ?? 0;
                    var appxUnits = tweaks.appx?.Length ?? 0;
                    var scriptsToRun = (tweaks.InvokeScript ?? Array.Empty<string>())
                        .Where(script => !string.IsNullOrWhiteSpace(script)).ToArray();
                    var scriptWeight = scriptsToRun.Length;
                    var totalStepWeight = Math.Max(
                        1,
                        registryWeight + serviceWeight + scheduledTaskWeight + appxUnits + scriptWeight);
                    var completedStepWeight = 0;

                    // Scale a status step into its slice of the current tweak's group.
                    void UpdateTweakStep(
                        string status,
                        int current,
                        int total,
                        int categoryWeight,
                        double? localProgressOverride = null)
                    {
                        var (rangeStart, rangeLength) = TweakOperationStatus.AllocateProgressRange(
                            groupProgressStart,
                            groupProgressLength,
                            completedStepWeight,
                            categoryWeight,
                            totalStepWeight);
                        UpdateCurrentStep(status, current, total, rangeStart, rangeLength, localProgressOverride);
                    }

                    // Apply registry changes if they exist
                    if (tweaks.registry?.Length > 0)
                    {
                        Log($"  Applying {tweaks.registry.Length} registry tweaks...");
                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Processing",
                                tweakItem.DisplayName),
                            0,
                            tweaks.registry.Length,
                            registryWeight);
                        for (var index = 0; index < tweaks.registry.Length; index++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var setting = tweaks.registry[index];
                            // Entries with an empty path or name are skipped without affecting the
                            // tweak's result.
                            if (string.IsNullOrEmpty(setting.Path) || string.IsNullOrEmpty(setting.Name))
                                continue;

                            var regPath = NormalizeRegistryPath(setting.Path);
                            processingStatus = WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Applying",
                                setting.Name);
                            UpdateTweakStep(
                                processingStatus,
                                index + 1,
                                tweaks.registry.Length,
                                registryWeight,
                                (index / (double)tweaks.registry.Length) * 100);

                            // "<RemoveEntry>" deletes the value, as the toggle path does.
                            var success = setting.Value == "<RemoveEntry>"
                                ? RegistryManager.DeleteRegistryValue(regPath, setting.Name, Log)
                                : RegistryManager.ChangeRegistryKey(regPath, setting.Name, setting.Value, setting.Type, Log);
                            tweakWasSuccessful &= success;
                            UpdateTweakStep(processingStatus, index + 1, tweaks.registry.Length, registryWeight);
                        }

                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                            tweaks.registry.Length,
                            tweaks.registry.Length,
                            registryWeight);
                        completedStepWeight += registryWeight;
                        Log($"  Registry tweaks completed: {tweaks.registry.Length} processed");
                    }

                    // Apply service changes if they exist
                    if (tweaks.service?.Length > 0)
                    {
                        Log($"  Applying {tweaks.service.Length} service tweaks...");
                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Processing",
                                tweakItem.DisplayName),
                            0,
                            tweaks.service.Length,
                            serviceWeight);
                        for (var index = 0; index < tweaks.service.Length; index++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var service = tweaks.service[index];
                            // "Disable" is normalized to "Disabled". A service is changed only
                            // when its current startup type differs (case-insensitive), so an
                            // already matching service counts as success with no write.
                            var startupType = string.Equals(service.StartupType, "Disable", StringComparison.OrdinalIgnoreCase)
                                ? "Disabled"
                                : service.StartupType;
                            var currentStartupType = ServiceManager.GetServiceStartupType(service.Name);
                            var statusText = WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Checking",
                                service.Name);
                            UpdateTweakStep(
                                statusText,
                                index + 1,
                                tweaks.service.Length,
                                serviceWeight,
                                (index / (double)tweaks.service.Length) * 100);

                            if (!string.Equals(currentStartupType, startupType, StringComparison.OrdinalIgnoreCase))
                            {
                                var success = ServiceManager.ChangeServiceStartupType(service.Name, startupType, Log);
                                tweakWasSuccessful &= success;
                            }
                            UpdateTweakStep(statusText, index + 1, tweaks.service.Length, serviceWeight);
                        }

                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                            tweaks.service.Length,
                            tweaks.service.Length,
                            serviceWeight);
                        completedStepWeight += serviceWeight;
                        Log($"  Service tweaks completed: {tweaks.service.Length} processed");
                    }

                    // Disable scheduled tasks if they exist
                    if (tweaks.ScheduledTask?.Length > 0)
                    {
                        Log($"  Disabling {tweaks.ScheduledTask.Length} scheduled tasks...");
                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Processing",
                                tweakItem.DisplayName),
                            0,
                            tweaks.ScheduledTask.Length,
                            scheduledTaskWeight);
                        for (var index = 0; index < tweaks.ScheduledTask.Length; index++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var taskPath = tweaks.ScheduledTask[index].Name;
                            // As in undo, only the last path segment names the task; an empty
                            // segment skips the entry.
                            var taskName = taskPath.Split('\\').LastOrDefault() ?? string.Empty;
                            if (!string.IsNullOrEmpty(taskName))
                            {
                                var statusText = WinOneShot.Localization.LocalizationService.Get(
                                    "Tweaks.Progress.Disabling",
                                    taskName);
                                UpdateTweakStep(
                                    statusText,
                                    index + 1,
                                    tweaks.ScheduledTask.Length,
                                    scheduledTaskWeight,
                                    (index / (double)tweaks.ScheduledTask.Length) * 100);
                                var taskResult = TaskSchedulerManager.DisableTaskWithResult(taskName, Log);
                                // Both "disabled by this session" and "already disabled" are success.
                                tweakWasSuccessful &= taskResult != TaskDisableResult.Failed;
                                if (taskResult == TaskDisableResult.Disabled)
                                {
                                    // Remember that this session, not the preexisting state, changed
                                    // the task, so that undo restores only this session's change.
                                    scheduledTasksDisabledByApply.Add(
                                        GetScheduledTaskStateKey(tweakItem.Name, taskName));
                                }
                                UpdateTweakStep(statusText, index + 1, tweaks.ScheduledTask.Length, scheduledTaskWeight);
                            }
                        }
                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                            tweaks.ScheduledTask.Length,
                            tweaks.ScheduledTask.Length,
                            scheduledTaskWeight);
                        completedStepWeight += scheduledTaskWeight;
                        Log($"  Task scheduler tweaks completed: {tweaks.ScheduledTask.Length} processed");
                    }

                    // Remove Appx packages selected within the tweak's own catalog entry.
                    if (tweaks.appx?.Length > 0)
                    {
                        Log($"  Removing {tweaks.appx.Length} apps...");
                        UpdateTweakStep(
                            WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.Progress.Processing",
                                tweakItem.DisplayName),
                            0,
                            tweaks.appx.Length,
                            appxUnits);
                        try
                        {
                            // Only packages that are installed now are removed.
                            var installedPackages = await MSStore.GetInstalledPackagesAsync();
                            // The tweak's app names are narrowed to those matching an installed
                            // package, so apps that are not installed neither fail nor count as
                            // removed.
                            var appsToRemove = tweaks.appx.Where(appName =>
                                installedPackages.Any(package => AppxDebloatCatalog.MatchesPackageName(package.Name, appName))).ToArray();
                            Log($"  Found {appsToRemove.Length} installed packages to remove");
                            var removedApps = 0;

                            for (var index = 0; index < appsToRemove.Length; index++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                var appName = appsToRemove[index];
                                var statusText = WinOneShot.Localization.LocalizationService.Get(
                                    "Tweaks.Progress.Removing",
                                    appName);
                                UpdateTweakStep(
                                    statusText,
                                    index + 1,
                                    appsToRemove.Length,
                                    appxUnits,
                                    (index / (double)appsToRemove.Length) * 100);
                                var success = await MSStore.RemoveAppAsync(appName, Log);
                                tweakWasSuccessful &= success;
                                if (success)
                                {
                                    removedApps++;
                                }
                                // Small delay after each app removal to prevent deployment conflicts
                                if (index + 1 < appsToRemove.Length)
                                {
                                    await Task.Delay(500, cancellationToken);
                                }
                                UpdateTweakStep(statusText, index + 1, appsToRemove.Length, appxUnits);
                            }

                            UpdateTweakStep(
                                WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                                appsToRemove.Length,
                                appsToRemove.Length,
                                appxUnits,
                                100);
                            Log($"  App removal completed: {removedApps}/{appsToRemove.Length} verified removed");
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Log($"  [Error] App removal failed: {ex.GetType().Name}: {ex.Message}");
                            UpdateTweakStep(
                                WinOneShot.Localization.LocalizationService.Get(
                                    "Tweaks.Progress.Failed",
                                    ex.Message),
                                0,
                                0,
                                appxUnits,
                                100);
                            tweakWasSuccessful = false;
                        }
                        completedStepWeight += appxUnits;
                    }

                    // Execute scripts after the other operations.
                    if (scriptsToRun.Length > 0)
                    {
                        var isDiskCleanupTweak = string.Equals(
                            tweakItem.Name,
                            DiskCleanupTweakName,
                            StringComparison.Ordinal);
                        var scriptsSucceeded = 0;
                        Log(isDiskCleanupTweak
                            ? $"  Scheduling {scriptsToRun.Length} script(s) in the background..."
                            : $"  Executing {scriptsToRun.Length} script(s)...");

                        // Disk cleanup scripts start as one background task tied to the run's
                        // token, and the batch goes on without waiting. If a previous cleanup is
                        // still running, none is started and that task is followed instead. Either
                        // way diskCleanupTaskForRun records the task whose outcome this run
                        // reports.
                        if (isDiskCleanupTweak)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            Task<bool>? diskCleanupTask = null;
                            CancellationTokenSource? diskCleanupCancellation = null;
                            lock (diskCleanupLock)
                            {
                                if (activeDiskCleanupTask is not null &&
                                    !activeDiskCleanupTask.IsCompleted)
                                {
                                    Log("  Disk Cleanup is already running in the background; no duplicate was started.");
                                }
                                else
                                {
                                    diskCleanupCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                                        cancellationToken);
                                    diskCleanupTask = RunDiskCleanupScriptsAsync(
                                        scriptsToRun,
                                        diskCleanupCancellation.Token);
                                    activeDiskCleanupTask = diskCleanupTask;
                                    diskCleanupStarted = true;
                                }
                                diskCleanupTaskForRun = activeDiskCleanupTask;
                            }
                            diskCleanupDisplayName = tweakItem.DisplayName;
                            // An observer is attached only to a task this run started, so one
                            // running cleanup never gets two observers. The observer also disposes
                            // the linked source.
                            if (diskCleanupTask is not null && diskCleanupCancellation is not null)
                            {
                                _ = ObserveBackgroundScriptAsync(
                                    tweakItem.DisplayName,
                                    diskCleanupTask,
                                    diskCleanupCancellation);
                            }
                            // Scheduled scripts count as succeeded here; their real outcome is
                            // read at the end of the run or reported later by the observer.
                            scriptsSucceeded = scriptsToRun.Length;
                        }
                        else
                        {
                            for (var scriptIndex = 0; scriptIndex < scriptsToRun.Length; scriptIndex++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                var script = scriptsToRun[scriptIndex];
                                // Each script gets one weight unit of the tweak's slice, after the
                                // categories already completed, matching the undo layout.
                                var scriptProgressLength = groupProgressLength / totalStepWeight;
                                var scriptProgressStart = groupProgressStart +
                                    groupProgressLength * (completedStepWeight + scriptIndex) / totalStepWeight;
                                Log($"  Executing script {scriptIndex + 1} of {scriptsToRun.Length}");
                                var isTemporaryFilesAction = string.Equals(
                                    tweakItem.Name, TemporaryFilesTweakName, StringComparison.Ordinal);
                                var success = await NativeScriptOperationRunner.InvokeScriptAsync(
                                    script,
                                    Log,
                                    isTemporaryFilesAction,
                                    (stage, status, progress) => ReportBatchScriptStep(
                                        tweakItem.DisplayName,
                                        stage,
                                        status,
                                        progress,
                                        scriptProgressStart,
                                        scriptProgressLength),
                                    cancellationToken);
                                if (success)
                                {
                                    scriptsSucceeded++;
                                }
                                tweakWasSuccessful &= success;
                            }
                            UpdateTweakStep(
                                WinOneShot.Localization.LocalizationService.Get("Common.Completed"),
                                scriptsToRun.Length,
                                scriptsToRun.Length,
                                scriptWeight);
                        }
                        Log(isDiskCleanupTweak
                            ? $"  Background script scheduling completed: {scriptsSucceeded}/{scriptsToRun.Length} scheduled"
                            : $"  Script execution completed: {scriptsSucceeded}/{scriptsToRun.Length} succeeded");
                    }

                    if (isRestorePointTweak)
                    {
                        // The restore point tweak fails when it had no scripts to run, as well as
                        // on any failed step.
                        tweakWasSuccessful &= scriptsToRun.Length != 0;
                        if (!tweakWasSuccessful)
                        {
                            var statusText = WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.RestorePointFailed");
                            UpdateOverallUi(statusText, 10 + completionPercentage);
                            Log($"  [Warning] {statusText}");
                        }
                        else
                        {
                            Log("Restore point completed successfully. Continuing with the remaining tweaks.");
                        }
                    }
                    if (!tweakWasSuccessful)
                    {
                        failedTweaks.Add(tweakItem.DisplayName);
                        Log($"  [Error] Tweak completed with one or more failed operations: {tweakItem.DisplayName}");
                    }
                    currentStep++;
                }

                for (var choiceIndex = 0; choiceIndex < selectedChoices.Length; choiceIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var choice = selectedChoices[choiceIndex];
                    var completionPercentage = (currentStep * 89.0) / totalSteps;
                    var groupProgressLength = 89.0 / totalSteps;
                    Log("--------------------------------");
                    Log($"Processing {choice.Key}: {choice.Value}");
                    UpdateOverallUi(
                        WinOneShot.Localization.LocalizationService.Get("Tweaks.Processing", $"{choice.Key} - {choice.Value}"),
                        10 + completionPercentage);
                    // Only the "WPFchangedns" key is handled, through DnsManager; the && skips the
                    // call for every other key, which is then recorded as failed.
                    var applied = string.Equals(choice.Key, "WPFchangedns", StringComparison.Ordinal) &&
                        await DnsManager.ApplyAsync(choice.Value, dnsProviders, Log, cancellationToken);
                    UpdateOverallUi(
                        WinOneShot.Localization.LocalizationService.Get("Tweaks.Processing", $"{choice.Key} - {choice.Value}"),
                        10 + completionPercentage + groupProgressLength);
                    if (!applied)
                    {
                        failedTweaks.Add($"{choice.Key} - {choice.Value}");
                        Log($"[Error] Catalog choice is unsupported or failed: {choice.Key} - {choice.Value}");
                    }
                    currentStep++;
                }

                if (selectedAppxApps.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var appWasSuccessful = true;
                    var completionPercentage = (currentStep * 89.0) / totalSteps;
                    var groupProgressStart = 10 + completionPercentage;
                    var groupProgressLength = 89.0 / totalSteps;
                    Log("--------------------------------");
                    Log("Processing: Appx Debloat");
                    UpdateOverallUi(
                        WinOneShot.Localization.LocalizationService.Get("Tweaks.Appx.Removing"),
                        10 + completionPercentage);
                    UpdateCurrentStep(
                        WinOneShot.Localization.LocalizationService.Get("Tweaks.Appx.Starting"),
                        0,
                        selectedAppxApps.Count,
                        groupProgressStart,
                        groupProgressLength);
                    for (var index = 0; index < selectedAppxApps.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var app = selectedAppxApps[index];
                        var statusText = WinOneShot.Localization.LocalizationService.Get(
                            "Tweaks.Progress.Removing",
                            app.DisplayName);
                        UpdateCurrentStep(
                            statusText,
                            index + 1,
                            selectedAppxApps.Count,
                            groupProgressStart,
                            groupProgressLength,
                            (index / (double)selectedAppxApps.Count) * 90);
                        appWasSuccessful &= await MSStore.RemoveAppAsync(app.PackageId, Log);
                        UpdateCurrentStep(
                            statusText,
                            index + 1,
                            selectedAppxApps.Count,
                            groupProgressStart,
                            groupProgressLength,
                            ((index + 1) / (double)selectedAppxApps.Count) * 90);
                    }

                    // The list is reread so removed apps disappear. That call raises and lowers
                    // the operation count on its own, which stays above zero because this batch
                    // still holds it.
                    await RefreshAppxInventoryAsync(false);
                    UpdateCurrentStep(
                        appWasSuccessful
                            ? WinOneShot.Localization.LocalizationService.Get("Common.Completed")
                            : WinOneShot.Localization.LocalizationService.Get("Common.CompletedWithErrors"),
                        selectedAppxApps.Count,
                        selectedAppxApps.Count,
                        groupProgressStart,
                        groupProgressLength);
                    Log(appWasSuccessful
                        ? $"  Appx debloat completed: {selectedAppxApps.Count} app(s) processed"
                        : "  [Error] Appx debloat completed with one or more failed removals");
                    if (!appWasSuccessful)
                    {
                        failedTweaks.Add("Appx Debloat");
                    }
                }

                // ReportTerminal's callback decides whether cleanup still runs. A finished cleanup
                // has its result read synchronously, since the task is already complete. A running
                // one gives the CompletedWithBackgroundCleanup stage unless other tweaks failed,
                // in which case the failure message adds a running-cleanup note.
                diskCleanupContinuesInBackground = false;
                var completedWithFailures = false;
                var completionMessage = string.Empty;
                TweakBatchCancellation.ReportTerminal(
                    operationCancellationLock,
                    () => diskCleanupTaskForRun is not null && !diskCleanupTaskForRun.IsCompleted,
                    cancellationToken,
                    continuesInBackground =>
                    {
                        diskCleanupContinuesInBackground = continuesInBackground;
                        if (!continuesInBackground && diskCleanupTaskForRun is not null)
                        {
                            try
                            {
                                // A false result or an ordinary exception marks the cleanup tweak
                                // failed. This run's cancellation and TweakScriptCleanupException
                                // are rethrown to the outer handlers.
                                if (!diskCleanupTaskForRun.GetAwaiter().GetResult())
                                {
                                    failedTweaks.Add(diskCleanupDisplayName ?? DiskCleanupTweakName);
                                }
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                throw;
                            }
                            catch (TweakScriptCleanupException)
                            {
                                throw;
                            }
                            catch (Exception)
                            {
                                failedTweaks.Add(diskCleanupDisplayName ?? DiskCleanupTweakName);
                            }
                        }

                        completedWithFailures = failedTweaks.Count > 0;
                        completionMessage = completedWithFailures
                            ? WinOneShot.Localization.LocalizationService.Get(
                                "Tweaks.CompletedWithFailures",
                                failedTweaks.Count,
                                string.Join(", ", failedTweaks))
                            : continuesInBackground
                                ? WinOneShot.Localization.LocalizationService.Get("Tweaks.CompletedWithBackground")
                                : WinOneShot.Localization.LocalizationService.Get("Tweaks.AllCompleted");
                        if (completedWithFailures && continuesInBackground)
                        {
                            completionMessage += " " +
                                WinOneShot.Localization.LocalizationService.Get(
                                    "Tweaks.DiskCleanup.BackgroundRunning");
                        }
                        ReportTrackedOperation(
                            completedWithFailures
                                ? TweakOperationStage.Failed
                                : continuesInBackground
                                    ? TweakOperationStage.CompletedWithBackgroundCleanup
                                    : TweakOperationStage.Completed,
                            completionMessage,
                            100);
                    });
                Log("================================");
                Log(completionMessage);
                Log("================================");
                // A background failure queued during the run is shown now that the final report
                // has been made.
                TrySurfacePendingDiskCleanupFailure();
                SetButtonState(true);
                await ShowCompletionDialogAsync(
                    completedWithFailures
                        ? WinOneShot.Localization.LocalizationService.Get("Tweaks.CompletedErrorsTitle")
                        : WinOneShot.Localization.LocalizationService.Get("Tweaks.CompleteTitle"),
                    diskCleanupContinuesInBackground || completedWithFailures
                        ? completionMessage
                        : WinOneShot.Localization.LocalizationService.Get("Tweaks.Applied"),
                    completedWithFailures);
            }
            catch (OperationCanceledException)
            {
                // The cleanup this run started uses a token linked to the run, so it is being
                // canceled as well. It is awaited before rethrowing so the canceled report comes
                // after it has stopped.
                if (diskCleanupStarted && diskCleanupTaskForRun is not null)
                {
                    await diskCleanupTaskForRun;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the disk cleanup scripts one after another with no progress callback, because the
        /// batch's progress may already be finished. A failed script clears the result but later
        /// scripts still run; only cancellation stops the loop.
        /// </summary>
        private async Task<bool> RunDiskCleanupScriptsAsync(
            IReadOnlyList<string> scripts,
            CancellationToken cancellationToken)
        {
            var allSuccessful = true;
            for (var scriptIndex = 0; scriptIndex < scripts.Count; scriptIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Log($"  Executing background script {scriptIndex + 1} of {scripts.Count}");
                var previousSuccessful = allSuccessful;
                var scriptSucceeded = await NativeScriptOperationRunner.InvokeScriptAsync(
                    scripts[scriptIndex],
                    Log,
                    false,
                    null,
                    cancellationToken);
                allSuccessful = previousSuccessful & scriptSucceeded;
            }
            return allSuccessful;
        }

        /// <summary>
        /// Watches one background cleanup. A false result or exception queues a failure to show
        /// later; cancellation is only logged. The finally frees the active-task slot only if it
        /// still holds this task, so a newer cleanup is left in place, and then disposes the linked
        /// source.
        /// </summary>
        private async Task ObserveBackgroundScriptAsync(
            string tweakName,
            Task<bool> completion,
            CancellationTokenSource cancellation)
        {
            try
            {
                if (!await completion)
                {
                    Log($"  [Error] Background script failed: {tweakName}");
                    QueueBackgroundScriptFailure(tweakName);
                }
            }
            catch (OperationCanceledException)
            {
                Log($"[Canceled] " +
                    WinOneShot.Localization.LocalizationService.Get(
                        "Tweaks.Script.BackgroundCanceled",
                        tweakName));
            }
            catch (TweakScriptCleanupException cleanupException)
            {
                Log("[Error] " + WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Script.BackgroundUnexpected",
                    tweakName,
                    cleanupException.Message));
                QueueBackgroundScriptFailure(tweakName, cleanupException.Message);
            }
            catch (Exception exception)
            {
                Log("[Error] " + WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Script.BackgroundUnexpected",
                    tweakName,
                    exception.Message));
                QueueBackgroundScriptFailure(tweakName);
            }
            finally
            {
                lock (diskCleanupLock)
                {
                    if (ReferenceEquals(activeDiskCleanupTask, completion))
                    {
                        activeDiskCleanupTask = null;
                    }
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Only the latest failure is kept; a second one before display replaces the first. The
        /// attempt to show it right away fails quietly if no matching operation accepts it.
        /// </summary>
        private void QueueBackgroundScriptFailure(string tweakName, string? details = null)
        {
            var message = string.IsNullOrWhiteSpace(details)
                ? WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Script.BackgroundFailed",
                    tweakName)
                : WinOneShot.Localization.LocalizationService.Get(
                    "Tweaks.Script.BackgroundFailedWithDetails",
                    tweakName,
                    details);
            lock (diskCleanupLock)
            {
                pendingDiskCleanupFailure = message;
                pendingDiskCleanupFailureOperationName = tweakName;
            }
            TrySurfacePendingDiskCleanupFailure();
        }

        /// <summary>
        /// Shows a queued background failure once operationStatus accepts it for the named
        /// operation; a null snapshot leaves it queued. The posted part gives up if a newer
        /// operation replaced that snapshot, and clears the queue only when the message is
        /// unchanged, so a failure queued in between stays pending.
        /// </summary>
        private void TrySurfacePendingDiskCleanupFailure()
        {
            string? message;
            string? operationName;
            lock (diskCleanupLock)
            {
                operationName = pendingDiskCleanupFailureOperationName;
                message = pendingDiskCleanupFailure;
            }
            if (string.IsNullOrWhiteSpace(operationName) ||
                string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var snapshot = operationStatus.TryReportTerminalFailure(operationName, message);
            if (snapshot == null)
            {
                return;
            }

            ViewSupport.Post(() =>
            {
                if (!ReferenceEquals(operationStatus.Current, snapshot))
                {
                    return;
                }
                lock (diskCleanupLock)
                {
                    if (string.Equals(
                        pendingDiskCleanupFailure,
                        message,
                        StringComparison.Ordinal))
                    {
                        pendingDiskCleanupFailure = null;
                        pendingDiskCleanupFailureOperationName = null;
                    }
                }
                // Both the selection and output areas are shown, with the close button, so the
                // failure stays visible next to the selection.
                OverallStatus.Text = snapshot.Status;
                OverallProgress.Value = snapshot.Progress ?? 100;
                ViewSupport.SetVisible(ProgressSection, true);
                SelectionRow.Height = new GridLength(1, GridUnitType.Star);
                OutputRow.Height = new GridLength(1, GridUnitType.Star);
                ViewSupport.SetVisible(SelectionSection, true);
                ViewSupport.SetVisible(OutputSection, true);
                ViewSupport.SetVisible(CloseOutputButton, true);
            });
        }

        /// <summary>
        /// Shows a modal result and then sets the layout: the selection is always shown, and
        /// progress and output stay visible when asked or when the tracked stage is Failed. A
        /// pending background failure is shown afterwards so this layout reset does not hide it.
        /// </summary>
        private async Task ShowCompletionDialogAsync(
            string title,
            string content,
            bool keepDetailsVisible = false)
        {
            await ViewSupport.PostAsync(async () =>
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = content,
                    CloseButtonText = WinOneShot.Localization.LocalizationService.Get("Common.OK"),
                    XamlRoot = XamlRoot
                };
                await dialog.ShowAsync();
                // Verified failures keep the details visible after the dialog is dismissed.
                var keepVisible = keepDetailsVisible ||
                    operationStatus.Current?.Stage == TweakOperationStage.Failed;
                SelectionRow.Height = new GridLength(1, GridUnitType.Star);
                OutputRow.Height = keepVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                ViewSupport.SetVisible(ProgressSection, keepVisible);
                ViewSupport.SetVisible(OutputSection, keepVisible);
                ViewSupport.SetVisible(CloseOutputButton, keepVisible);
                ViewSupport.SetVisible(SelectionSection, true);
            });
            TrySurfacePendingDiskCleanupFailure();
        }

        /// <summary>
        /// The NUL separator keeps different pairs apart. Example: ("A", "BC") and ("AB", "C") give
        /// different keys, while the same task under two tweaks gives two entries.
        /// </summary>
        private static string GetScheduledTaskStateKey(string tweakName, string taskName)
        {
            return tweakName + "\0" + taskName;
        }
    }
}
