/*
 * Hosts the main window: a sidebar of section buttons, a content host, an offline banner and a
 * custom title bar. Each section is a UserControl built on first visit, kept in sectionCache and
 * reused on later visits, so its state and event wiring last as long as the window. Theme changes
 * go to the root grid, the content host, every cached section, the sidebar buttons and the title
 * bar colours. Connectivity events update the banner and any cached tabs that use the network, and
 * a switch from offline to online starts a catalog refresh. AppWindow change events are merged
 * into a single queued title-bar refresh, and closing sets a flag that stops any pending refresh
 * from running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinOneShot.Localization;
using WinRT.Interop;

namespace WinOneShot.Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null when title-bar customization is unsupported, and is set back to null on
        /// close; the inset and colour methods do nothing while it is null.
        /// </summary>
        private AppWindow? appWindow;
        /// <summary>
        /// Entries are never removed, so the cache holds one instance per section key. The keys
        /// used for lookups elsewhere must match the literal keys in CreateContent exactly, because
        /// the comparer is ordinal.
        /// </summary>
        private readonly Dictionary<string, UserControl> sectionCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the top-level sidebar button for the shown section, so child pages resolve to
        /// their root section's button. It is null until the first successful load, and while it is
        /// null no button is highlighted.
        /// </summary>
        private Button? selectedNavigationButton;
        /// <summary>
        /// Null until the first update, so the startup status is never counted as a reconnect; only
        /// a stored false followed by true counts.
        /// </summary>
        private bool? lastConnectivityState;
        /// <summary>
        /// Starts false, so the first toggle click widens the sidebar to 236 and shows the labels.
        /// </summary>
        private bool isNavigationPaneOpen;
        // A 1 in this interlocked int means an update is already queued.
        private int titleBarUpdateQueued;
        /// <summary>
        /// Volatile because the queue check reads it on whatever thread raised AppWindow.Changed,
        /// while OnClosed writes it on the UI thread.
        /// </summary>
        private volatile bool isClosing;

        public MainWindow()
        {
            InitializeComponent();
            // Localizes the XAML text first, so the controls read below already hold translated
            // strings.
            XamlLocalization.Apply(RootGrid);
            Title = LocalizationService.Get("App.Title");
            // Must run before InitializeTitleBar, because UpdateTitleBarInsets reads
            // RootGrid.FlowDirection to decide which physical inset is leading.
            RootGrid.FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
            ThemeToggleButton.Tapped += OnThemeToggleTapped;
            LanguageButton.Click += OnLanguageButtonClick;
            PaneToggleButton.Click += OnNavigationPaneToggleClick;
            ApplicationsNavigationButton.Click += OnSectionButtonClick;
            TweaksNavigationButton.Click += OnSectionButtonClick;
            ConfigNavigationButton.Click += OnSectionButtonClick;
            UpdatesNavigationButton.Click += OnSectionButtonClick;
            Win11CreatorNavigationButton.Click += OnSectionButtonClick;
            HelpNavigationButton.Click += OnSectionButtonClick;
            // Load content only after the Grid has loaded.
            RootGrid.Loaded += (_, _) => LoadContent("Applications");
            // The display scale is known only once the Grid has loaded.
            RootGrid.Loaded += (_, _) => UpdateTitleBarInsets();
            Closed += OnClosed;
            // The handler is attached before Start, so a status change raised during startup is
            // not missed.
            ConnectivityService.StatusChanged += OnConnectivityChanged;
            ConnectivityService.Start();
            // Sets the first lastConnectivityState and the banner; no section has been created
            // yet, so only the banner changes here.
            UpdateConnectivityUi(ConnectivityService.IsOnline);
            InitializeTitleBar();
            TryInitializeStoreDebugMode();
            UpdateThemeIcon();
        }

        /// <summary>
        /// Brushes on the sidebar buttons and title bar are looked up again after RequestedTheme
        /// changes, so they pick up the new theme's resources instead of keeping the old colours.
        /// </summary>
        public void ApplyTheme(ElementTheme theme)
        {
            RootGrid.RequestedTheme = theme;
            ContentHost.RequestedTheme = theme;
            ApplyThemeToCachedSections(theme);
            UpdateNavigationButtonState();
            UpdateThemeIcon();
            UpdateTitleBarColors();
        }

        private void ToggleTheme()
        {
            App app = App.Instance;
            // Any theme other than Dark, including Default, switches to Dark; Dark switches to
            // Light.
            ElementTheme nextTheme = app.CurrentTheme == ElementTheme.Dark
                ? ElementTheme.Light
                : ElementTheme.Dark;
            app.SetTheme(nextTheme);
            UpdateThemeIcon();
        }

        private void UpdateThemeIcon()
        {
            ThemeToggleIcon.Text = App.Instance.CurrentTheme == ElementTheme.Dark
                ? "☀️"
                : "🌙";
        }

        private void OnThemeToggleTapped(object sender, TappedRoutedEventArgs e)
        {
            ToggleTheme();
            // Marks the tap as handled so it does not bubble up to parent elements.
            e.Handled = true;
        }

        private void InitializeTitleBar()
        {
            // When customization is unsupported the system title bar stays, appWindow stays null,
            // and every later title-bar update returns early.
            if (!AppWindowTitleBar.IsCustomizationSupported())
            {
                return;
            }

            ExtendsContentIntoTitleBar = true;
            // Gives the drag region element the role of the window's caption area for moving the
            // window.
            SetTitleBar(TitleBarDragRegion);

            WindowId windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            appWindow = AppWindow.GetFromWindowId(windowId);
            appWindow.Changed += OnAppWindowChanged;
            // XamlRoot may still be null here, so the insets are scaled by 1; the Loaded handler
            // runs this again with the real scale.
            UpdateTitleBarInsets();
            UpdateTitleBarColors();
        }

        private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // AppWindow can raise Changed on a background thread; dispatch all
            // state refreshes to the UI thread.
            QueueTitleBarUpdate();
        }

        private void QueueTitleBarUpdate()
        {
            // Exchange writes 1 and returns the old value, so only the caller that sees 0 queues
            // work. For example, three Changed events in a row: the first flips 0 to 1 and
            // enqueues, the next two see 1 and return, and one UI pass serves all three.
            if (isClosing || Interlocked.Exchange(ref titleBarUpdateQueued, 1) != 0)
            {
                return;
            }

            try
            {
                if (TitleBarGrid.DispatcherQueue.TryEnqueue(() =>
                {
                    // Cleared before the work runs, so a change that arrives during this pass
                    // queues another pass instead of being dropped.
                    Interlocked.Exchange(ref titleBarUpdateQueued, 0);
                    // Closing may finish between enqueue and execution; OnClosed sets isClosing
                    // and nulls appWindow, and this check stops the pass from touching the title
                    // bar afterwards.
                    if (isClosing || appWindow == null)
                    {
                        return;
                    }

                    UpdateTitleBarInsets();
                    UpdateTitleBarColors();
                }))
                {
                    return;
                }

                // TryEnqueue returned false, so the action will never run and cannot clear the
                // flag itself.
                FileLog.TryAppend("winoneshot_ui.log", "The title-bar update queue rejected an action.", true, true);
            }
            catch (Exception ex)
            {
                FileLog.TryAppend("winoneshot_ui.log", $"Queuing a title-bar update failed.{Environment.NewLine}{ex}{Environment.NewLine}", true, true);
            }

            // Reached only after a rejection or an exception; without this reset the flag would
            // stay at 1 and block every later title-bar update.
            Interlocked.Exchange(ref titleBarUpdateQueued, 0);
        }

        private void OnClosed(object sender, WindowEventArgs args)
        {
            // Set first so queued callbacks and any further Changed events stop before the
            // handlers are removed.
            isClosing = true;
            Closed -= OnClosed;
            ConnectivityService.StatusChanged -= OnConnectivityChanged;
            ConnectivityService.Stop();
            // Only a Tweaks tab that was actually created is asked to close its secondary windows.
            if (sectionCache.TryGetValue("Tweaks", out UserControl? content)
                && content is TweaksTab tweaksTab)
            {
                tweaksTab.CloseSecondaryWindows();
            }

            if (appWindow != null)
            {
                try
                {
                    appWindow.Changed -= OnAppWindowChanged;
                }
                catch (Exception ex)
                {
                    FileLog.TryAppend("winoneshot_ui.log", $"Unsubscribing the AppWindow change handler during shutdown failed.{Environment.NewLine}{ex}{Environment.NewLine}", true, true);
                }
                // Cleared so a callback that is already queued sees null and returns.
                appWindow = null;
            }
        }

        private void OnConnectivityChanged(bool isOnline)
        {
            // Captures the reported value and hands the UI work to ViewSupport.Post instead of
            // touching controls from the event's thread.
            ViewSupport.Post(() => UpdateConnectivityUi(isOnline));
        }

        private void UpdateConnectivityUi(bool isOnline)
        {
            // Sequence null, true, false, true: the first two updates give false, and only the
            // final true gives reconnected.
            bool reconnected = lastConnectivityState == false && isOnline;
            lastConnectivityState = isOnline;
            ViewSupport.SetVisible(OfflineBanner, !isOnline);

            // Tabs that have not been created yet are skipped; an InstallTab built later receives
            // the current IsOnline through its constructor.
            if (sectionCache.TryGetValue("Applications", out UserControl? applications)
                && applications is InstallTab installTab)
            {
                installTab.SetOnlineState(isOnline);
                if (reconnected)
                {
                    // Runs before RefreshAfterReconnectAsync is started, so the tab is prepared
                    // before any refresh reaches it.
                    installTab.PrepareForCatalogRefresh();
                }
            }

            if (sectionCache.TryGetValue("Updates", out UserControl? updates)
                && updates is UpdatesTab updatesTab)
            {
                updatesTab.SetOnlineState(isOnline);
            }

            if (reconnected)
            {
                // Not awaited; RefreshAfterReconnectAsync catches all of its own exceptions, so
                // nothing goes unobserved.
                _ = RefreshAfterReconnectAsync();
            }
        }

        /// <summary>
        /// Caption buttons sit on the physical right in LTR and on the left in RTL, so the system
        /// insets are mapped to leading and trailing before sizing the reserved columns. The insets
        /// are in physical pixels and are divided by the display scale to get column widths.
        /// </summary>
        private void UpdateTitleBarInsets()
        {
            if (appWindow == null)
            {
                return;
            }

            // Example: a right inset of 276 physical pixels at 150% scale gives 276 / 1.5 = 184
            // units of column width.
            double scale = RootGrid.XamlRoot?.RasterizationScale ?? 1;
            (double leading, double trailing) = TitleBarLayout.GetFlowRelativeInsets(
                appWindow.TitleBar.LeftInset / scale,
                appWindow.TitleBar.RightInset / scale,
                RootGrid.FlowDirection == FlowDirection.RightToLeft);
            LeadingInsetColumn.Width = new GridLength(leading);
            TrailingInsetColumn.Width = new GridLength(trailing);
        }

        private void UpdateTitleBarColors()
        {
            if (appWindow == null)
            {
                return;
            }

            // Title-bar colours come from the window's theme resources; a key that does not
            // resolve to a solid brush gives Transparent.
            Windows.UI.Color background = GetColor("WindowBackgroundBrush");
            Windows.UI.Color foreground = GetColor("PrimaryTextBrush");
            Windows.UI.Color inactiveForeground = GetColor("TertiaryTextBrush");
            Windows.UI.Color buttonHover = GetColor("CardBorderBrush");
            Windows.UI.Color buttonPressed = GetColor("NavigationButtonBrush");

            appWindow.TitleBar.BackgroundColor = background;
            appWindow.TitleBar.ForegroundColor = foreground;
            appWindow.TitleBar.InactiveBackgroundColor = background;
            appWindow.TitleBar.InactiveForegroundColor = inactiveForeground;
            // Transparent caption-button backgrounds let the title bar's background show through
            // behind the buttons.
            appWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
            appWindow.TitleBar.ButtonForegroundColor = foreground;
            appWindow.TitleBar.ButtonHoverBackgroundColor = buttonHover;
            appWindow.TitleBar.ButtonHoverForegroundColor = foreground;
            appWindow.TitleBar.ButtonPressedBackgroundColor = buttonPressed;
            appWindow.TitleBar.ButtonPressedForegroundColor = foreground;
            appWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            appWindow.TitleBar.ButtonInactiveForegroundColor = inactiveForeground;
        }

        private Windows.UI.Color GetColor(string resourceKey)
        {
            // The type pattern fails on null as well as on non-solid brushes, so the method
            // returns a colour in every case.
            return ViewSupport.GetBrush(RootGrid, resourceKey) is SolidColorBrush brush
                ? brush.Color
                : Colors.Transparent;
        }

        private void OnNavigationPaneToggleClick(object sender, RoutedEventArgs e)
        {
            isNavigationPaneOpen = !isNavigationPaneOpen;
            // 236 fits the icons with their labels, and 48 leaves only the icon column.
            SidebarColumn.Width = new GridLength(isNavigationPaneOpen ? 236 : 48);
            Visibility labelVisibility = isNavigationPaneOpen ? Visibility.Visible : Visibility.Collapsed;
            ApplicationsNavigationLabel.Visibility = labelVisibility;
            TweaksNavigationLabel.Visibility = labelVisibility;
            ConfigNavigationLabel.Visibility = labelVisibility;
            UpdatesNavigationLabel.Visibility = labelVisibility;
            Win11CreatorNavigationLabel.Visibility = labelVisibility;
            HelpNavigationLabel.Visibility = labelVisibility;
            // The button's name and tooltip describe what the next click will do: Collapse while
            // open, Expand while closed.
            string toggleName = LocalizationService.Get(
                isNavigationPaneOpen ? "Main.Navigation.Collapse" : "Main.Navigation.Expand");
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(PaneToggleButton, toggleName);
            ToolTipService.SetToolTip(PaneToggleButton, toggleName);
        }

        private void OnSectionButtonClick(object sender, RoutedEventArgs e)
        {
            // The section key comes from the button's Tag; a sender without a string Tag is
            // ignored.
            if (sender is Button button && button.Tag is string section)
            {
                LoadContent(section);
            }
        }

        private void LoadContent(string section)
        {
            // Any failure shows an inline error instead of the section. Because the cache entry is
            // written only after creation succeeds, a section whose constructor throws is built
            // again on the next click.
            try
            {
                UserControl content = GetOrCreateContent(section);
                ContentHost.Content = content;
                StatusText.Text = LocalizationService.Get("Main.Status.SectionLoaded", GetSectionDisplayName(section));
                selectedNavigationButton = GetSectionButton(section);
                UpdateNavigationButtonState();
            }
            catch (Exception ex)
            {
                string failureMessage = LocalizationService.Get("Main.Status.SectionLoadFailed", GetSectionDisplayName(section), ex.Message);
                FileLog.TryAppend("winoneshot_startup.log", $"{failureMessage}{Environment.NewLine}{ex}{Environment.NewLine}", true, true);
                // Wrapped in a ScrollViewer so that a long exception message can still be read in
                // full.
                ContentHost.Content = new ScrollViewer
                {
                    Content = new TextBlock
                    {
                        Margin = new Thickness(16),
                        Text = failureMessage,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                StatusText.Text = failureMessage;
            }
        }

        private UserControl GetOrCreateContent(string section)
        {
            if (sectionCache.TryGetValue(section, out UserControl? cachedContent))
            {
                // The current theme is applied again each time a cached section is shown.
                ApplyThemeToSection(cachedContent, App.Instance.CurrentTheme);
                return cachedContent;
            }

            UserControl content = CreateContent(section);
            ApplyThemeToSection(content, App.Instance.CurrentTheme);
            // Stored only after construction and theming have both succeeded.
            sectionCache[section] = content;
            return content;
        }

        private void ApplyThemeToCachedSections(ElementTheme theme)
        {
            foreach (UserControl content in sectionCache.Values)
            {
                ApplyThemeToSection(content, theme);
            }
        }

        /// <summary>
        /// InstallTab, ConfigTab and TweaksTab have their own theme handling; every other section
        /// only gets RequestedTheme.
        /// </summary>
        private static void ApplyThemeToSection(UserControl control, ElementTheme theme)
        {
            switch (control)
            {
                case InstallTab install:
                    install.ApplyTheme(theme);
                    break;
                case ConfigTab config:
                    config.ApplyTheme(theme);
                    break;
                case TweaksTab tweaks:
                    tweaks.ApplyTheme(theme);
                    break;
                default:
                    control.RequestedTheme = theme;
                    break;
            }
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, so for example "applications" reaches the final
        /// throw. The three Help child pages return to Help through BackRequested, and since
        /// instances are cached, each subscription is made once.
        /// </summary>
        private UserControl CreateContent(string section)
        {
            if (string.Equals(section, "Applications", StringComparison.Ordinal))
            {
                return new InstallTab(ConnectivityService.IsOnline);
            }

            if (string.Equals(section, "Tweaks", StringComparison.Ordinal))
            {
                return new TweaksTab();
            }

            if (string.Equals(section, "Config", StringComparison.Ordinal))
            {
                return new ConfigTab();
            }

            if (string.Equals(section, "Updates", StringComparison.Ordinal))
            {
                UpdatesTab updatesTab = new();
                // When the Updates tab reports a new catalog version, the created catalog tabs
                // reload from the local cache only.
                updatesTab.CatalogVersionChanged += OnCatalogVersionChanged;
                return updatesTab;
            }

            if (string.Equals(section, "Win11 Creator", StringComparison.Ordinal))
            {
                return new Win11CreatorTab();
            }

            if (string.Equals(section, "Help", StringComparison.Ordinal))
            {
                HelpTab helpTab = new();
                helpTab.NavigationRequested += OnHelpNavigationRequested;
                return helpTab;
            }

            if (string.Equals(section, "Support Request", StringComparison.Ordinal))
            {
                SupportTab supportTab = new();
                supportTab.BackRequested += OnHelpChildBackRequested;
                return supportTab;
            }

            if (string.Equals(section, "Change Log", StringComparison.Ordinal))
            {
                ChangeLogTab changeLogTab = new();
                changeLogTab.BackRequested += OnHelpChildBackRequested;
                return changeLogTab;
            }

            if (string.Equals(section, "About", StringComparison.Ordinal))
            {
                AboutTab aboutTab = new();
                aboutTab.BackRequested += OnHelpChildBackRequested;
                return aboutTab;
            }

            throw new InvalidOperationException(LocalizationService.Get("Main.Error.UnknownSection", section));
        }

        private void OnHelpNavigationRequested(object? sender, HelpNavigationRequestedEventArgs e)
        {
            // Help can request any key; an unknown one throws inside LoadContent and appears as
            // the inline error.
            LoadContent(e.Destination);
        }

        private void OnHelpChildBackRequested(object? sender, EventArgs e)
        {
            LoadContent("Help");
        }

        private void OnCatalogVersionChanged(object? sender, EventArgs e)
        {
            RefreshCachedCatalogSections(useLocalCacheOnly: true);
        }

        /// <summary>
        /// If the Updates tab exists, it does the online refresh and reports whether catalogs were
        /// prefetched. Otherwise the version discovery is invalidated and resolved directly. That
        /// result becomes useLocalCacheOnly for the cached catalog tabs.
        /// </summary>
        private async Task RefreshAfterReconnectAsync()
        {
            try
            {
                bool catalogsPrefetched = false;
                if (sectionCache.TryGetValue("Updates", out UserControl? updates)
                    && updates is UpdatesTab updatesTab)
                {
                    catalogsPrefetched = await updatesTab.RefreshOnlineDataAsync();
                }
                else
                {
                    await ConfigAssetCache.InvalidateVersionDiscoveryAsync();
                    WinutilSourceResolution resolution = await ConfigAssetCache.ResolveSelectedWinutilVersionAsync();
                    catalogsPrefetched = resolution.CatalogsPrefetched;
                }
                // Both the stored state and the live service must still say online, because the
                // connection may have dropped during the awaits above.
                if (lastConnectivityState == true && ConnectivityService.IsOnline)
                {
                    RefreshCachedCatalogSections(catalogsPrefetched);
                }
            }
            catch
            {
                // Each tab keeps its own retry state and error UI; do not surface reconnect refresh errors here.
            }
        }

        /// <summary>
        /// Only tabs that already exist in the cache are refreshed; others load fresh data when
        /// they are first created.
        /// </summary>
        private void RefreshCachedCatalogSections(bool useLocalCacheOnly)
        {
            if (sectionCache.TryGetValue("Applications", out UserControl? applications)
                && applications is InstallTab installTab)
            {
                installTab.RefreshCatalog(useLocalCacheOnly);
            }

            if (sectionCache.TryGetValue("Tweaks", out UserControl? tweaks)
                && tweaks is TweaksTab tweaksTab)
            {
                tweaksTab.RefreshCatalog(useLocalCacheOnly);
            }

            if (sectionCache.TryGetValue("Config", out UserControl? config)
                && config is ConfigTab configTab)
            {
                configTab.RefreshCatalog(useLocalCacheOnly);
            }
        }

        private Button GetSectionButton(string section)
        {
            // Only the six root names map to a button; any other root throws, and LoadContent's
            // catch handles it.
            return NavigationSection.GetRootSection(section) switch
            {
                "Applications" => ApplicationsNavigationButton,
                "Tweaks" => TweaksNavigationButton,
                "Config" => ConfigNavigationButton,
                "Updates" => UpdatesNavigationButton,
                "Win11 Creator" => Win11CreatorNavigationButton,
                "Help" => HelpNavigationButton,
                _ => throw new InvalidOperationException(LocalizationService.Get("Main.Error.UnknownSection", section))
            };
        }

        private void OnLanguageButtonClick(object sender, RoutedEventArgs e)
        {
            // A null saved culture means the system default is in use, which the first menu item
            // reflects.
            string? selectedCulture = LocalizationSettings.GetSavedCultureName();
            MenuFlyout flyout = new();

            ToggleMenuFlyoutItem systemItem = new()
            {
                Text = LocalizationService.Get("Main.Language.SystemDefault"),
                IsChecked = selectedCulture is null
            };
            systemItem.Click += async (_, _) => await SaveLanguageAsync(null);
            flyout.Items.Add(systemItem);
            flyout.Items.Add(new MenuFlyoutSeparator());

            // Each supported culture is listed by its native name, with its culture name in Tag
            // for the click handler.
            foreach (string cultureName in LocalizationSettings.SupportedCultureNames)
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(cultureName);
                ToggleMenuFlyoutItem item = new()
                {
                    Text = culture.NativeName,
                    Tag = culture.Name,
                    IsChecked = string.Equals(selectedCulture, culture.Name, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += async (_, _) => await SaveLanguageAsync((string)item.Tag);
                flyout.Items.Add(item);
            }

            flyout.ShowAt(LanguageButton);
        }

        private async Task SaveLanguageAsync(string? cultureName)
        {
            // string.Equals treats two nulls as equal, so choosing System default when no culture
            // is saved does nothing and shows no dialog.
            if (string.Equals(LocalizationSettings.GetSavedCultureName(), cultureName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The choice is only saved here; the running UI keeps its current language, and the
            // dialog that follows only asks the user to restart.
            LocalizationSettings.SaveCulture(cultureName);
            ContentDialog dialog = new()
            {
                XamlRoot = LanguageButton.XamlRoot,
                Title = LocalizationService.Get("Main.Language.RestartTitle"),
                Content = LocalizationService.Get("Main.Language.RestartMessage"),
                CloseButtonText = LocalizationService.Get("Common.OK"),
                DefaultButton = ContentDialogButton.Close
            };
            await dialog.ShowAsync();
        }

        private static string GetSectionDisplayName(string section)
        {
            // An unknown key is shown as the raw key instead of throwing, so error messages can
            // still name it.
            return section switch
            {
                "Applications" => LocalizationService.Get("Main.Navigation.Applications"),
                "Tweaks" => LocalizationService.Get("Main.Navigation.Tweaks"),
                "Config" => LocalizationService.Get("Main.Navigation.Config"),
                "Updates" => LocalizationService.Get("Main.Navigation.Updates"),
                "Win11 Creator" => LocalizationService.Get("Main.Navigation.Win11Creator"),
                "Help" => LocalizationService.Get("Main.Navigation.Help"),
                "Support Request" => LocalizationService.Get("Support.Title"),
                "Change Log" => LocalizationService.Get("ChangeLog.Title"),
                "About" => LocalizationService.Get("About.Title"),
                _ => section
            };
        }

        /// <summary>
        /// Exactly one button is highlighted when a section is selected, and none when
        /// selectedNavigationButton is null.
        /// </summary>
        private void UpdateNavigationButtonState()
        {
            UpdateNavigationButton(ApplicationsNavigationButton, selectedNavigationButton == ApplicationsNavigationButton);
            UpdateNavigationButton(TweaksNavigationButton, selectedNavigationButton == TweaksNavigationButton);
            UpdateNavigationButton(ConfigNavigationButton, selectedNavigationButton == ConfigNavigationButton);
            UpdateNavigationButton(UpdatesNavigationButton, selectedNavigationButton == UpdatesNavigationButton);
            UpdateNavigationButton(Win11CreatorNavigationButton, selectedNavigationButton == Win11CreatorNavigationButton);
            UpdateNavigationButton(HelpNavigationButton, selectedNavigationButton == HelpNavigationButton);
        }

        private static void UpdateNavigationButton(Button button, bool selected)
        {
            // The foreground is looked up again on every call, so a theme change also updates the
            // colour of unselected buttons.
            button.Background = selected
                ? ViewSupport.GetBrush(button, "NavigationButtonBrush")
                : new SolidColorBrush(Colors.Transparent);
            button.Foreground = ViewSupport.GetBrush(button, "NavigationButtonForegroundBrush");
        }

        private void TryInitializeStoreDebugMode()
        {
            try
            {
                // A failure here is logged and shown in the status bar, but it does not stop the
                // window from being built.
                MSStore.SetDebugMode(false);
            }
            catch (Exception ex)
            {
                FileLog.TryAppend("winoneshot_startup.log", $"MSStore debug mode initialization failed.{Environment.NewLine}{ex}{Environment.NewLine}", true, true);
                StatusText.Text = LocalizationService.Get("Main.Status.StartupWarning", ex.Message);
            }
        }
    }
}
