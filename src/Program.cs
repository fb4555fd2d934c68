using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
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
    }
}
