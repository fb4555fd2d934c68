/*
 * Loads a feature catalog from "feature.json" and shows it as category cards of checkboxes and
 * buttons. Selected features are applied by running DISM enable commands and scripts. Two flags,
 * isCatalogLoading and isApplying, keep loading and applying from overlapping. A refresh requested
 * while either is busy is stored in refreshCatalogWhenIdle, and TryRefreshCatalog replays it from
 * the finally block of whichever operation ends. BuildFeatureUI rebuilds every control from the
 * catalog and restores checked boxes by key, and Log sends each message both to the session log
 * and to the on-screen output box.
 */
using System.Diagnostics;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed partial class ConfigTab
{
  /// <summary>
  /// Width at which a category grid switches layout: a grid 599 pixels wide uses one column, and
  /// one 600 pixels or wider uses two.
  /// </summary>
  private const double TwoColumnFeatureWidth = 600.0;

  /// <summary>
  /// Checkbox features by catalog key. This dictionary drives the selected count, supplies the
  /// features to apply, and carries checked state across a rebuild.
  /// </summary>
  private readonly Dictionary<string, CheckBox> featureCheckboxes = new();
  private readonly Dictionary<string, Border> featureCards = new();
  /// <summary>
  /// Kept so RefreshThemeVisuals can reassign brushes to existing cards when the theme changes,
  /// without rebuilding them.
  /// </summary>
  private readonly List<(Border Container, TextBlock Header)> categoryContainers = new();
  /// <summary>
  /// Button-type features, which are disabled for the length of an apply run.
  /// </summary>
  private readonly List<Button> featureButtons = new();

  /// <summary>
  /// True while ApplyFeaturesAsync runs. While it is set, new applies are ignored and catalog
  /// reloads are deferred.
  /// </summary>
  private bool isApplying;
  private bool isCatalogLoading;
  /// <summary>
  /// The pending refresh request and its cache-only option. TryRefreshCatalog consumes both once
  /// nothing is busy.
  /// </summary>
  private bool refreshCatalogFromLocalCache;
  private bool refreshCatalogWhenIdle;
  /// <summary>
  /// Stays null until a parse succeeds. A later failed parse leaves the previous catalog in place.
  /// </summary>
  private FeatureRoot? featureCatalog;

  public ConfigTab()
  {
    InitializeComponent();
    WinOneShot.Localization.XamlLocalization.Apply(this);

    ApplySelectedButton.Click += async (_, _) => await ApplySelectedAsync();
    ActualThemeChanged += (_, _) => RefreshThemeVisuals();
    // The load is not awaited. LoadFeaturesAsync catches its own exceptions and reports them
    // through Log.
    _ = LoadFeaturesAsync();
  }

  public void ApplyTheme(ElementTheme theme)
  {
    RequestedTheme = theme;
    RefreshThemeVisuals();
  }

  /// <summary>
  /// Records the request instead of loading directly, so a call made during an apply or a load runs
  /// once that work ends. A second call before then overwrites the cache-only choice of the first.
  /// </summary>
  public void RefreshCatalog(bool useLocalCacheOnly = false)
  {
    refreshCatalogFromLocalCache = useLocalCacheOnly;
    refreshCatalogWhenIdle = true;
    TryRefreshCatalog();
  }

  private void TryRefreshCatalog()
  {
    // While busy the request stays pending. The finally blocks of LoadFeaturesAsync and
    // ApplyFeaturesAsync call this again when they finish.
    if (!refreshCatalogWhenIdle || isApplying || isCatalogLoading)
    {
      return;
    }

    // Both flags are cleared before starting the load, so a request made during this load is
    // queued as a fresh one.
    refreshCatalogWhenIdle = false;
    var useLocalCacheOnly = refreshCatalogFromLocalCache;
    refreshCatalogFromLocalCache = false;
    _ = LoadFeaturesAsync(useLocalCacheOnly);
  }

  private void Log(string message)
  {
    CurrentSessionLog.Write("Config", message);
    ViewSupport.Post(() => ViewSupport.AppendLogLine(ConfigOutputTextBox, message, ConfigOutputScrollViewer));
  }

  /// <summary>
  /// A call made while a load is in progress only marks a refresh as pending, so the catalog is
  /// reloaded once more after the current load finishes.
  /// </summary>
  private async Task LoadFeaturesAsync(bool useLocalCacheOnly = false)
  {
    if (isCatalogLoading)
    {
      refreshCatalogWhenIdle = true;
      return;
    }

    isCatalogLoading = true;
    // Runs after isCatalogLoading is set, so the apply button is disabled for the duration of the
    // load.
    UpdateSelectedCount();
    try
    {
      // UTF-8 without a byte order mark. The cache-only variant is used when the caller asked for
      // it.
      var utf8 = new System.Text.UTF8Encoding(false);
      var json = useLocalCacheOnly
        ? await ConfigAssetCache.LoadLocalTextAsync("feature.json", Log, utf8)
        : await ConfigAssetCache.LoadTextAsync("feature.json", Log, utf8);
      Log(LocalizationService.Get("Config.Log.Parsing"));
      featureCatalog = ConfigJsonParser.ParseFeatures(json);
      CatalogLocalization.Apply(featureCatalog);
      Log(LocalizationService.Get("Config.Log.Deserialized", featureCatalog.Count));
      Log(LocalizationService.Get("Config.Log.Loaded", featureCatalog.Count));
      // The catalog is parsed and localized here, but the controls are built later through
      // ViewSupport.Post.
      ViewSupport.Post(BuildFeatureUI);
    }
    catch (Exception ex)
    {
      // If localization throws after parsing, featureCatalog already holds the new catalog while
      // the UI still shows the old one.
      Log(LocalizationService.Get("Config.Log.LoadError", ex.Message));
      Log($"Stack trace: {ex.StackTrace}");
      Log(LocalizationService.Get("Config.Log.LoadFailed"));
    }
    finally
    {
      // Clears the loading flag first so that TryRefreshCatalog and UpdateSelectedCount see the
      // tab as idle.
      isCatalogLoading = false;
      TryRefreshCatalog();
      UpdateSelectedCount();
    }
  }

  private void BuildFeatureUI()
  {
    try
    {
      if (featureCatalog is null)
      {
        Log(LocalizationService.Get("Config.Log.NoData"));
        return;
      }

      // Checked keys are captured before the controls are discarded and matched ignoring case.
      // This lets CreateFeatureControl re-check them on the new checkboxes.
      var selectedFeatureKeys = featureCheckboxes
        .Where(pair => pair.Value.IsChecked == true)
        .Select(pair => pair.Key)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

      featureCheckboxes.Clear();
      featureCards.Clear();
      categoryContainers.Clear();
      featureButtons.Clear();
      CategoriesPanel.Children.Clear();

      // Only features with Windows feature names or at least one non-blank script get a control.
      // The rest are just listed as skipped.
      var runtimeFeatures = featureCatalog.Where(pair => HasDeclarativeActions(pair.Value)).ToList();
      var legacyPanelFeatures = featureCatalog.Where(pair => !HasDeclarativeActions(pair.Value)).ToList();
      // A blank category becomes "Other", and categories group and sort ignoring case. For
      // example, "Tweaks" and "tweaks" share one card, which sorts before "Updates".
      var groupedFeatures = runtimeFeatures
        .GroupBy(
          pair => string.IsNullOrWhiteSpace(pair.Value.category) ? "Other" : pair.Value.category,
          StringComparer.OrdinalIgnoreCase)
        .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
        .ToList();

      foreach (var group in groupedFeatures)
      {
        var container = new Border
        {
          Name = $"Category_{group.Key.Replace(" ", "_", StringComparison.Ordinal)}",
          Background = ViewSupport.GetBrush(this, "CardBackgroundBrush"),
          BorderBrush = ViewSupport.GetBrush(this, "CardBorderBrush"),
          BorderThickness = new Thickness(1),
          CornerRadius = new CornerRadius(6),
          Padding = new Thickness(6)
        };

        var stackPanel = new StackPanel
        {
          Spacing = 4
        };

        // The header uses the DisplayCategory of the first feature in the group, or the localized
        // "Other" when that is blank.
        var header = new TextBlock
        {
          Text = !string.IsNullOrWhiteSpace(group.First().Value.DisplayCategory)
            ? group.First().Value.DisplayCategory
            : LocalizationService.Get("Common.Other"),
          FontSize = 15,
          FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
          Foreground = ViewSupport.GetBrush(this, "PrimaryTextBrush")
        };
        stackPanel.Children.Add(header);

        // Order values are compared as strings, so "10" sorts before "2". A missing Order counts
        // as "z" and falls after most values. Ties are broken by display text in the current
        // culture.
        var featureControls = group
          .OrderBy(
            pair => string.IsNullOrWhiteSpace(pair.Value.Order) ? "z" : pair.Value.Order,
            StringComparer.OrdinalIgnoreCase)
          .ThenBy(pair => pair.Value.DisplayContent, StringComparer.CurrentCultureIgnoreCase)
          .Select(pair => CreateFeatureControl(pair.Key, pair.Value, selectedFeatureKeys))
          .ToList();

        var itemsGrid = new Grid
        {
          ColumnSpacing = 6,
          RowSpacing = 2
        };
        foreach (var control in featureControls)
        {
          itemsGrid.Children.Add(control);
        }

        // Starts with two columns before the grid's width is known. SizeChanged then switches to
        // one column below the threshold, and LayoutFeatureControls skips any call that does not
        // change the column count.
        LayoutFeatureControls(itemsGrid, featureControls, columns: 2);
        itemsGrid.SizeChanged += (_, args) => LayoutFeatureControls(
          itemsGrid,
          featureControls,
          columns: args.NewSize.Width >= TwoColumnFeatureWidth ? 2 : 1);

        stackPanel.Children.Add(itemsGrid);
        container.Child = stackPanel;
        categoryContainers.Add((container, header));
        CategoriesPanel.Children.Add(container);
      }

      Log(LocalizationService.Get("Config.Log.UiReady", runtimeFeatures.Count));

      if (legacyPanelFeatures.Count > 0)
      {
        // Skipped features are named by their raw Content, not DisplayContent.
        var skippedNames = string.Join(", ", legacyPanelFeatures.Select(pair => pair.Value.Content));
        Log(LocalizationService.Get("Config.Log.Skipped", legacyPanelFeatures.Count, skippedNames));
      }

      UpdateSelectedCount();
    }
    catch (Exception ex)
    {
      Log(LocalizationService.Get("Config.Log.UiError", ex.Message));
      Log($"Stack trace: {ex.StackTrace}");
    }
  }

  /// <summary>
  /// Brushes are looked up again from the current theme and applied to category cards and headers
  /// only. Feature controls keep their default styling.
  /// </summary>
  private void RefreshThemeVisuals()
  {
    var cardBackground = ViewSupport.GetBrush(this, "CardBackgroundBrush");
    var cardBorder = ViewSupport.GetBrush(this, "CardBorderBrush");
    var primaryTextBrush = ViewSupport.GetBrush(this, "PrimaryTextBrush");

    foreach (var category in categoryContainers)
    {
      category.Container.Background = cardBackground;
      category.Container.BorderBrush = cardBorder;
      category.Header.Foreground = primaryTextBrush;
    }

  }

  /// <summary>
  /// A "Button" feature runs right away when clicked: legacy panels are launched, and anything else
  /// is applied alone through ApplyFeaturesAsync, which ignores the click while busy. Buttons never
  /// enter featureCheckboxes, so they are not counted and have no checked state to keep.
  /// </summary>
  private FrameworkElement CreateFeatureControl(
    string key,
    FeatureDefinition feature,
    IReadOnlySet<string> selectedFeatureKeys)
  {
    if (string.Equals(feature.Type, "Button", StringComparison.OrdinalIgnoreCase))
    {
      var button = new Button
      {
        Content = feature.DisplayContent,
        HorizontalAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(8, 5, 8, 5),
        Tag = feature
      };

      if (LegacyPanelLauncher.IsLegacyPanel(feature))
      {
        button.Click += (_, _) => LegacyPanelLauncher.Launch(feature, Log);
      }
      else
      {
        button.Click += async (_, _) => await ApplyFeaturesAsync([feature]);
      }

      // The two PowerShell profile keys are given no tooltip even if they have a description.
      if (!IsPowerShellProfileButton(key) && !string.IsNullOrWhiteSpace(feature.DisplayDescription))
      {
        ToolTipService.SetToolTip(button, feature.DisplayDescription);
      }

      featureButtons.Add(button);
      return button;
    }

    // The label is a wrapping TextBlock capped at two lines, so the accessible name is set
    // separately from DisplayContent.
    var checkBox = new CheckBox
    {
      Content = new TextBlock
      {
        Text = feature.DisplayContent,
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.Wrap,
        MaxLines = 2
      },
      FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
      IsChecked = selectedFeatureKeys.Contains(key),
      Tag = feature
    };
    AutomationProperties.SetName(checkBox, feature.DisplayContent);
    checkBox.Checked += (_, _) => UpdateSelectedCount();
    checkBox.Unchecked += (_, _) => UpdateSelectedCount();

    var card = new Border
    {
      Padding = new Thickness(2),
      Child = checkBox
    };
    if (!string.IsNullOrWhiteSpace(feature.DisplayDescription))
    {
      ToolTipService.SetToolTip(card, feature.DisplayDescription);
    }

    // Indexer assignment, so a key that appears again replaces the earlier checkbox rather than
    // throwing.
    featureCheckboxes[key] = checkBox;
    featureCards[key] = card;
    return card;
  }

  private static bool IsPowerShellProfileButton(string key)
  {
    return key is "WPFWinUtilInstallPSProfile" or "WPFWinUtilUninstallPSProfile";
  }

  /// <summary>
  /// grid.Tag caches the current column count. Example: 5 controls in 2 columns gives ceil(2.5) = 3
  /// auto rows, and control index 4 goes to row 2, column 0. In 1 column the same controls fill 5
  /// rows.
  /// </summary>
  private static void LayoutFeatureControls(
    Grid grid,
    IReadOnlyList<FrameworkElement> controls,
    int columns)
  {
    if (grid.Tag is int existingColumns && existingColumns == columns)
    {
      return;
    }

    grid.Tag = columns;
    grid.ColumnDefinitions.Clear();
    grid.RowDefinitions.Clear();

    for (var column = 0; column < columns; column++)
    {
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = new GridLength(1, GridUnitType.Star)
      });
    }

    var rows = (int)Math.Ceiling(controls.Count / (double)columns);
    for (var row = 0; row < rows; row++)
    {
      grid.RowDefinitions.Add(new RowDefinition
      {
        Height = GridLength.Auto
      });
    }

    for (var index = 0; index < controls.Count; index++)
    {
      Grid.SetRow(controls[index], index / columns);
      Grid.SetColumn(controls[index], index % columns);
    }
  }

  private static bool HasDeclarativeActions(FeatureDefinition feature)
  {
    // A feature counts as actionable if it has a non-empty feature array or any script that is not
    // blank.
    return (feature.feature is { Length: > 0 }) ||
           (feature.InvokeScript?.Any(script => !string.IsNullOrWhiteSpace(script)) == true);
  }

  private void UpdateSelectedCount()
  {
    // The count is taken when this runs, and only the UI update is posted. The apply button is
    // enabled only when something is checked and neither loading nor applying is in progress.
    var count = featureCheckboxes.Values.Count(checkBox => checkBox.IsChecked == true);
    ViewSupport.Post(() =>
    {
      SelectedCountValueTextBlock.Text = count.ToString();
      ApplySelectedButton.IsEnabled = count > 0 && !isApplying && !isCatalogLoading;
    });
  }

  /// <summary>
  /// Runs one DISM process per feature name, one after another; /All also enables parent features
  /// and /NoRestart suppresses the reboot. An empty array succeeds without running anything.
  /// </summary>
  private async Task<bool> EnableWindowsFeaturesAsync(string[] featureNames)
  {
    if (featureNames.Length == 0)
    {
      return true;
    }

    try
    {
      Log(LocalizationService.Get("Config.Log.Enabling", string.Join(", ", featureNames)));
      var allSucceeded = true;
      foreach (var featureName in featureNames)
      {
        var startInfo = new ProcessStartInfo
        {
          FileName = "dism.exe",
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("/Online");
        startInfo.ArgumentList.Add("/Enable-Feature");
        startInfo.ArgumentList.Add($"/FeatureName:{featureName}");
        startInfo.ArgumentList.Add("/All");
        startInfo.ArgumentList.Add("/NoRestart");

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("Failed to start DISM process.");
        // Both streams are read while the process runs, so a full output pipe cannot stall DISM
        // before it exits.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var output = await outputTask;
        var error = await errorTask;

        if (!string.IsNullOrWhiteSpace(output))
        {
          foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
          {
            Log($"    {line}");
          }
        }

        // Exit code 3010 is the Windows success code that signals a restart is required, so it
        // counts as success like 0. Any other code marks the whole call failed, logs stderr, and
        // moves on to the next name.
        switch (process.ExitCode)
        {
          case 0:
            break;
          case 3010:
            break;
          default:
            allSucceeded = false;
            Log(LocalizationService.Get("Config.Log.EnableFailed", featureName));
            if (!string.IsNullOrWhiteSpace(error))
            {
              Log(LocalizationService.Get("Common.Error", error));
            }
            continue;
        }

        if (process.ExitCode is 0 or 3010)
        {
          Log(LocalizationService.Get("Config.Log.Enabled", featureName));
        }
      }

      return allSucceeded;
    }
    catch (Exception ex)
    {
      Log(LocalizationService.Get("Config.Log.EnableException", ex.Message));
      return false;
    }
  }

  private async Task ApplySelectedAsync()
  {
    // Features are collected in the dictionary's enumeration order. Any checkbox whose Tag is not
    // a FeatureDefinition is dropped.
    var selectedFeatures = featureCheckboxes.Values
      .Where(checkBox => checkBox.IsChecked == true)
      .Select(checkBox => checkBox.Tag as FeatureDefinition)
      .Where(feature => feature is not null)
      .Select(feature => feature!)
      .ToArray();

    await ApplyFeaturesAsync(selectedFeatures);
  }

  private async Task ApplyFeaturesAsync(FeatureDefinition[] selectedFeatures)
  {
    // A request made while busy is dropped silently, not queued.
    if (isApplying || isCatalogLoading)
    {
      return;
    }

    // Set before the empty check, so even an empty run passes through the finally block and
    // replays any pending refresh.
    isApplying = true;
    try
    {
      if (selectedFeatures.Length == 0)
      {
        Log(LocalizationService.Get("Config.Log.NoSelection"));
        return;
      }

      // Shows the progress panel, expands the output row, disables the feature buttons and clears
      // the output box before the run is logged.
      ViewSupport.Post(() =>
      {
        ViewSupport.SetVisible(ProgressPanel, true);
        OutputRow.Height = new GridLength(1, GridUnitType.Star);
        ViewSupport.SetVisible(OutputLogBorder, true);
        ApplySelectedButton.IsEnabled = false;
        foreach (var button in featureButtons)
        {
          button.IsEnabled = false;
        }

        ConfigOutputTextBox.Text = string.Empty;
      });

      Log(LocalizationService.Get("Config.Log.Starting", selectedFeatures.Length));
      Log("--------------------------------");
      Log(string.Empty);
      Log(LocalizationService.Get("Config.Log.RestartWarning"));
      Log(LocalizationService.Get("Config.Log.AdminWarning"));
      Log(string.Empty);

      var successCount = 0;
      var failedCount = 0;

      for (var index = 0; index < selectedFeatures.Length; index++)
      {
        var feature = selectedFeatures[index];
        ViewSupport.Post(() =>
        {
          ProgressText.Text = LocalizationService.Get(
            "Config.Progress.Item",
            index + 1,
            selectedFeatures.Length,
            feature.Content);
        });

        Log(LocalizationService.Get("Config.Log.Applying", index + 1, selectedFeatures.Length, feature.Content));

        try
        {
          var allSucceeded = true;

          // Windows features are enabled first, then each non-blank script runs in order. The &=
          // keeps running later steps after one fails, and the feature counts as failed if any
          // step failed.
          if (feature.feature is { Length: > 0 })
          {
            allSucceeded &= await EnableWindowsFeaturesAsync(feature.feature);
          }

          if (feature.InvokeScript is { Length: > 0 })
          {
            Log(LocalizationService.Get("Config.Log.RunningScripts"));
            foreach (var script in feature.InvokeScript.Where(script => !string.IsNullOrWhiteSpace(script)))
            {
              allSucceeded &= await NativeScriptOperationRunner.InvokeScriptAsync(script, Log);
            }
          }

          if (allSucceeded)
          {
            successCount++;
            Log(LocalizationService.Get("Config.Log.Success", feature.Content));
          }
          else
          {
            failedCount++;
            Log(LocalizationService.Get("Config.Log.Failed", feature.Content));
          }
        }
        catch (Exception ex)
        {
          // An exception counts this feature as failed and the loop continues with the next one.
          failedCount++;
          Log(LocalizationService.Get("Config.Log.Exception", feature.Content, ex.Message));
        }

        Log(string.Empty);
      }

      Log("--------------------------------");
      Log(LocalizationService.Get("Config.Log.Complete"));
      Log(LocalizationService.Get("Install.Log.SuccessCount", successCount));
      Log(LocalizationService.Get("Install.Log.FailedCount", failedCount));
      Log(LocalizationService.Get("Install.Log.TotalCount", selectedFeatures.Length));
      Log(string.Empty);
      Log(LocalizationService.Get("Config.Log.Restart"));
    }
    finally
    {
      // Feature buttons are re-enabled here. The apply button is restored by UpdateSelectedCount
      // once isApplying is cleared, and a refresh deferred during the run starts now.
      ViewSupport.Post(() =>
      {
        ViewSupport.SetVisible(ProgressPanel, false);
        foreach (var button in featureButtons)
        {
          button.IsEnabled = true;
        }
      });
      isApplying = false;
      TryRefreshCatalog();
      UpdateSelectedCount();
    }
  }
}
