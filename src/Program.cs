using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinOneShot.Localization;
using WinRT;
using Velopack;


namespace WinOneShot
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // VelopackApp.Build() must run before Application.Start() so the
            // Velopack stub can handle install, update and uninstall events
            // before any WinUI window is created.
            VelopackApp.Build().Run();

            // Session logs of earlier runs expire after a week; this session's files are then
            // checkpointed so that a support report holds only what this run wrote.
            SupportRequest.DeleteExpiredSessionLogs(FileLog.LogDirectory, DateTime.UtcNow.AddDays(-7), IsProcessRunning);
            CurrentSessionLog.Initialize(FileLog.LogDirectory, FileLog.SessionFileToken);

            // Tweaks, services and features need administrator rights: a start without them asks
            // for elevation and ends, and goes on unelevated when that is refused or fails.
            if (!IsAdministrator())
            {
                if (ElevationLauncher.TryRestartElevated(out string elevationError))
                {
                    return;
                }

                FileLog.TryAppend("winoneshot_startup.log", $"Continuing without administrator rights: {elevationError}");
            }

            // The saved language becomes the UI culture of every thread, the UI thread included.
            if (LocalizationSettings.GetSavedCultureName() is { } cultureName)
            {
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(cultureName);
                CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture;
            }

            // Unpackaged WinUI bootstrap: initialize the COM wrappers, then start
            // the Application with a DispatcherQueueSynchronizationContext so
            // async continuations resume on the UI thread.
            ComWrappersSupport.InitializeComWrappers();

            // The callback runs on the new UI thread, so the context must be installed there
            // before App is constructed.
            Application.Start((p) =>
            {
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
        }

        private static bool IsAdministrator()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// A process with that id exists; a log of a session still running is kept.
        /// </summary>
        private static bool IsProcessRunning(int processId)
        {
            try
            {
                using Process process = Process.GetProcessById(processId);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
