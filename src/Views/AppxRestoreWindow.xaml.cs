/*
 * Shows the appx catalog's Store apps with whether each is installed, and reinstalls the checked
 * ones one at a time. RefreshAsync rebuilds the rows from the current catalog and MSStore's
 * package list. RestoreSelectedAsync installs each checked row through PackageInstaller with
 * WinGet and applies the result to that row. The shared isBusy flag keeps the two from running
 * together: a refresh asked for while busy is remembered in refreshWhenIdle, and SetBusy starts it
 * once the work ends. restoreCancellation is set only while a restore runs, and the closing paths
 * check it to decide whether to ask before closing.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinOneShot.Localization;

namespace WinOneShot.Views;

/// <summary>
/// Lists the appx catalog's Store apps with whether each is installed, and reinstalls the checked
/// missing ones from the Microsoft Store by their Store id through WinGet.
/// </summary>
public sealed partial class AppxRestoreWindow : Window
{
    /// <summary>
    /// Bound as the list's ItemsSource; each refresh clears and refills it.
    /// </summary>
    private readonly ObservableCollection<AppxRestoreViewItem> items = new();
    /// <summary>
    /// Replaced only on the UI thread through UpdateCatalog, and read by the next refresh.
    /// </summary>
    private AppxRoot catalog;
    /// <summary>
    /// Non-null only while RestoreSelectedAsync runs; its presence is what makes closing ask for
    /// confirmation.
    /// </summary>
    private CancellationTokenSource? restoreCancellation;
    private bool isBusy;
    /// <summary>
    /// Set when a refresh arrives during other work; SetBusy(false) clears it and starts that
    /// refresh.
    /// </summary>
    private bool refreshWhenIdle;
    /// <summary>
    /// Once true, OnClosing stops cancelling the close, so the Close() that follows goes through.
    /// </summary>
    private bool closeConfirmed;

    internal AppxRestoreWindow(AppxRoot catalog)
    {
        InitializeComponent();
        this.catalog = catalog;
        Title = LocalizationService.Get("AppxRestore.Title");
        TitleText.Text = LocalizationService.Get("AppxRestore.Title");
        RestoreButton.Content = LocalizationService.Get("AppxRestore.Restore");
        RefreshButton.Content = LocalizationService.Get("AppxRestore.Refresh");
        CloseButton.Content = LocalizationService.Get("AppxRestore.Close");
        AppxRestoreList.ItemsSource = items;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(760, 680));

        RestoreButton.Click += async (_, _) => await RestoreSelectedAsync();
        RefreshButton.Click += async (_, _) => await RefreshAsync();
        CloseButton.Click += async (_, _) => await CloseAfterConfirmationAsync();
        AppWindow.Closing += OnClosing;
        // However the window closes, a running restore is cancelled, and it stops after its
        // current app.
        Closed += (_, _) => restoreCancellation?.Cancel();
        _ = RefreshAsync();
    }

    public void ApplyTheme(ElementTheme theme)
    {
        RootGrid.RequestedTheme = theme;
    }

    /// <summary>
    /// Called after the Tweaks section reloaded its catalog, possibly off the UI thread; the rows
    /// are rebuilt once no restore is running.
    /// </summary>
    internal void UpdateCatalog(AppxRoot updatedCatalog)
    {
        ViewSupport.Post(() =>
        {
            catalog = updatedCatalog;
            _ = RefreshAsync();
        });
    }

    /// <summary>
    /// The main window is closing: close without asking and stop a restore after its current app.
    /// </summary>
    public void CloseForShutdown()
    {
        closeConfirmed = true;
        restoreCancellation?.Cancel();
        Close();
    }

    private async Task RefreshAsync()
    {
        // A refresh asked for during a restore or another refresh is deferred, since both change
        // the rows and the buttons.
        if (isBusy)
        {
            refreshWhenIdle = true;
            return;
        }

        SetBusy(true, LocalizationService.Get("AppxRestore.Loading"));
        try
        {
            var installed = await MSStore.GetInstalledPackagesAsync();
            // The rows are cleared only after the package list has arrived, so a failed read keeps
            // the old rows.
            items.Clear();
            foreach (var package in AppxRestoreCatalog.CreatePackages(catalog, installed))
            {
                items.Add(new AppxRestoreViewItem(package));
            }

            // The status gets the row count and the number of rows that can be selected.
            SetBusy(false, LocalizationService.Get(
                "AppxRestore.Loaded",
                items.Count,
                items.Count(item => item.CanSelect)));
        }
        catch (Exception exception)
        {
            Log($"[Error] Reading installed apps failed: {exception.Message}");
            SetBusy(false, LocalizationService.Get("AppxRestore.LoadFailed", exception.Message));
        }
    }

    private async Task RestoreSelectedAsync()
    {
        var selected = items.Where(item => item.IsChecked).ToArray();
        // A busy window ignores the click; the status text is set only for an empty selection.
        if (isBusy || selected.Length == 0)
        {
            if (selected.Length == 0)
            {
                StatusText.Text = LocalizationService.Get("AppxRestore.NothingSelected");
            }

            return;
        }

        // using disposes the source when the method ends; the finally block clears
        // restoreCancellation first, so the closing paths never cancel a disposed source.
        using var cancellation = new CancellationTokenSource();
        restoreCancellation = cancellation;
        int restored = 0;
        SetBusy(true, string.Empty);
        try
        {
            // Cancellation is checked between apps, so the install already running finishes before
            // the loop stops.
            for (int index = 0; index < selected.Length && !cancellation.IsCancellationRequested; index++)
            {
                var item = selected[index];
                StatusText.Text = LocalizationService.Get("AppxRestore.Restoring", item.DisplayName, index + 1, selected.Length);
                Log($"Restoring {item.DisplayName} from the Microsoft Store ({item.Package.StoreId})...");
                AppxRestoreResult result;
                try
                {
                    // Store ids install from WinGet's msstore source.
                    var install = await PackageInstaller.InstallPackageAsync(
                        new PackageInfo { Name = item.DisplayName, Winget = item.Package.StoreId },
                        PackageManager.WinGet,
                        Log);
                    result = new AppxRestoreResult(install.Success, install.Success ? null : install.Error);
                }
                catch (Exception exception)
                {
                    result = new AppxRestoreResult(false, exception.Message);
                }

                Log(result.Succeeded
                    ? $"Restored {item.DisplayName}."
                    : $"[Error] Restoring {item.DisplayName} failed: {result.Error}");
                // Only successes are counted; failures are shown through the row and the log.
                restored += result.Succeeded ? 1 : 0;
                item.ApplyResult(result);
            }
        }
        finally
        {
            restoreCancellation = null;
            // The second number is every selected app that did not succeed, including apps skipped
            // after cancellation: five selected, cancelled after two successes, gives 2 and 3.
            SetBusy(false, LocalizationService.Get("AppxRestore.Done", restored, selected.Length - restored));
        }
    }

    /// <summary>
    /// The title bar's close; Window.Close() does not raise AppWindow.Closing, so the window's own
    /// Close button asks through the same method.
    /// </summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (closeConfirmed || restoreCancellation is null)
        {
            return;
        }

        // The close is held back while a restore runs, and the question is asked asynchronously.
        args.Cancel = true;
        _ = CloseAfterConfirmationAsync();
    }

    /// <summary>
    /// Closing while a restore runs asks first; the main window's shutdown does not.
    /// </summary>
    private async Task CloseAfterConfirmationAsync()
    {
        if (restoreCancellation is null)
        {
            // With no restore running, the window closes at once through the same path as
            // shutdown.
            CloseForShutdown();
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = LocalizationService.Get("AppxRestore.CloseConfirmTitle"),
            Content = LocalizationService.Get("AppxRestore.CloseConfirmMessage"),
            PrimaryButtonText = LocalizationService.Get("AppxRestore.StopAndClose"),
            CloseButtonText = LocalizationService.Get("Common.Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button closes; Cancel or dismissing the dialog leaves the restore
        // running.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            CloseForShutdown();
        }
    }

    private void SetBusy(bool busy, string status)
    {
        isBusy = busy;
        BusyRing.IsActive = busy;
        RestoreButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        StatusText.Text = status;
        // This is where a deferred refresh starts, after a restore or an earlier refresh has
        // finished.
        if (!busy && refreshWhenIdle)
        {
            refreshWhenIdle = false;
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Static, so the installer callback can log without a reference to the window.
    /// </summary>
    private static void Log(string message)
    {
        CurrentSessionLog.Write("AppxRestore", message);
    }
}
