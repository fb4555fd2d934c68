using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace WinOneShot.Views;

/// <summary>
/// What the sections share for touching their controls: work posted to the UI thread from
/// background work, visibility, theme brushes and the log boxes.
/// </summary>
internal static class ViewSupport
{
    private static DispatcherQueue? dispatcherQueue;

    /// <summary>
    /// App hands over the UI thread's queue at start, before any section is built.
    /// </summary>
    public static void Initialize(DispatcherQueue queue) => dispatcherQueue = queue;

    /// <summary>
    /// Runs the action later on the UI thread; at shutdown, when the queue takes no more work, it
    /// is dropped.
    /// </summary>
    public static void Post(Action action)
    {
        GetQueue().TryEnqueue(() => action());
    }

    /// <summary>
    /// Completes when the posted work has finished on the UI thread, with its exception if it
    /// failed.
    /// </summary>
    public static Task PostAsync(Func<Task> work)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = GetQueue().TryEnqueue(async () =>
        {
            try
            {
                await work();
                completion.SetResult();
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        if (!queued)
        {
            completion.SetCanceled();
        }

        return completion.Task;
    }

    /// <summary>
    /// At once when called on the UI thread, else posted to it.
    /// </summary>
    public static void Invoke(Action action)
    {
        if (GetQueue().HasThreadAccess)
        {
            action();
            return;
        }

        Post(action);
    }

    public static void SetVisible(UIElement element, bool visible)
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The brush for the element's current theme, looked up from the element up to the
    /// application's resources; null when there is none.
    /// </summary>
    public static Brush? GetBrush(FrameworkElement element, string key)
    {
        string theme = element.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        for (DependencyObject? current = element; current is not null; current = (current as FrameworkElement)?.Parent)
        {
            if (current is FrameworkElement framework && FindBrush(framework.Resources, key, theme) is { } brush)
            {
                return brush;
            }
        }

        return Application.Current is null ? null : FindBrush(Application.Current.Resources, key, theme);
    }

    public static void AppendLogLine(TextBox textBox, string line, ScrollViewer scrollViewer)
    {
        textBox.Text += line + Environment.NewLine;
        ScrollToEnd(scrollViewer);
    }

    /// <summary>
    /// Keeps the box within UiLogText's limit, dropping the oldest whole lines.
    /// </summary>
    public static void AppendLogBatch(TextBox textBox, string batch, ScrollViewer scrollViewer)
    {
        textBox.Text = UiLogText.AppendBatch(textBox.Text, batch);
        ScrollToEnd(scrollViewer);
    }

    private static DispatcherQueue GetQueue() =>
        dispatcherQueue ?? throw new InvalidOperationException("ViewSupport was used before App initialized it.");

    private static void ScrollToEnd(ScrollViewer scrollViewer)
    {
        // The new text's height is only known after layout.
        scrollViewer.UpdateLayout();
        scrollViewer.ChangeView(null, scrollViewer.ScrollableHeight, null, disableAnimation: true);
    }

    /// <summary>
    /// The theme dictionary of the element's theme comes first, then the dictionary itself, then
    /// its merged dictionaries.
    /// </summary>
    private static Brush? FindBrush(ResourceDictionary resources, string key, string theme)
    {
        if (resources.ThemeDictionaries.TryGetValue(theme, out object? themed)
            && themed is ResourceDictionary themeResources
            && themeResources.TryGetValue(key, out object? themedValue)
            && themedValue is Brush themedBrush)
        {
            return themedBrush;
        }

        if (resources.TryGetValue(key, out object? value) && value is Brush brush)
        {
            return brush;
        }

        return resources.MergedDictionaries
            .Select(merged => FindBrush(merged, key, theme))
            .FirstOrDefault(found => found is not null);
    }
}
