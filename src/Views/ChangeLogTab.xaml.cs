using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinOneShot.Localization;

namespace WinOneShot.Views;

/// <summary>
/// Shows the change log that ships beside the program; the main window gives it its title.
/// </summary>
public sealed partial class ChangeLogTab : UserControl
{
    private const string ChangeLogFileName = "CHANGELOG.md";

    /// <summary>
    /// Raised by the back button so the host decides where to navigate.
    /// </summary>
    public event EventHandler? BackRequested;

    public ChangeLogTab()
    {
        InitializeComponent();
        XamlLocalization.Apply(this);
        ChangeLogText.Text = ReadChangeLog();
        BackButton.Click += OnBackButtonClick;
    }

    private static string ReadChangeLog()
    {
        try
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ChangeLogFileName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return LocalizationService.Get("ChangeLog.Unavailable", exception.Message);
        }
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
