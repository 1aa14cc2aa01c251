/*
 * Runs the WPF launcher as a single instance. A helper step may end the run first with its own
 * exit code. A named auto-reset event tells a later process to wake the first one, which restores
 * its window. Any exception becomes an error box and exit code 1.
 */
using System;
using System.Threading;
using System.Windows;

namespace JalnoVan
{
    static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
            // A non-null result is returned directly as the exit code.
            var helperResult = LauncherUpdate.RunHelper(args);
            if (helperResult.HasValue)
                return helperResult.Value;

            bool createdNew;
            using (var instanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LauncherUpdate.InstanceEventName, out createdNew))
            {

            if (!createdNew)
            {
                // Another process owns the event; signalling it makes that process restore its
                // window.
                instanceEvent.Set();
                return 0;
            }

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var shell = new Launcher();
            shell.Window.ContentRendered += delegate {
                shell.NotifyUpdated(args);
            };

            // Runs on every signal, not once; the shutdown check avoids posting to a closing
            // dispatcher.
            var registration = ThreadPool.RegisterWaitForSingleObject(instanceEvent, delegate {
                if (!app.Dispatcher.HasShutdownStarted)
                    app.Dispatcher.BeginInvoke((Action)shell.RestoreWindow);
            }, null, Timeout.Infinite, false);

            // Unregistering stops the wait before the event handle is disposed.
            try { return app.Run(shell.Window); }
            finally { registration.Unregister(null); }

            }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть JalnoVan.\n" + ex.GetBaseException().Message, "JalnoVan", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
