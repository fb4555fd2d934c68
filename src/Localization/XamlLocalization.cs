using Microsoft.UI.Xaml;

namespace WinOneShot.Localization;

/// <summary>
/// Gives the named elements of a view their text for the current culture. An entry is keyed
/// "{view}.{element name}.{property}", the view being the section's class name (or, for another
/// root such as MainWindow's RootGrid, the root's own name); elements without an entry keep the
/// text their XAML gives. Runs right after InitializeComponent, before the view is loaded, so
/// elements are found by name rather than through the visual tree.
/// </summary>
internal static class XamlLocalization
{
    /// <summary>
    /// The text properties that may be localized; a Tag is never touched, as navigation reads it.
    /// </summary>
    private static readonly string[] TextProperties = ["Text", "Content", "Header", "PlaceholderText"];

    public static void Apply(FrameworkElement root)
    {
        string view = root.GetType().Assembly == typeof(XamlLocalization).Assembly ? root.GetType().Name : root.Name;
        foreach (string key in LocalizationService.GetKeys(view + "."))
        {
            string[] parts = key.Split('.');
            if (parts.Length != 3
                || !TextProperties.Contains(parts[2], StringComparer.Ordinal)
                || root.FindName(parts[1]) is not DependencyObject element)
            {
                continue;
            }

            // Only a text or empty value is replaced, never content that is itself an element.
            var property = element.GetType().GetProperty(parts[2]);
            if (property is { CanWrite: true }
                && (property.PropertyType == typeof(string) || property.PropertyType == typeof(object))
                && property.GetValue(element) is null or string)
            {
                property.SetValue(element, LocalizationService.Get(key));
            }
        }
    }
}
