/*
 * Wraps one installed app package definition as a checkable list row. All display text is built
 * once in the constructor, and only the check state changes afterwards and raises PropertyChanged.
 */
using System.ComponentModel;
using Microsoft.Win32;
using WinOneShot;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed class AppxDebloatItem : INotifyPropertyChanged
{
    private bool isChecked;

    internal AppxDebloatItem(InstalledAppxDefinition installedDefinition)
    {
        Key = installedDefinition.Key;
        PackageId = installedDefinition.Definition.PackageId;
        // A blank or whitespace-only display name falls back to the package id.
        DisplayName = string.IsNullOrWhiteSpace(installedDefinition.Definition.DisplayContent)
            ? PackageId
            : installedDefinition.Definition.DisplayContent;
        Description = installedDefinition.Definition.DisplayDescription;
        ToolTip = TweakItem.NormalizeToolTip(Description);
        string category = string.IsNullOrWhiteSpace(installedDefinition.Definition.DisplayCategory)
            ? LocalizationService.Get("Common.Other")
            : installedDefinition.Definition.DisplayCategory;
        // Exactly one installed registration adds no suffix. Any other count, including zero,
        // appends localized text carrying that count, so three registrations give category, id and
        // then that text.
        string registrations = installedDefinition.InstalledPackageCount == 1
            ? string.Empty
            : LocalizationService.Get("Tweaks.Appx.InstalledRegistrations", installedDefinition.InstalledPackageCount);
        Detail = category + " - " + PackageId + registrations;
    }

    public string Key { get; }

    public string PackageId { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string ToolTip { get; }

    public string Detail { get; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Returning on an equal value keeps bindings from receiving redundant change events.
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
