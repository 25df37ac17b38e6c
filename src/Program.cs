/*
 * Runs a one-shot cloud maintenance command, or forwards its arguments to an instance that is
 * already running, or starts a WPF app with no main window that hosts the tray. A per-session
 * named mutex decides which instance is the primary one. The tray is created before the WPF loop
 * runs, started on Startup, and disposed after the loop ends.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;

namespace DralaVik
{
    static class Program
    {
        private static System.Threading.Mutex _mutex;

        [STAThread]
        static void Main(string[] args)
        {
            // These flag checks come before the mutex, so self-test and uninstall preparation
            // still run while another instance is open.
            if (args != null && args.Any(a =>
                string.Equals(a, "--cloud-selftest", StringComparison.OrdinalIgnoreCase)))
            {
                CloudSelfTest.Run();
                return;
            }
            if (args != null && args.Any(a =>
                string.Equals(a, "--prepare-uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                CloudUninstall.Run();
                return;
            }

            // The OR adds TLS 1.2 without disabling protocols that are already enabled, and any
            // failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            bool created;
            // The "Local\" prefix scopes the mutex to the current logon session, so each session
            // gets its own single instance.
            _mutex = new System.Threading.Mutex(true, "Local\\DralaVik.SingleInstance", out created);
            if (!created)
            {
                SingleInstancePipe.Send(args);
                return;
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            TrayApp tray = null;
            try
            {
                Application app = new Application();
                // With no window open, the loop only ends when Shutdown is called.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                tray = new TrayApp(args);
                // On logoff or system shutdown, the tray's exit path runs, and any exception is
                // ignored.
                app.SessionEnding += delegate (object sender, SessionEndingCancelEventArgs e)
                {
                    try { tray.ExitApp(); } catch { }
                };
                app.Startup += delegate (object sender, StartupEventArgs e)
                {
                    try { tray.Start(); }
                    catch (Exception ex)
                    {
                        Log.Error("startup", ex);
                        MessageBox.Show("DralaVik を起動できませんでした。\r\n\r\n" + ex.Message,
                            "DralaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                        app.Shutdown();
                    }
                };
                app.Run();
            }
            catch (Exception ex)
            {
                Log.Error("fatal", ex);
                MessageBox.Show("DralaVik を起動できませんでした。\r\n\r\n" + ex.Message,
                    "DralaVik",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (tray != null) tray.Dispose();
                GC.KeepAlive(_mutex);
            }
        }
    }
}
