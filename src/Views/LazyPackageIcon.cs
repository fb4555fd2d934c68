/*
 * Bundles a card's toggle button, image, fallback font icon and source string with a settable
 * loaded flag.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace WinOneShot.Views;

internal sealed class LazyPackageIcon(
    ToggleButton card,
    Image image,
    FontIcon fallback,
    string source)
{
    public ToggleButton Card { get; } = card;
    public Image Image { get; } = image;
    public FontIcon Fallback { get; } = fallback;
    public string Source { get; } = source;
    /// <summary>
    /// The only mutable member; it starts false until a caller sets it.
    /// </summary>
    public bool IsLoaded { get; set; }
}
