/*
 * Wraps one restorable package record for a bound list. It turns the record's state into localized
 * status text and allows a checkbox only while the package is missing. ApplyResult takes a restore
 * outcome: on success it swaps in an installed copy of the record and raises change notices for
 * each dependent property, and on failure only the result text changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.ComponentModel;
using WinOneShot.Localization;

namespace WinOneShot.Views;

public sealed class AppxRestoreViewItem : INotifyPropertyChanged
{
    private AppxRestorePackage package;
    private bool isChecked;
    private string resultText = string.Empty;

    internal AppxRestoreViewItem(AppxRestorePackage package)
    {
        this.package = package;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal AppxRestorePackage Package => package;
    public string DisplayName => package.DisplayName;
    /// <summary>
    /// The store part is appended only when StoreId is non-empty, so an empty StoreId yields just
    /// "Category - PackageId".
    /// </summary>
    public string Detail => package.StoreId.Length > 0
        ? $"{package.Category} - {package.PackageId} - Microsoft Store {package.StoreId}"
        : $"{package.Category} - {package.PackageId}";
    public string StatusText => package.State switch
    {
        AppxRestoreState.Installed => LocalizationService.Get("AppxRestore.Status.Installed"),
        AppxRestoreState.Missing => LocalizationService.Get("AppxRestore.Status.Missing"),
        _ => LocalizationService.Get("AppxRestore.Status.Unavailable")
    };
    /// <summary>
    /// A null reason on an unavailable package falls back to a localized default; other states show
    /// the description.
    /// </summary>
    public string StatusDetail =>
        package.State == AppxRestoreState.Unavailable
            ? package.UnavailableReason ?? LocalizationService.Get("AppxRestore.UnavailableDefault")
            : package.Description;
    public string ResultText
    {
        get => resultText;
        private set
        {
            // Ordinal comparison skips the notification when the text is unchanged.
            if (string.Equals(resultText, value, StringComparison.Ordinal))
            {
                return;
            }

            resultText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResultText)));
        }
    }
    public bool CanSelect => package.State == AppxRestoreState.Missing;
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Requests to check an unselectable item resolve to false.
            var resolved = CanSelect && value;
            if (isChecked == resolved)
            {
                return;
            }

            isChecked = resolved;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    internal void ApplyResult(AppxRestoreResult result)
    {
        if (result.Succeeded)
        {
            package = package with { State = AppxRestoreState.Installed, UnavailableReason = null };
            // Writing the field bypasses the IsChecked setter, so its notice is raised explicitly
            // below.
            isChecked = false;
            ResultText = LocalizationService.Get("AppxRestore.Result.Success");
            // These computed properties read the replaced record, so bindings must be told to
            // re-read them.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDetail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSelect)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            return;
        }

        ResultText = LocalizationService.Get("AppxRestore.Result.Failed", result.Error ?? LocalizationService.Get("AppxRestore.UnknownError"));
    }
}
