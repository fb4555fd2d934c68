/*
 * Holds one tweak's fixed display text, categories, control kind, choice options and starting
 * state as a single immutable value.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinOneShot.Views;

namespace WinOneShot.Views;

/// <summary>
/// Record equality compares all twelve positional values, so Tweaks and Options match only when
/// their own Equals says so.
/// </summary>
internal sealed record PreparedTweak(
    string Key,
    string DisplayName,
    string Description,
    string CatalogDescription,
    string Category,
    string SourceCategory,
    WPFTweaks Tweaks,
    TweakControlKind Kind,
    IReadOnlyList<string> Options,
    string InitialChoice,
    bool AppliesImmediately,
    bool InitialState);
