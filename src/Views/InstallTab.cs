/*
 * Shows the application catalog as searchable, category-grouped toggle cards, and runs install,
 * upgrade and installed-package scans through PackageInstaller. The catalog is read off the UI
 * thread, and a generation counter discards results that a newer refresh request has superseded.
 * Refreshes asked for during a load or a package operation are held in a flag and started by
 * TryRefreshCatalog once both finish. The checked packages live in packageSelection, not in the
 * cards, so rebuilding the card UI after filtering, a theme change or a refresh keeps the
 * selection. Toolbar buttons move between four row layouts based on the largest width measured so
 * far for each button, and favicons load only for cards near the viewport.
 */
#pragma warning disable CA1416

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed partial class InstallTab : UserControl
{
    /// <summary>
    /// Maps each catalog key to its card in the current build. It is cleared on every rebuild, so
    /// it only holds cards that pass the active filter.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> packageCards = new();
    /// <summary>
    /// Category borders and headers that are kept so RefreshThemeVisuals can repaint their brushes
    /// after a theme change without rebuilding.
    /// </summary>
    private readonly List<(Border Container, TextBlock Header)> categoryContainers = new();
    private readonly List<LazyPackageIcon> lazyPackageIcons = new();
    private readonly PackageSelection packageSelection = new();
    /// <summary>
    /// One slot per button, in GetActionButtons order. Each slot keeps the largest width measured
    /// so far, so it never shrinks.
    /// </summary>
    private readonly double[] actionButtonWidths = new double[5];
    /// <summary>
    /// Null until the first layout is applied, so the first call always places the buttons.
    /// </summary>
    private ActionRowLayout? actionRowLayout;
    /// <summary>
    /// Raised by PrepareForCatalogRefresh and by each load. A finished load publishes its catalog
    /// only if the counter still equals the value it took at the start.
    /// </summary>
    private long catalogRefreshGeneration;
    private bool iconLoadQueued;
    private bool isCatalogReady;
    private bool isCatalogLoading;
    private bool isPopulatingCategoryFilter;
    private bool isPackageOperationRunning;
    private bool isSynchronizingPackageCards;
    private bool isOnline;
    /// <summary>
    /// Null until the first measure, so the first UpdateToolbarLayout always sets the column widths
    /// and the ActionHost placement.
    /// </summary>
    private bool? isToolbarWide;
    private bool refreshCatalogFromLocalCache;
    /// <summary>
    /// A deferred refresh request. TryRefreshCatalog starts it once no load or package operation is
    /// running.
    /// </summary>
    private bool refreshCatalogWhenIdle;
    private ApplicationRoot? applicationCatalog;

    public InstallTab(bool isOnline = true)
    {
        // The named controls exist only after InitializeComponent, so it must run before
        // localization and handler wiring.
        InitializeComponent();
        Localization.XamlLocalization.Apply(this);
        this.isOnline = isOnline;
        ApplyOnlineState();

        InstallSelectedButton.Click += async (_, _) => await InstallSelectedAsync();
        GetInstalledButton.Click += async (_, _) => await GetInstalledAsync();
        UpgradeAllButton.Click += async (_, _) => await UpgradeAllAsync();
        SelectAllButton.Click += (_, _) => SelectAll();
        DeselectAllButton.Click += (_, _) => DeselectAll();
        SearchBox.TextChanged += (_, _) => FilterPackages();
        // PopulateCategoryFilter sets isPopulatingCategoryFilter while it refills the combo. This
        // keeps item clearing and index resets from rebuilding the cards mid-population.
        CategoryFilterCombo.SelectionChanged += (_, _) => { if (!isPopulatingCategoryFilter) FilterPackages(); };
        CatalogScrollViewer.ViewChanged += (_, _) => QueueLazyIconLoad();
        CatalogScrollViewer.SizeChanged += (_, _) => QueueLazyIconLoad();
        HeaderToolbarGrid.SizeChanged += (_, _) => UpdateToolbarLayout();
        ActionHost.SizeChanged += (_, _) => UpdateToolbarLayout();
        ActionGrid.SizeChanged += (_, _) => UpdateToolbarLayout();
        ActualThemeChanged += (_, _) => RefreshThemeVisuals();

        // Slow network reads run on worker threads; UI mutations are posted back to the dispatcher.
        _ = LoadApplicationsAsync();
        DetectPackageManagers();
    }

    /// <summary>
    /// Places the action buttons either beside the filters or on a row below them. Wide mode is
    /// chosen when 40% of the toolbar width, minus three column gaps, fits every button in one row.
    /// For example, a 1000 px toolbar with 8 px gaps gives 976 × 0.4 = 390.4. If the buttons
    /// measure 465 px plus 4 × 6 px gaps (489), the toolbar goes narrow. ActionHost then spans row
    /// 1 across all four columns and gets the full 1000 px.
    /// </summary>
    private void UpdateToolbarLayout()
    {
        Button[] actionButtons = GetActionButtons();
        // Only the largest width is kept. A button squeezed by the stacked layout's MaxWidth
        // therefore cannot lower the recorded width and make the next decision flip.
        for (int index = 0; index < actionButtons.Length; index++)
            actionButtonWidths[index] = Math.Max(actionButtonWidths[index], actionButtons[index].DesiredSize.Width);

        double actionWidth = actionButtonWidths.Sum() + ((actionButtonWidths.Length - 1) * ActionGrid.ColumnSpacing);
        double availableWidth = Math.Max(0, HeaderToolbarGrid.ActualWidth - (HeaderToolbarGrid.ColumnSpacing * 3));
        double filterBalancedWidth = availableWidth * 0.4;
        bool wide = filterBalancedWidth >= actionWidth;
        // Grid properties are rewritten only when the mode changes, which avoids extra layout
        // passes on every size event.
        if (isToolbarWide != wide)
        {
            isToolbarWide = wide;
            CategoryColumn.Width = new GridLength(wide ? 15 : 35, GridUnitType.Star);
            ManagerColumn.Width = new GridLength(wide ? 15 : 35, GridUnitType.Star);
            ActionColumn.Width = new GridLength(wide ? 40 : 0, GridUnitType.Star);
            Grid.SetRow(ActionHost, wide ? 0 : 1);
            Grid.SetColumn(ActionHost, wide ? 3 : 0);
            Grid.SetColumnSpan(ActionHost, wide ? 1 : 4);
        }

        double actionAvailableWidth = wide
            ? filterBalancedWidth
            : HeaderToolbarGrid.ActualWidth;
        ApplyActionRowLayout(GetActionRowLayout(actionAvailableWidth), actionAvailableWidth);
    }

    private Button[] GetActionButtons() =>
    [
        InstallSelectedButton,
        UpgradeAllButton,
        GetInstalledButton,
        SelectAllButton,
        DeselectAllButton
    ];

    /// <summary>
    /// Picks the first layout that fits. Each estimate sums the widest button in each column, plus
    /// four gaps. For example, with widths 100, 90, 110, 80, 85 and 6 px spacing, SingleRow needs
    /// 489. ThreeTwo needs 100 + 90 + 110 + 24 = 324, and TwoTwoOne needs 110 + 90 + 24 = 224. So
    /// 400 px gives ThreeTwo, 250 gives TwoTwoOne and 200 gives Stacked.
    /// </summary>
    private ActionRowLayout GetActionRowLayout(double availableWidth)
    {
        double spacing = ActionGrid.ColumnSpacing;
        double singleRowWidth = actionButtonWidths.Sum() + (spacing * 4);
        if (availableWidth >= singleRowWidth)
            return ActionRowLayout.SingleRow;

        // ThreeTwo puts buttons 0 and 3 in column 0, buttons 1 and 4 in column 1, and button 2
        // alone in column 2, matching the positions table below.
        double balancedWidth = Math.Max(actionButtonWidths[0], actionButtonWidths[3])
            + Math.Max(actionButtonWidths[1], actionButtonWidths[4])
            + actionButtonWidths[2]
            + (spacing * 4);
        if (availableWidth >= balancedWidth)
            return ActionRowLayout.ThreeTwo;

        // TwoTwoOne puts buttons 0, 2 and 4 in column 0 and buttons 1 and 3 in column 1.
        double secondaryWidth = Math.Max(actionButtonWidths[0], Math.Max(actionButtonWidths[2], actionButtonWidths[4]))
            + Math.Max(actionButtonWidths[1], actionButtonWidths[3])
            + (spacing * 4);
        return availableWidth >= secondaryWidth ? ActionRowLayout.TwoTwoOne : ActionRowLayout.Stacked;
    }

    /// <summary>
    /// Applies width limits first, then moves buttons to their row and column. The move is skipped
    /// when the layout is unchanged, but the stacked MaxWidth is still updated on every call as the
    /// available width changes.
    /// </summary>
    private void ApplyActionRowLayout(ActionRowLayout layout, double availableWidth)
    {
        Button[] actionButtons = GetActionButtons();
        if (layout == ActionRowLayout.Stacked)
        {
            // An unbounded Star column has an undefined width on first measure. Keep each
            // button within a realistic toolbar column so Grid can make its first size decision.
            double stackedButtonWidth = Math.Max(0, availableWidth - (ActionGrid.ColumnSpacing * 4));
            foreach (Button actionButton in actionButtons)
            {
                actionButton.MinWidth = 0;
                // The half-pixel tolerance skips sub-pixel rewrites. Each write would invalidate
                // measure and raise SizeChanged again.
                if (Math.Abs(actionButton.MaxWidth - stackedButtonWidth) > 0.5)
                    actionButton.MaxWidth = stackedButtonWidth;
            }
        }
        else if (actionRowLayout == ActionRowLayout.Stacked)
        {
            foreach (Button actionButton in actionButtons)
            {
                actionButton.ClearValue(FrameworkElement.MinWidthProperty);
                actionButton.ClearValue(FrameworkElement.MaxWidthProperty);
            }
        }

        if (actionRowLayout == layout)
            return;

        actionRowLayout = layout;
        (int Row, int Column)[] positions = layout switch
        {
            ActionRowLayout.SingleRow =>
            [
                (0, 0), (0, 1), (0, 2), (0, 3), (0, 4)
            ],
            ActionRowLayout.ThreeTwo =>
            [
                (0, 0), (0, 1), (0, 2),
                (1, 0), (1, 1)
            ],
            ActionRowLayout.TwoTwoOne =>
            [
                (0, 0), (0, 1),
                (1, 0), (1, 1),
                (2, 0)
            ],
            _ =>
            [
                (0, 0),
                (1, 0),
                (2, 0),
                (3, 0),
                (4, 0)
            ]
        };

        // Row definitions are trimmed or added to match the chosen layout. For example, TwoTwoOne
        // needs 3 rows and Stacked needs 5.
        int rowCount = positions.Max(position => position.Row) + 1;
        while (ActionGrid.RowDefinitions.Count > rowCount)
            ActionGrid.RowDefinitions.RemoveAt(ActionGrid.RowDefinitions.Count - 1);
        while (ActionGrid.RowDefinitions.Count < rowCount)
            ActionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int index = 0; index < actionButtons.Length; index++)
        {
            Grid.SetRow(actionButtons[index], positions[index].Row);
            Grid.SetColumn(actionButtons[index], positions[index].Column);
        }
    }

    /// <summary>
    /// Theme brushes are set as fixed values on the generated category containers, so they must be
    /// fetched again after RequestedTheme changes.
    /// </summary>
    public void ApplyTheme(ElementTheme theme)
    {
        RequestedTheme = theme;
        RefreshThemeVisuals();
    }

    public void SetOnlineState(bool online)
    {
        // Icon loading is skipped while offline, so going back online queues a pass for the cards
        // already on screen.
        isOnline = online;
        ApplyOnlineState();
        if (online)
            QueueLazyIconLoad();
    }

    /// <summary>
    /// Replaces the displayed catalog after background work has made it current.
    /// </summary>
    public void RefreshCatalog(bool useLocalCacheOnly = false)
    {
        // Invalidates any load in progress before recording the request, so that load's result is
        // discarded even if a new load cannot start yet.
        PrepareForCatalogRefresh();
        refreshCatalogFromLocalCache = useLocalCacheOnly;
        refreshCatalogWhenIdle = true;
        TryRefreshCatalog();
    }

    /// <summary>
    /// Announces the start of a latest-catalog download.
    /// </summary>
    public void PrepareForCatalogRefresh()
    {
        // A newer request supersedes any load already in progress.
        catalogRefreshGeneration++;
        isCatalogReady = false;
        ApplyOnlineState();
    }

    /// <summary>
    /// Starts the pending refresh only when the control is idle. The flags are cleared before the
    /// load starts, so the request runs once. The local-cache preference is consumed with it.
    /// </summary>
    private void TryRefreshCatalog()
    {
        if (!refreshCatalogWhenIdle || isPackageOperationRunning || isCatalogLoading) return;
        refreshCatalogWhenIdle = false;
        bool preferLocalCache = refreshCatalogFromLocalCache;
        refreshCatalogFromLocalCache = false;
        _ = LoadApplicationsAsync(preferLocalCache);
    }

    private void ApplyOnlineState()
    {
        // Content stays hit-testable while offline. Offline mode dims the content to 40% and shows
        // the overlay, and the per-control enable flags govern interaction.
        InstallContent.IsHitTestVisible = true;
        InstallContent.Opacity = isOnline ? 1 : 0.4;
        ViewSupport.SetVisible(OfflineOverlay, !isOnline);
        SetInteractionState();
        UpdateSelectedCount();
    }

    private void SetInteractionState()
    {
        // Search, filters, selection buttons and cards need a loaded catalog and no running
        // operation. The manager combo needs only an idle operation. Upgrade needs no catalog but
        // does need to be online.
        bool controlsEnabled = isCatalogReady && !isCatalogLoading && !isPackageOperationRunning;
        SearchBox.IsEnabled = controlsEnabled;
        CategoryFilterCombo.IsEnabled = controlsEnabled;
        PackageManagerCombo.IsEnabled = !isPackageOperationRunning;
        GetInstalledButton.IsEnabled = controlsEnabled;
        UpgradeAllButton.IsEnabled = isOnline && !isPackageOperationRunning;
        SelectAllButton.IsEnabled = controlsEnabled;
        DeselectAllButton.IsEnabled = controlsEnabled;

        foreach (var button in packageCards.Values)
            button.IsEnabled = controlsEnabled;
    }

    private void Log(string message)
    {
        // The session log is written right away on the calling thread. The text box update is
        // posted to the dispatcher.
        CurrentSessionLog.Write("Install", message);
        ViewSupport.Post(() => ViewSupport.AppendLogLine(InstallOutputTextBox, message, InstallOutputScrollViewer));
    }

    /// <summary>
    /// Loads and parses the catalog, then posts its publication back to the UI. If a load is
    /// already running, the call only marks a refresh as pending; the running load's finally block
    /// starts it.
    /// </summary>
    private async Task LoadApplicationsAsync(bool useLocalCacheOnly = false)
    {
        if (isCatalogLoading)
        {
            refreshCatalogWhenIdle = true;
            return;
        }

        // Taking a fresh generation here means a later PrepareForCatalogRefresh or load makes this
        // result stale.
        long loadGeneration = ++catalogRefreshGeneration;
        isCatalogLoading = true;
        isCatalogReady = false;
        ApplyOnlineState();
        UpdateSelectedCount();
        try
        {

            string text = useLocalCacheOnly
                ? await ConfigAssetCache.LoadLocalTextAsync("applications.json", Log)
                : await ConfigAssetCache.LoadTextAsync("applications.json", Log);
            ApplicationRoot loadedCatalog = ConfigJsonParser.ParseApplications(text);
            CatalogLocalization.Apply(loadedCatalog);
            Log(LocalizationService.Get("Install.Log.Loaded", loadedCatalog.Count));

            ViewSupport.Post(() =>
            {
                // A newer request has superseded this load, so its catalog is dropped and the
                // current one stays in place.
                if (loadGeneration != catalogRefreshGeneration)
                    return;

                applicationCatalog = loadedCatalog;
                // Drops selected keys that are no longer in the new catalog, so checks survive a
                // refresh only for packages that still exist.
                packageSelection.Retain(applicationCatalog.Keys);
                PopulateCategoryFilter();
                BuildPackageUI();
                isCatalogReady = true;
                ApplyOnlineState();
            });
        }
        catch (Exception ex)
        {
            Log(LocalizationService.Get("Install.Log.LoadError", ex.Message));
            Log(LocalizationService.Get("Install.Log.LoadFailed"));
        }
        finally
        {
            // Runs whether the load succeeds or fails. Clearing the flag first lets
            // TryRefreshCatalog start a request deferred during this load.
            isCatalogLoading = false;
            TryRefreshCatalog();
            ApplyOnlineState();
        }
    }

    /// <summary>
    /// Detection runs on a worker thread. The names are joined there, and only the text block and
    /// log updates are posted to the UI.
    /// </summary>
    private void DetectPackageManagers()
    {
        _ = Task.Run(() =>
        {
            var managers = PackageInstaller.GetAvailablePackageManagers();
            string managerNames = string.Join(", ", managers.Select(PackageInstaller.GetPackageManagerName));

            ViewSupport.Post(() =>
            {
                if (managers.Count == 0)
                {
                    DetectedManagerValueTextBlock.Text = LocalizationService.Get("Install.Manager.None");
                    Log(LocalizationService.Get("Install.Log.NoManagers"));
                    Log(LocalizationService.Get("Install.Log.InstallManager"));
                    Log(LocalizationService.Get("Install.Log.InstallWinGet"));
                    Log(LocalizationService.Get("Install.Log.InstallChocolatey"));
                    return;
                }

                DetectedManagerValueTextBlock.Text = managerNames;
                Log(LocalizationService.Get("Install.Log.ManagersDetected", managerNames));
            });
        });
    }

    private void BuildPackageUI() => BuildPackageUI(SearchBox.Text, GetSelectedCategory());

    /// <summary>
    /// Rebuilds every category container and card from scratch for the given filter. Selection
    /// state comes from packageSelection, not the old cards. A blank category is treated as
    /// "Other", so a filter tag of "other" still matches it under the case-insensitive comparison.
    /// An empty tag, the "all" entry, matches everything.
    /// </summary>
    private void BuildPackageUI(string searchText, string? selectedCategory)
    {
        if (applicationCatalog == null)
        {
            Log(LocalizationService.Get("Install.Log.NoData"));
            return;
        }

        // A null search text becomes empty, and surrounding spaces are trimmed, so "  " applies no
        // search filter.
        var normalizedSearchText = searchText?.Trim() ?? string.Empty;
        bool hasSearchText = normalizedSearchText.Length > 0;

        packageCards.Clear();
        categoryContainers.Clear();
        lazyPackageIcons.Clear();
        CategoriesPanel.Children.Clear();

        var groupedApplications = applicationCatalog
            .Where(pair =>
                string.IsNullOrWhiteSpace(selectedCategory) ||
                string.Equals(string.IsNullOrWhiteSpace(pair.Value.category) ? "Other" : pair.Value.category, selectedCategory, StringComparison.OrdinalIgnoreCase))
            .Where(pair => !hasSearchText || MatchesSearch(pair.Key, pair.Value, normalizedSearchText))
            .GroupBy(pair => string.IsNullOrWhiteSpace(pair.Value.category) ? "Other" : pair.Value.category)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (groupedApplications.Count == 0)
        {
            CategoriesPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get("Install.NoMatches"),
                Margin = new Thickness(6),
                Foreground = ViewSupport.GetBrush(this, "SecondaryTextBrush")
            });
        }

        foreach (var group in groupedApplications)
        {
            var container = new Border
            {
                Name = "Category_" + group.Key.Replace(" ", "_", StringComparison.Ordinal),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = ViewSupport.GetBrush(this, "CardBackgroundBrush"),
                BorderBrush = ViewSupport.GetBrush(this, "CardBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6)
            };

            var innerPanel = new StackPanel { Spacing = 3 };
            var categoryHeaderTextBlock = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(group.First().Value.DisplayCategory)
                    ? LocalizationService.Get("Common.Other")
                    : group.First().Value.DisplayCategory,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = ViewSupport.GetBrush(this, "PrimaryTextBrush")
            };
            innerPanel.Children.Add(categoryHeaderTextBlock);

            var packageList = new GridView
            {
                IsItemClickEnabled = false,
                SelectionMode = ListViewSelectionMode.None,
                IsTabStop = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                ItemContainerStyle = (Style)Resources["PackageGridViewItemStyle"],
                ItemsPanel = (ItemsPanelTemplate)Resources["PackageItemsPanelTemplate"]
            };
            // Card widths are recomputed whenever the grid's width changes. See
            // ResizePackageCards.
            packageList.SizeChanged += (_, args) => ResizePackageCards(packageList, args.NewSize.Width);

            foreach (var pair in group.OrderBy(pair => pair.Value.content, StringComparer.OrdinalIgnoreCase))
                packageList.Items.Add(CreatePackageCard(pair.Key, pair.Value));

            innerPanel.Children.Add(packageList);
            container.Child = innerPanel;
            categoryContainers.Add((container, categoryHeaderTextBlock));
            CategoriesPanel.Children.Add(container);
        }

        UpdateSelectedCount();
        QueueLazyIconLoad();
        Log(LocalizationService.Get("Install.Log.UiReady"));
    }

    /// <summary>
    /// Refills the category combo with an "all" entry plus one entry per distinct category,
    /// ignoring case. Each entry's Tag holds the raw category for filtering and its Content holds
    /// the localized name. The guard flag is reset in finally so a throw cannot leave filtering
    /// suppressed.
    /// </summary>
    private void PopulateCategoryFilter()
    {
        if (applicationCatalog == null) return;

        isPopulatingCategoryFilter = true;
        try
        {
            CategoryFilterCombo.Items.Clear();
            CategoryFilterCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.Get("Common.AllCategories"), Tag = string.Empty });
            foreach (string category in applicationCatalog.Values
                .Select(app => string.IsNullOrWhiteSpace(app.category) ? "Other" : app.category)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(category => category, StringComparer.OrdinalIgnoreCase))
            {
                CategoryFilterCombo.Items.Add(new ComboBoxItem
                {
                    Content = category == "Other"
                        ? LocalizationService.Get("Common.Other")
                        : applicationCatalog.Values.First(app => string.Equals(app.category, category, StringComparison.OrdinalIgnoreCase)).DisplayCategory,
                    Tag = category
                });
            }

            CategoryFilterCombo.SelectedIndex = 0;
        }
        finally
        {
            isPopulatingCategoryFilter = false;
        }
    }

    private string? GetSelectedCategory() =>
        (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;

    private void RefreshThemeVisuals()
    {
        foreach (var (container, header) in categoryContainers)
        {
            container.Background = ViewSupport.GetBrush(this, "CardBackgroundBrush");
            container.BorderBrush = ViewSupport.GetBrush(this, "CardBorderBrush");
            header.Foreground = ViewSupport.GetBrush(this, "PrimaryTextBrush");
        }
    }

    /// <summary>
    /// A package matches when the search text is a case-insensitive substring of its key, name, raw
    /// or localized description and category, or either package identifier.
    /// </summary>
    private static bool MatchesSearch(string key, PackageApplication app, string searchText) =>
        key.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.content.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.description.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.category.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.DisplayDescription.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.DisplayCategory.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.winget.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
        app.choco.Contains(searchText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a card whose fallback glyph and favicon image share one grid cell. The image starts
    /// transparent until it loads. Cards with an http or https link are registered for lazy icon
    /// loading.
    /// </summary>
    private ToggleButton CreatePackageCard(string key, PackageApplication app)
    {
        var fallbackIcon = new FontIcon
        {
            Glyph = "\uE8A5",
            FontSize = 24,
            Foreground = ViewSupport.GetBrush(this, "TertiaryTextBrush")
        };

        var faviconImage = new Image
        {
            Width = 38,
            Height = 38,
            Stretch = Stretch.Uniform,
            Opacity = 0
        };

        var iconHost = new Grid
        {
            Width = 42,
            Height = 42,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Children.Add(fallbackIcon);
        iconHost.Children.Add(faviconImage);

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        textPanel.Children.Add(new TextBlock
        {
            Text = app.content,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        if (app.foss)
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = "FOSS",
                FontSize = 10,
                Foreground = ViewSupport.GetBrush(this, "TertiaryTextBrush")
            });
        }

        var cardContent = new Grid { ColumnSpacing = 6 };
        cardContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cardContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cardContent.Children.Add(iconHost);
        Grid.SetColumn(textPanel, 1);
        cardContent.Children.Add(textPanel);

        var button = new ToggleButton
        {
            Content = cardContent,
            Style = (Style)Resources["PackageCardStyle"],
            IsEnabled = isCatalogReady && !isPackageOperationRunning,
            IsChecked = packageSelection.Contains(key),
            Tag = app
        };

        button.Checked += (_, _) =>
        {
            // Ignored while SynchronizePackageCards sets IsChecked from the selection, which
            // already holds the new state.
            if (isSynchronizingPackageCards) return;
            packageSelection.Select(key);
            UpdateSelectedCount();
        };
        button.Unchecked += (_, _) =>
        {
            if (isSynchronizingPackageCards) return;
            packageSelection.Deselect(key);
            UpdateSelectedCount();
        };
        if (app.foss || !string.IsNullOrWhiteSpace(app.DisplayDescription))
        {
            // FOSS packages get the FOSS label, combined with the description when one exists.
            // Other packages get a tooltip only when they have a description.
            string tooltipText = app.foss
                ? (string.IsNullOrWhiteSpace(app.DisplayDescription)
                    ? LocalizationService.Get("Install.Foss")
                    : LocalizationService.Get("Install.Foss.Description", Environment.NewLine, app.DisplayDescription))
                : app.DisplayDescription;
            ToolTipService.SetToolTip(button, tooltipText);
        }

        packageCards[key] = button;

        if (TryGetFaviconUrl(app.link, out string faviconUrl))
            lazyPackageIcons.Add(new LazyPackageIcon(button, faviconImage, fallbackIcon, faviconUrl));

        return button;
    }

    /// <summary>
    /// Fits as many columns of roughly 196 px cards as the width allows. For example, 800 px gives
    /// 4 columns, and 800 / 4 − 6 = 194 px per card. A 150 px width gives 1 column at 144 px.
    /// Widths under 126 px are held to the 120 px minimum.
    /// </summary>
    private static void ResizePackageCards(GridView packageList, double availableWidth)
    {
        if (availableWidth <= 0 || packageList.Items.Count == 0) return;

        const double cardTargetWidth = 196;
        const double gridSpacing = 6;
        int columns = Math.Max(1, (int)Math.Floor(availableWidth / cardTargetWidth));
        // Subtract one GridView item gap so adding a column cannot overflow a dynamically sized window.
        double cardWidth = Math.Max(120, Math.Floor(availableWidth / columns) - gridSpacing);

        foreach (var button in packageList.Items.OfType<ToggleButton>())
        {
            button.Width = cardWidth;
        }
    }

    /// <summary>
    /// Accepts only absolute http or https links. The whole link is escaped into the query of an
    /// external favicon service. Any other link leaves the card with its fallback glyph.
    /// </summary>
    private static bool TryGetFaviconUrl(string link, out string faviconUrl)
    {
        faviconUrl = string.Empty;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        faviconUrl = $"https://www.google.com/s2/favicons?sz=64&domain_url={Uri.EscapeDataString(link)}";
        return true;
    }

    /// <summary>
    /// Scroll and size events can fire many times per frame. The flag merges them into one posted
    /// pass, and it is reset before the pass so later events can queue again.
    /// </summary>
    private void QueueLazyIconLoad()
    {
        if (!isOnline)
            return;
        if (iconLoadQueued) return;
        iconLoadQueued = true;
        ViewSupport.Post(() =>
        {
            iconLoadQueued = false;
            LoadVisibleIcons();
        });
    }

    /// <summary>
    /// Loads favicons for cards within 160 px above or below the viewport. For a 600 px viewport, a
    /// card at Y = 700 loads (700 ≤ 760), while a card at Y = 800, or one ending at Y = −200, is
    /// skipped.
    /// </summary>
    private void LoadVisibleIcons()
    {
        const double prefetchMargin = 160;
        double viewportHeight = CatalogScrollViewer.ActualHeight;
        if (viewportHeight <= 0) return;

        foreach (var lazyIcon in lazyPackageIcons.Where(icon => !icon.IsLoaded))
        {
            try
            {
                var transform = lazyIcon.Card.TransformToVisual(CatalogScrollViewer);
                var position = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                double cardBottom = position.Y + lazyIcon.Card.ActualHeight;
                if (cardBottom < -prefetchMargin || position.Y > viewportHeight + prefetchMargin) continue;

                // Marked before the source is set, so each icon is requested at most once, even
                // across overlapping passes.
                lazyIcon.IsLoaded = true;
                lazyIcon.Image.ImageOpened += (_, _) =>
                {
                    lazyIcon.Image.Opacity = 1;
                    lazyIcon.Fallback.Visibility = Visibility.Collapsed;
                };
                lazyIcon.Image.ImageFailed += (_, _) =>
                {
                    // On failure the image is collapsed and the glyph stays visible for good,
                    // since the icon is not retried.
                    lazyIcon.Image.Visibility = Visibility.Collapsed;
                    lazyIcon.Fallback.Visibility = Visibility.Visible;
                };
                lazyIcon.Image.Source = new BitmapImage(new Uri(lazyIcon.Source));
            }
            catch (InvalidOperationException)
            {
                // A card may be replaced during filtering; skip the stale measurement.
            }
        }
    }

    private void UpdateSelectedCount()
    {
        // The count is read now, but the text and button state are posted, so callers on any
        // thread get the same UI update.
        int count = packageSelection.Count;
        ViewSupport.Post(() =>
        {
            SelectedCountValueTextBlock.Text = count.ToString();
            InstallSelectedButton.IsEnabled = count > 0 && isCatalogReady && !isPackageOperationRunning && !isCatalogLoading && isOnline;
        });
    }

    private void SelectAll()
    {
        // Only keys of cards in the current build are added. Packages hidden by the active search
        // or category filter stay unselected.
        packageSelection.SelectAll(packageCards.Keys);
        SynchronizePackageCards();
    }

    private void DeselectAll()
    {
        // The cards are rebuilt rather than synchronized, so they get their state from the
        // now-empty selection.
        packageSelection.DeselectAll();
        BuildPackageUI();
    }

    private void SynchronizePackageCards()
    {
        isSynchronizingPackageCards = true;
        try
        {
            // The flag keeps each IsChecked change from feeding back into the selection through
            // the card handlers.
            foreach (var (key, button) in packageCards)
                button.IsChecked = packageSelection.Contains(key);
        }
        finally
        {
            isSynchronizingPackageCards = false;
        }

        UpdateSelectedCount();
    }

    private void FilterPackages() => BuildPackageUI(SearchBox.Text, GetSelectedCategory());

    /// <summary>
    /// Combo index 0, or any other unknown index, passes null, leaving the manager choice to
    /// PackageInstaller.
    /// </summary>
    private PackageManager? GetSelectedPackageManager() =>
        PackageManagerCombo.SelectedIndex switch
        {
            1 => PackageManager.WinGet,
            2 => PackageManager.Chocolatey,
            _ => null
        };

    /// <summary>
    /// Sets the running flag before disabling controls, so SetInteractionState sees it. The output
    /// log is cleared and expanded for the new operation.
    /// </summary>
    private void BeginPackageOperation(string progressResourceKey)
    {
        isPackageOperationRunning = true;
        ProgressText.Text = LocalizationService.Get(progressResourceKey);
        ViewSupport.SetVisible(ProgressPanel, true);
        OutputRow.Height = new GridLength(1, GridUnitType.Star);
        ViewSupport.SetVisible(OutputLogBorder, true);
        InstallOutputTextBox.Text = string.Empty;
        InstallSelectedButton.IsEnabled = false;
        SetInteractionState();
    }

    private void EndPackageOperation()
    {
        // The flag is cleared before TryRefreshCatalog, which refuses to start while an operation
        // runs. The catalog load can then begin right away.
        isPackageOperationRunning = false;
        TryRefreshCatalog();
        ViewSupport.SetVisible(ProgressPanel, false);
        ApplyOnlineState();
        UpdateSelectedCount();
    }

    /// <summary>
    /// Asks the package manager which catalog packages are installed and replaces the selection
    /// with them. On failure, the previous selection is left untouched.
    /// </summary>
    private async Task GetInstalledAsync()
    {
        if (isPackageOperationRunning || isCatalogLoading || !isCatalogReady || applicationCatalog == null)
            return;

        BeginPackageOperation("Install.Progress.ReadingInstalled");
        try
        {
            Log(LocalizationService.Get("Install.Log.InstalledStarting"));
            var result = await PackageInstaller.GetInstalledPackageKeysAsync(
                applicationCatalog,
                GetSelectedPackageManager(),
                Log);

            if (!result.Success || result.Manager is null)
            {
                Log(LocalizationService.Get("Install.Log.InstalledFailed", result.Error));
                return;
            }

            packageSelection.ReplaceWith(result.PackageKeys);
            // The cards are rebuilt so their check states reflect the replaced selection.
            BuildPackageUI();
            Log(LocalizationService.Get(
                "Install.Log.InstalledFound",
                result.PackageKeys.Count,
                PackageInstaller.GetPackageManagerName(result.Manager.Value)));
        }
        catch (Exception ex)
        {
            Log(LocalizationService.Get("Install.Log.InstalledFailed", ex.Message));
        }
        finally
        {
            EndPackageOperation();
        }
    }

    /// <summary>
    /// Unlike the other operations, this needs no loaded catalog, only a network connection and no
    /// running operation.
    /// </summary>
    private async Task UpgradeAllAsync()
    {
        if (isPackageOperationRunning || !isOnline) return;

        BeginPackageOperation("Install.Progress.UpgradingAll");
        try
        {
            Log(LocalizationService.Get("Install.Log.UpgradeStarting"));
            Log("--------------------------------");

            var result = await PackageInstaller.UpgradeAllAsync(GetSelectedPackageManager(), Log);
            Log("--------------------------------");
            Log(LocalizationService.Get(result.Success
                ? "Install.Log.UpgradeComplete"
                : "Install.Log.UpgradeFailed",
                result.Success ? PackageInstaller.GetPackageManagerName(result.Manager) : result.Error));
        }
        catch (Exception ex)
        {
            Log(LocalizationService.Get("Install.Log.UpgradeFailed", ex.Message));
        }
        finally
        {
            EndPackageOperation();
        }
    }

    /// <summary>
    /// Installs the selected packages one at a time and logs a summary. This path sets the running
    /// flag itself and posts its UI changes instead of calling BeginPackageOperation.
    /// </summary>
    private async Task InstallSelectedAsync()
    {
        if (isPackageOperationRunning || isCatalogLoading || !isCatalogReady || !isOnline)
            return;

        isPackageOperationRunning = true;

        try
        {
            // Packages follow catalog enumeration order, not the order they were checked in. A
            // null catalog gives an empty array and the no-selection message.
            var selectedApps = (applicationCatalog?
                .Where(pair => packageSelection.Contains(pair.Key))
                .Select(pair => pair.Value)
                .ToArray()) ?? Array.Empty<PackageApplication>();
            if (selectedApps.Length == 0)
            {
                Log(LocalizationService.Get("Install.Log.NoSelection"));
                return;
            }

            ViewSupport.Post(() =>
            {
                ViewSupport.SetVisible(ProgressPanel, true);
                OutputRow.Height = new GridLength(1, GridUnitType.Star);
                ViewSupport.SetVisible(OutputLogBorder, true);
                InstallSelectedButton.IsEnabled = false;
                SetInteractionState();
                InstallOutputTextBox.Text = string.Empty;
            });

            var preferredManager = GetSelectedPackageManager();
            Log(LocalizationService.Get("Install.Log.Starting", selectedApps.Length));
            Log("--------------------------------");
            Log(string.Empty);

            int successCount = 0;
            int failedCount = 0;
            int skippedCount = 0;
            for (int index = 0; index < selectedApps.Length; index++)
            {
                // Connectivity is checked before each package. Going offline before the third of
                // five packages leaves 3 skipped, and the summary reports the run as incomplete.
                if (!isOnline)
                {
                    skippedCount = selectedApps.Length - index;
                    string interruptedMessage = LocalizationService.Get("Install.Log.Incomplete");
                    ViewSupport.Post(() => ProgressText.Text = interruptedMessage);
                    break;
                }

                var app = selectedApps[index];
                ViewSupport.Post(() => ProgressText.Text = LocalizationService.Get(
                    "Install.Progress.Item",
                    index + 1,
                    selectedApps.Length,
                    app.content));
                Log(LocalizationService.Get("Install.Log.Installing", index + 1, selectedApps.Length, app.content));

                try
                {
                    // A blank identifier or "na" becomes null, so the installer treats that
                    // manager as having no package for this app.
                    var result = await PackageInstaller.InstallPackageAsync(new PackageInfo
                    {
                        Name = app.content,
                        Winget = string.IsNullOrWhiteSpace(app.winget) || app.winget == "na" ? null : app.winget,
                        Choco = string.IsNullOrWhiteSpace(app.choco) || app.choco == "na" ? null : app.choco,
                        Description = string.IsNullOrWhiteSpace(app.description) ? null : app.description
                    }, preferredManager, Log);

                    if (result.Success)
                    {
                        successCount++;
                        Log(LocalizationService.Get("Install.Log.Success", app.content, PackageInstaller.GetPackageManagerName(result.Manager)));
                    }
                    else
                    {
                        failedCount++;
                        Log(LocalizationService.Get("Install.Log.Failed", app.content, result.Error ?? string.Empty));
                    }
                }
                catch (Exception ex)
                {
                    failedCount++;
                    Log(LocalizationService.Get("Install.Log.Exception", app.content, ex.Message));
                }

                Log(string.Empty);
            }

            Log("--------------------------------");
            Log(LocalizationService.Get(skippedCount > 0 ? "Install.Log.Incomplete" : "Install.Log.Complete"));
            Log(LocalizationService.Get("Install.Log.SuccessCount", successCount));
            Log(LocalizationService.Get("Install.Log.FailedCount", failedCount));
            if (skippedCount > 0)
                Log(LocalizationService.Get("Install.Log.SkippedCount", skippedCount));
            Log(LocalizationService.Get("Install.Log.TotalCount", selectedApps.Length));
        }
        finally
        {
            // Runs even when nothing was selected. The flag is cleared before TryRefreshCatalog so
            // a deferred catalog refresh can start.
            isPackageOperationRunning = false;
            TryRefreshCatalog();
            ViewSupport.Post(() =>
            {
                ViewSupport.SetVisible(ProgressPanel, false);
                ApplyOnlineState();
            });
            UpdateSelectedCount();
        }
    }

    /// <summary>
    /// Button arrangements ordered from widest to narrowest. GetActionRowLayout returns the first
    /// one that fits, and ApplyActionRowLayout maps each to a positions table.
    /// </summary>
    private enum ActionRowLayout
    {
        SingleRow,
        ThreeTwo,
        TwoTwoOne,
        Stacked
    }
}
