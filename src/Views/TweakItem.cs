/*
 * Wraps one tweak for a checkable list. It holds fixed names, descriptions and a WPFTweaks
 * reference, plus an IsChecked flag that raises PropertyChanged only when its value really
 * changes.
 */
using System.ComponentModel;

namespace WinOneShot.Views;

public sealed class TweakItem : INotifyPropertyChanged
{
    private bool isChecked;

    public TweakItem(string name, string displayName, string description, string catalogDescription, WPFTweaks tweaks)
    {
        Name = name;
        DisplayName = displayName;
        Description = description;
        ToolTip = NormalizeToolTip(catalogDescription);
        Tweaks = tweaks;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string? ToolTip { get; }
    public WPFTweaks Tweaks { get; }
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Setting the same value returns early, so bindings get no notification when nothing
            // changed.
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; any other text is kept as it is, without
    /// trimming.
    /// </summary>
    internal static string? NormalizeToolTip(string? description) => string.IsNullOrWhiteSpace(description) ? null : description;

    public event PropertyChangedEventHandler? PropertyChanged;
}
