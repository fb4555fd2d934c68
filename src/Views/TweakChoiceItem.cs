/*
 * Holds one multi-option tweak as a bindable row. It tracks the chosen option string and looks up
 * that option's text in the tweaks' ComboDescriptions. The public setter and Reset both go through
 * SetSelectedOption, which raises change events for SelectedOption and SelectedDescription
 * together. Internal callers can pass notify false to update the selection silently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;
using WinOneShot;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed class TweakChoiceItem : INotifyPropertyChanged
{
    private string selectedOption;

    public TweakChoiceItem(string name, string displayName, string description, string category, WPFTweaks tweaks, IReadOnlyList<string> options, string initialOption, bool appliesImmediately)
    {
        Name = name;
        DisplayName = displayName;
        Description = description;
        ToolTip = TweakItem.NormalizeToolTip(description);
        Category = category;
        Tweaks = tweaks;
        Options = options;
        AppliesImmediately = appliesImmediately;
        // If initialOption has no exact ordinal match in options, the selection starts as null.
        selectedOption = options.FirstOrDefault(option => string.Equals(option, initialOption, StringComparison.Ordinal));
    }

    public string Name { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string ToolTip { get; }

    public string Category { get; }

    public WPFTweaks Tweaks { get; }

    public IReadOnlyList<string> Options { get; }

    public bool AppliesImmediately { get; }

    /// <summary>
    /// Returns empty when nothing is selected or the selected option has no description entry.
    /// </summary>
    public string SelectedDescription => selectedOption is not null && Tweaks.ComboDescriptions.TryGetValue(selectedOption, out string? description) ? description : string.Empty;

    public string SelectedOption
    {
        get => selectedOption;
        set => SetSelectedOption(value, notify: true);
    }

    public void Reset()
    {
        // Reset prefers an option equal to "Default" ignoring case, otherwise the first option, so
        // Options must hold at least one entry.
        SelectedOption = Options.FirstOrDefault(option => string.Equals(option, "Default", StringComparison.OrdinalIgnoreCase)) ?? Options[0];
    }

    internal void SetSelectedOption(string value, bool notify)
    {
        // The ordinal match also treats two nulls as equal, and an unchanged value sends no
        // events.
        if (string.Equals(selectedOption, value, StringComparison.Ordinal))
        {
            return;
        }

        selectedOption = value;
        // A silent update still changes what SelectedDescription returns, but bound views are not
        // told until a later notification.
        if (notify)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedOption)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDescription)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
