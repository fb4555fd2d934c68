/*
 * Runs a support panel: the user describes a problem, a diagnostic report is built on a background
 * thread, and it is shown in an editable preview that can then be emailed, copied or saved. Three
 * busy flags, the preview text and the consent box are read by UpdateActionState, which each
 * action calls when it starts and when it ends to enable or disable the controls. Editing the
 * preview clears consent, so email is offered only for text confirmed after its last change. When
 * the email composer throws, the report is copied to the clipboard and a fallback URI from
 * SupportRequest is launched instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinOneShot.Localization;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage.Pickers;
using WinOneShot;
using WinRT.Interop;
using Windows.Foundation;
using Windows.System;
using LaunchUriResult = Windows.System.LaunchUriResult;

namespace WinOneShot.Views;

public sealed partial class SupportTab : UserControl
{
    /// <summary>
    /// Each busy flag is set for the length of one async action. It is read by UpdateActionState
    /// and, for email and save, also stops a second run from starting.
    /// </summary>
    private bool isComposingEmail;
    private bool isPreparingReport;
    private bool isSavingReport;

    /// <summary>
    /// Raised when the back button is clicked; the tab does no navigation of its own.
    /// </summary>
    public event EventHandler? BackRequested;

    public SupportTab()
    {
        InitializeComponent();
        WinOneShot.Localization.XamlLocalization.Apply(this);
        TitleText.Text = LocalizationService.Get("Support.Title");
        BackButton.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        PrepareReportButton.Click += async (_, _) => await PrepareReportAsync();
        EmailButton.Click += async (_, _) => await ComposeEmailAsync();
        CopyButton.Click += (_, _) => CopyReport();
        SaveButton.Click += async (_, _) => await SaveReportAsync();
        ConsentCheckBox.Checked += (_, _) => UpdateActionState();
        ConsentCheckBox.Unchecked += (_, _) => UpdateActionState();
        // This also fires when PrepareReportAsync assigns a new report, so a freshly built report
        // always starts without consent.
        ReportPreviewTextBox.TextChanged += (_, _) =>
        {
            // Any change to the report requires consent to be given again.
            ConsentCheckBox.IsChecked = false;
            UpdateActionState();
        };
    }

    private async Task PrepareReportAsync()
    {
        // Whitespace-only text counts as empty, and nothing else is changed before this early
        // return.
        if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.Get("Support.Status.DescriptionRequired"));
            return;
        }

        // The flag is set before UpdateActionState so that consent, email, copy and save are all
        // disabled while the report is being built.
        isPreparingReport = true;
        ConsentCheckBox.IsChecked = false;
        UpdateActionState();
        PrepareReportButton.IsEnabled = false;
        PreparingProgressRing.IsActive = true;
        StatusInfoBar.IsOpen = false;

        try
        {
            // The text boxes are read here, on the UI thread, because the XAML controls cannot be
            // touched from inside Task.Run.
            var description = DescriptionTextBox.Text;
            var reproductionSteps = ReproductionTextBox.Text;
            var applicationVersion = new ApplicationUpdater().CurrentVersion;
            var report = await Task.Run(() =>
            {
                var environment = SupportRequest.CollectEnvironment();
                var sessionLog = CurrentSessionLog.Snapshot();
                // The section header is added only when the in-memory snapshot has content.
                var session = string.IsNullOrWhiteSpace(sessionLog)
                    ? string.Empty
                    : "--- Current app session ---" + Environment.NewLine + sessionLog;
                // This session's log files follow, read from where they stood when it started.
                var sessionLogFiles = SupportRequest.ReadRecentLogs(
                    FileLog.LogDirectory,
                    CurrentSessionLog.StartedAtUtc,
                    CurrentSessionLog.PersistentLogStartCheckpoints,
                    CurrentSessionLog.PersistentLogFileToken);
                if (sessionLogFiles.Length > 0)
                {
                    // If there is no snapshot, session holds only the file logs; otherwise the two
                    // are joined with a newline.
                    session = session.Length == 0
                        ? sessionLogFiles
                        : session + Environment.NewLine + sessionLogFiles;
                }

                return SupportRequest.BuildReport(
                    description,
                    reproductionSteps,
                    applicationVersion,
                    environment,
                    session,
                    DateTimeOffset.Now);
            });

            // This assignment raises TextChanged, which already clears consent; the next line
            // clears it again explicitly.
            ReportPreviewTextBox.Text = report;
            ConsentCheckBox.IsChecked = false;
            ShowStatus(InfoBarSeverity.Success, LocalizationService.Get("Support.Status.Prepared"));
        }
        catch (Exception ex)
        {
            // The full exception goes to the log file, while the user sees only its message.
            FileLog.TryAppend("winoneshot_ui.log", $"Preparing a support report failed.{Environment.NewLine}{ex}{Environment.NewLine}");
            ShowStatus(InfoBarSeverity.Error, LocalizationService.Get("Support.Status.PrepareFailed", ex.Message));
        }
        finally
        {
            // This runs on success and on failure alike. After a failure the preview keeps
            // whatever text it had before.
            isPreparingReport = false;
            PreparingProgressRing.IsActive = false;
            PrepareReportButton.IsEnabled = true;
            UpdateActionState();
        }
    }

    private async Task ComposeEmailAsync()
    {
        // Stops a second click from opening another composer while one is still pending.
        if (isComposingEmail)
        {
            return;
        }

        // IsChecked is a nullable bool, so an indeterminate state counts as no consent.
        if (ConsentCheckBox.IsChecked != true || string.IsNullOrWhiteSpace(ReportPreviewTextBox.Text))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.Get("Support.Status.ReviewRequired"));
            return;
        }

        isComposingEmail = true;
        UpdateActionState();
        // The text is captured before the await, so later edits cannot change what is sent or
        // copied.
        var reviewedReport = ReportPreviewTextBox.Text;

        try
        {
            var message = new Windows.ApplicationModel.Email.EmailMessage
            {
                Subject = SupportRequest.EmailSubject,
                Body = reviewedReport,
                To = { new Windows.ApplicationModel.Email.EmailRecipient(SupportRequest.Recipient) },
            };

            await Windows.ApplicationModel.Email.EmailManager.ShowComposeNewEmailAsync(message);
            ShowStatus(InfoBarSeverity.Success, LocalizationService.Get("Support.Status.EmailOpened"));
        }
        catch (Exception ex)
        {
            FileLog.TryAppend("winoneshot_ui.log", $"Opening a support email failed.{Environment.NewLine}{ex}{Environment.NewLine}");
            // Falls back to copying the report and launching a URI when the platform composer
            // throws.
            await OpenFallbackEmailAsync(reviewedReport);
        }
        finally
        {
            isComposingEmail = false;
            UpdateActionState();
        }
    }

    private async Task OpenFallbackEmailAsync(string reviewedReport)
    {
        Exception? clipboardException = null;
        try
        {
            SetClipboardText(reviewedReport);
        }
        catch (Exception ex)
        {
            clipboardException = ex;
            FileLog.TryAppend("winoneshot_ui.log",
                $"Copying the support report for fallback email failed.{Environment.NewLine}{ex}{Environment.NewLine}");
        }

        var launchSucceeded = false;
        try
        {
            // CreateFallbackEmailUri is told whether the copy succeeded. A launch that throws is
            // treated the same as one that returns false.
            launchSucceeded = await Launcher.LaunchUriAsync(SupportRequest.CreateFallbackEmailUri(clipboardException is null));
        }
        catch (Exception ex)
        {
            FileLog.TryAppend("winoneshot_ui.log",
                $"Opening the fallback support email failed.{Environment.NewLine}{ex}{Environment.NewLine}");
        }

        // There are four outcomes. Copy and launch both succeed: warning. Copy succeeds but launch
        // fails: error. Copy fails but launch succeeds: warning that includes the copy error. Both
        // fail: error that includes the copy error.
        if (clipboardException is null)
        {
            ShowStatus(launchSucceeded ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
                LocalizationService.Get(launchSucceeded
                    ? "Support.Status.EmailFallbackOpened"
                    : "Support.Status.EmailUnavailable"));
        }
        else if (launchSucceeded)
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.Get("Support.Status.EmailFallbackOpenedCopyFailed", clipboardException.Message));
        }
        else
        {
            ShowStatus(InfoBarSeverity.Error, LocalizationService.Get("Support.Status.EmailFallbackFailed", clipboardException.Message));
        }
    }

    /// <summary>
    /// Copying does not require consent; a blank preview makes this a silent no-op.
    /// </summary>
    private void CopyReport()
    {
        if (string.IsNullOrWhiteSpace(ReportPreviewTextBox.Text))
        {
            return;
        }

        try
        {
            SetClipboardText(ReportPreviewTextBox.Text);
            ShowStatus(InfoBarSeverity.Success, LocalizationService.Get("Support.Status.Copied"));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, LocalizationService.Get("Support.Status.CopyFailed", ex.Message));
        }
    }

    private static void SetClipboardText(string text)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Flush keeps the copied text on the clipboard after the app closes.
        Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
    }

    private async Task SaveReportAsync()
    {
        // Ignores repeat clicks while a save is running, and blank reports.
        if (isSavingReport || string.IsNullOrWhiteSpace(ReportPreviewTextBox.Text))
        {
            return;
        }

        isSavingReport = true;
        UpdateActionState();
        var reviewedReport = ReportPreviewTextBox.Text;

        try
        {
            // The picker needs the main window's handle. A missing window throws a localized
            // message, which the catch below shows to the user.
            var window = App.Instance.MainWindow
                ?? throw new InvalidOperationException(LocalizationService.Get("Support.Status.WindowUnavailable"));
            var picker = new FileSavePicker(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window)))
            {
                DefaultFileExtension = ".txt",
                SuggestedFileName = $"WinOneShot-support-{DateTime.Now:yyyyMMdd-HHmmss}",
                FileTypeChoices = { { LocalizationService.Get("Support.SavePicker.TextFile"), new System.Collections.Generic.List<string> { ".txt" } } },
            };
            var file = await picker.PickSaveFileAsync();
            // A null file means the picker was cancelled, so no status is shown; the finally block
            // still clears the busy flag.
            if (file is null)
            {
                return;
            }

            // The report is written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(file.Path, reviewedReport, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            ShowStatus(InfoBarSeverity.Success, LocalizationService.Get("Support.Status.Saved", file.Path));
        }
        catch (Exception ex)
        {
            FileLog.TryAppend("winoneshot_ui.log", $"Saving a support report failed.{Environment.NewLine}{ex}{Environment.NewLine}");
            ShowStatus(InfoBarSeverity.Error, LocalizationService.Get("Support.Status.SaveFailed", ex.Message));
        }
        finally
        {
            isSavingReport = false;
            UpdateActionState();
        }
    }

    /// <summary>
    /// Preparing a report disables every action. Email also needs consent and no composer already
    /// pending, and save needs no save already running. Copy is blocked only by preparation or by a
    /// blank preview.
    /// </summary>
    private void UpdateActionState()
    {
        var hasReport = !string.IsNullOrWhiteSpace(ReportPreviewTextBox.Text);
        ConsentCheckBox.IsEnabled = !isPreparingReport && hasReport;
        EmailButton.IsEnabled = !isPreparingReport && !isComposingEmail && hasReport && ConsentCheckBox.IsChecked == true;
        CopyButton.IsEnabled = !isPreparingReport && hasReport;
        SaveButton.IsEnabled = !isPreparingReport && !isSavingReport && hasReport;
    }

    private void ShowStatus(InfoBarSeverity severity, string message)
    {
        StatusInfoBar.Severity = severity;
        StatusInfoBar.Message = message;
        StatusInfoBar.IsOpen = true;
    }
}
