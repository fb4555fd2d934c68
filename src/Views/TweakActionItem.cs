/*
 * An immutable record for a named tweak action. Its tooltip is recomputed from Description on
 * every read.
 */
using System.ComponentModel;
using Microsoft.Win32;
using WinOneShot;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed record TweakActionItem(string Name, string DisplayName, string Description, string Category)
{
    public string ToolTip => TweakItem.NormalizeToolTip(Description);
}
