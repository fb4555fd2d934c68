/*
 * Code-behind for the About panel: it localizes the loaded control, shows the current application
 * version, and passes back-button clicks on as BackRequested for the host to handle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed partial class AboutTab : UserControl
{
    public event EventHandler? BackRequested;

    public AboutTab()
    {
        InitializeComponent();
        XamlLocalization.Apply(this);
        VersionValueText.Text = new ApplicationUpdater().CurrentVersion;
        BackButton.Click += OnBackButtonClick;
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
