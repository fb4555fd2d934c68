/*
 * Forwards clicks on three help buttons as navigation requests. NavigationRequested is raised only
 * when the clicked button's Tag is a string that NavigationSection accepts as a help destination.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinOneShot.Localization;

namespace WinOneShot.Views
{
    public sealed partial class HelpTab : UserControl
    {
        public event EventHandler<HelpNavigationRequestedEventArgs>? NavigationRequested;

        public HelpTab()
        {
            InitializeComponent();
            XamlLocalization.Apply(this);
            SupportButton.Click += OnDestinationButtonClick;
            ChangeLogButton.Click += OnDestinationButtonClick;
            AboutButton.Click += OnDestinationButtonClick;
        }

        private void OnDestinationButtonClick(object sender, RoutedEventArgs e)
        {
            // Clicks are dropped with no event raised when the button has no string Tag or its
            // destination is rejected.
            if (sender is Button { Tag: string destination } &&
                NavigationSection.IsHelpDestination(destination))
            {
                NavigationRequested?.Invoke(this, new HelpNavigationRequestedEventArgs(destination));
            }
        }
    }
}
