using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinOneShot.Views;

namespace WinOneShot;

/// <summary>
/// Builds the main window on launch and owns the theme, which the main window toggles between
/// Light and Dark.
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Set before the main window is built: its constructor reads the theme from here.
        Instance = this;
        InitializeComponent();
    }

    public static App Instance { get; private set; } = null!;

    /// <summary>
    /// Light or Dark, never Default: the start follows the system's theme once.
    /// </summary>
    public ElementTheme CurrentTheme { get; private set; }

    public MainWindow? MainWindow { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        ViewSupport.Initialize(DispatcherQueue.GetForCurrentThread());
        CurrentTheme = RequestedTheme == ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;
        MainWindow = new MainWindow();
        MainWindow.ApplyTheme(CurrentTheme);
        MainWindow.Activate();
    }

    public void SetTheme(ElementTheme theme)
    {
        if (theme == ElementTheme.Default)
        {
            return;
        }

        CurrentTheme = theme;
        MainWindow?.ApplyTheme(theme);
    }
}
